/*
 * Stores one claim payment of an ERA header: the CLP values are read-only, while the practice
 * links (superbill, patient, provider, AR transaction) and the processing state are settable. The
 * partial class in the AR folder fills TransactionUid when it finds or makes the claim's
 * transaction, and the relations reach the claim's service lines, adjustments and entity names.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A claim payment (loop 2100, CLP) of an ERA header.</summary>
	public partial class ERAClaimPaymentInfo : EntityObject
	{
		public Guid ERAClaimPaymentInfoUid => Get<Guid>();
		public Guid ERAHeaderUid { get => Get<Guid>(); set => Set(value); }
		public ERAHeader ERAHeader => GetRelated<ERAHeader>("ERAHeaderUid");
		public int ERAOrder { get => Get<int>(); set => Set(value); }
		/// <summary>
		/// Null-aware reads of the ERAOrder and RuleStatus columns; the int properties cannot tell
		/// an unset column from 0.
		/// </summary>
		public int? ERAOrderNull => Get<int?>("ERAOrder");
		public int RuleStatus { get => Get<int>(); set => Set(value); }
		public int? RuleStatusNull => Get<int?>("RuleStatus");
		public string ClaimSubmitterID => Get<string>();
		public string ClaimStatusCode => Get<string>();
		public decimal ClaimPaymentAmount => Get<decimal>();
		public string PayerClaimControlNumber => Get<string>();
		public string MOARemarkCode1 => Get<string>();
		public string MOARemarkCode2 => Get<string>();
		public string MOARemarkCode3 => Get<string>();
		public string MOARemarkCode4 => Get<string>();
		public string MOARemarkCode5 => Get<string>();
		public Guid SuperbillUid { get => Get<Guid>(); set => Set(value); }
		public Guid PatientUid { get => Get<Guid>(); set => Set(value); }
		public Guid ProviderUid { get => Get<Guid>(); set => Set(value); }
		/// <summary>
		/// Set by GetClaimTransaction once a transaction is found or created, so a later call reads
		/// it back through Transaction.
		/// </summary>
		public Guid TransactionUid { get => Get<Guid>(); set => Set(value); }
		public string ProcessStatus { get => Get<string>(); set => Set(value); }
		public ObjectRelation<ERAServicePaymentInfo> ERAServicePaymentInfoERAClaimPaymentInfo => GetRelation<ERAServicePaymentInfo>("ERAClaimPaymentInfoUid");
		public ObjectRelation<ERAClaimAdjustment> ERAClaimAdjustmentERAClaimPaymentInfo => GetRelation<ERAClaimAdjustment>("ERAClaimPaymentInfoUid");
		public ObjectRelation<ERAClaimEntity> ERAClaimEntityERAClaimPaymentInfo => GetRelation<ERAClaimEntity>("ERAClaimPaymentInfoUid");
	}

	public class ERAClaimPaymentInfoFactory : ObjectFactory<ERAClaimPaymentInfo> { public ERAClaimPaymentInfoFactory(ObjectContext context) : base(context) { } }
}
