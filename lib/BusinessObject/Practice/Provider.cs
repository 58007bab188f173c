using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A provider (a person with an external id).</summary>
	public partial class Provider : EntityObject
	{
		public Guid PersonUid => Get<Guid>();
	}

	public class ProviderFactory : ObjectFactory<Provider> { public ProviderFactory(ObjectContext context) : base(context) { } }
}
