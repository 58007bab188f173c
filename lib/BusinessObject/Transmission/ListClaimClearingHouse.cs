using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A clearinghouse claims go to and ERAs come from; ConnectionType "FTP", "DralanoVault" or null.</summary>
	[PrimaryKey("ClaimClearingHouseUid")]
	public partial class ListClaimClearingHouse : EntityObject
	{
		public Guid ClaimClearingHouseUid => Get<Guid>();
		public string Name => Get<string>();
		public bool Inactive => Get<bool>();
		public bool IsEligibility => Get<bool>();
		public string ConnectionType => Get<string>();
	}

	public class ListClaimClearingHouseFactory : ObjectFactory<ListClaimClearingHouse> { public ListClaimClearingHouseFactory(ObjectContext context) : base(context) { } }
}
