/*
 * Reads practice-wide settings; the only one exposed is the read-only uid of the default owner for
 * system AR batches.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>The practice-wide settings.</summary>
	public partial class PracticeSettings : EntityObject
	{
		public Guid DefaultSystemARBatchOwnerUid => Get<Guid>();
	}

	public class PracticeSettingsFactory : ObjectFactory<PracticeSettings> { public PracticeSettingsFactory(ObjectContext context) : base(context) { } }
}
