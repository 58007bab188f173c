using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A claim adjustment (CAS in loop 2100), one per group/reason triplet.</summary>
	public partial class ERAClaimAdjustment : EntityObject
	{
		public Guid GroupCodeERACodeUid { get => Get<Guid>(); set => Set(value); }
		public Guid ReasonCodeERACodeUid { get => Get<Guid>(); set => Set(value); }
		public decimal Amount { get => Get<decimal>(); set => Set(value); }
		public decimal Quantity { get => Get<decimal>(); set => Set(value); }
	}

	public class ERAClaimAdjustmentFactory : ObjectFactory<ERAClaimAdjustment> { public ERAClaimAdjustmentFactory(ObjectContext context) : base(context) { } }
}
