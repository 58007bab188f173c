/*
 * Stores claim-level coordination-of-benefits data of a superbill for one insurance order, with
 * the ICN and the discount and per-day limit amounts.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>Claim-level coordination-of-benefits data of a superbill for one insurance position.</summary>
	public partial class COBClaimDetail : EntityObject
	{
		/// <summary>
		/// Read-only key; COBClaimAdjustments and COBLineAdjustments point at this row by it.
		/// </summary>
		public Guid COBClaimDetailUid => Get<Guid>();
		public Guid SuperbillUid { get => Get<Guid>(); set => Set(value); }
		public short InsuranceOrder { get => Get<short>(); set => Set(value); }
		public string ICN { get => Get<string>(); set => Set(value); }
		public decimal DiscountAmount { get => Get<decimal>(); set => Set(value); }
		public decimal PerDayLimitAmount { get => Get<decimal>(); set => Set(value); }
	}

	public class COBClaimDetailFactory : ObjectFactory<COBClaimDetail> { public COBClaimDetailFactory(ObjectContext context) : base(context) { } }
}
