/*
 * Stores one claim-level coordination-of-benefits adjustment: its group and reason codes, quantity
 * and amount, tied to a COBClaimDetail row and a deposit by uid.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A claim-level adjustment copied from an ERA for coordination of benefits.</summary>
	public partial class COBClaimAdjustments : EntityObject
	{
		/// <summary>
		/// Links the adjustment to its claim's COBClaimDetail, which holds the superbill and
		/// insurance order.
		/// </summary>
		public Guid COBClaimDetailUid { get => Get<Guid>(); set => Set(value); }
		public Guid DepositUid { get => Get<Guid>(); set => Set(value); }
		public Guid GroupCodeERACodeUid { get => Get<Guid>(); set => Set(value); }
		public Guid ReasonCodeERACodeUid { get => Get<Guid>(); set => Set(value); }
		public decimal Quantity { get => Get<decimal>(); set => Set(value); }
		public decimal Amount { get => Get<decimal>(); set => Set(value); }
	}

	public class COBClaimAdjustmentsFactory : ObjectFactory<COBClaimAdjustments> { public COBClaimAdjustmentsFactory(ObjectContext context) : base(context) { } }
}
