/*
 * Maps one service-line adjustment: a group code and a reason code, each with the uid of its
 * ListERACode row, plus an amount and a quantity. All of it is read-only except LedgerDetailUid.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A service-line adjustment (CAS in loop 2110), one per group/reason triplet.</summary>
	public partial class ERAServiceAdjustment : EntityObject
	{
		public Guid ERAServiceAdjustmentUid => Get<Guid>();
		public ERAServicePaymentInfo ERAServicePaymentInfo => GetRelated<ERAServicePaymentInfo>("ERAServicePaymentInfoUid");
		public string GroupCode => Get<string>();
		public string ReasonCode => Get<string>();
		/// <summary>
		/// Only the uids of the ListERACode rows for GroupCode and ReasonCode are exposed here, not
		/// the related objects.
		/// </summary>
		public Guid GroupCodeERACodeUid => Get<Guid>();
		public Guid ReasonCodeERACodeUid => Get<Guid>();
		public decimal Amount => Get<decimal>();
		public decimal Quantity => Get<decimal>();
		/// <summary>
		/// The only settable column; it links the adjustment to a ledger detail.
		/// </summary>
		public Guid LedgerDetailUid { get => Get<Guid>(); set => Set(value); }
	}

	public class ERAServiceAdjustmentFactory : ObjectFactory<ERAServiceAdjustment> { public ERAServiceAdjustmentFactory(ObjectContext context) : base(context) { } }
}
