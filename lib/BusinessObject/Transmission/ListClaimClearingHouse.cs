using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A clearinghouse claims go to and ERAs come from; ConnectionType "FTP", "DralanoVault" or null.</summary>
	[PrimaryKey("ClaimClearingHouseUid")]
	public partial class ListClaimClearingHouse : EntityObject
	{
		public Guid ClaimClearingHouseUid { get => Get<Guid>(); set => Set(value); }
		public string Name { get => Get<string>(); set => Set(value); }
		public bool Inactive { get => Get<bool>(); set => Set(value); }
		public bool IsEligibility { get => Get<bool>(); set => Set(value); }
		public string ConnectionType { get => Get<string>(); set => Set(value); }
	}

	public class ListClaimClearingHouseFactory : ObjectFactory<ListClaimClearingHouse> { public ListClaimClearingHouseFactory(ObjectContext context) : base(context) { } }
}
