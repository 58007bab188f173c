using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A service-line adjustment (CAS in loop 2110), one per group/reason triplet.</summary>
	public partial class ERAServiceAdjustment : EntityObject
	{
		public Guid ERAServiceAdjustmentUid { get => Get<Guid>(); set => Set(value); }
		public Guid ERAServicePaymentInfoUid { get => Get<Guid>(); set => Set(value); }
		public ERAServicePaymentInfo ERAServicePaymentInfo => GetRelated<ERAServicePaymentInfo>("ERAServicePaymentInfoUid");
		public string GroupCode { get => Get<string>(); set => Set(value); }
		public string ReasonCode { get => Get<string>(); set => Set(value); }
		public Guid GroupCodeERACodeUid { get => Get<Guid>(); set => Set(value); }
		public Guid ReasonCodeERACodeUid { get => Get<Guid>(); set => Set(value); }
		public decimal Amount { get => Get<decimal>(); set => Set(value); }
		public decimal Quantity { get => Get<decimal>(); set => Set(value); }
		public Guid LedgerDetailUid { get => Get<Guid>(); set => Set(value); }
	}

	public class ERAServiceAdjustmentFactory : ObjectFactory<ERAServiceAdjustment> { public ERAServiceAdjustmentFactory(ObjectContext context) : base(context) { } }
}
