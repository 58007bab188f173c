using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A named setting of a clearinghouse's plug-in; the newest row of a name wins.</summary>
	public partial class PlugInSettings : EntityObject
	{
		public Guid ClaimClearingHouseUid => Get<Guid>();
		public string Name => Get<string>();
		public string Value => Get<string>();
	}

	public class PlugInSettingsFactory : ObjectFactory<PlugInSettings> { public PlugInSettingsFactory(ObjectContext context) : base(context) { } }
}
