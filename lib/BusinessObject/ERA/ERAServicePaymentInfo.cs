/*
 * Maps one service line of a claim payment. It holds the adjudicated and the submitted procedure
 * code, each with up to four modifiers, plus the service start date and the billed and paid
 * amounts. The line sits under an ERAClaimPaymentInfo and owns adjustment, amount and remark code
 * rows keyed by ERAServicePaymentInfoUid. SuperbillProcedureUid and LedgerDetailUid are the
 * settable links to the practice side.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A service line (loop 2110, SVC) of a claim payment.</summary>
	public partial class ERAServicePaymentInfo : EntityObject
	{
		public Guid ERAServicePaymentInfoUid => Get<Guid>();
		public Guid ERAClaimPaymentInfoUid { get => Get<Guid>(); set => Set(value); }
		public ERAClaimPaymentInfo ERAClaimPaymentInfo => GetRelated<ERAClaimPaymentInfo>("ERAClaimPaymentInfoUid");
		/// <summary>
		/// Settable link to a superbill procedure; the other code and amount fields cannot be
		/// written.
		/// </summary>
		public Guid SuperbillProcedureUid { get => Get<Guid>(); set => Set(value); }
		public string ProcedureCodeQualifier => Get<string>();
		public string ProcedureCode => Get<string>();
		public string ProcedureCodeModifier1 => Get<string>();
		public string ProcedureCodeModifier2 => Get<string>();
		public string ProcedureCodeModifier3 => Get<string>();
		public string ProcedureCodeModifier4 => Get<string>();
		/// <summary>
		/// The submitted procedure code fields are kept apart from the adjudicated ones above, so
		/// the two can be compared.
		/// </summary>
		public string SubmittedProcedureCodeQualifier => Get<string>();
		public string SubmitedProcedureCode => Get<string>();
		public string SubmittedProcedureCodeModifier1 => Get<string>();
		public string SubmittedProcedureCodeModifier2 => Get<string>();
		public string SubmittedProcedureCodeModifier3 => Get<string>();
		public string SubmittedProcedureCodeModifier4 => Get<string>();
		public NeoDate ServiceStartDate => Get<NeoDate>();
		public decimal BilledAmount => Get<decimal>();
		/// <summary>
		/// Reads the same BilledAmount column as decimal?, so a caller can tell an absent amount
		/// apart from an amount of zero.
		/// </summary>
		public decimal? BilledAmountNull => Get<decimal?>("BilledAmount");
		public decimal ProviderPaidAmount => Get<decimal>();
		public Guid LedgerDetailUid { get => Get<Guid>(); set => Set(value); }
		/// <summary>
		/// Each of these relations selects the rows whose ERAServicePaymentInfoUid equals this
		/// line's key.
		/// </summary>
		public ObjectRelation<ERAServiceAdjustment> ERAServiceAdjustmentERAServicePaymentInfo => GetRelation<ERAServiceAdjustment>("ERAServicePaymentInfoUid");
		public ObjectRelation<ERAServiceAmount> ERAServiceAmountERAServicePaymentInfo => GetRelation<ERAServiceAmount>("ERAServicePaymentInfoUid");
		public ObjectRelation<ERAHealthCareRemarkCode> ERAHealthCareRemarkCodeERAServicePaymentInfo => GetRelation<ERAHealthCareRemarkCode>("ERAServicePaymentInfoUid");
	}

	public class ERAServicePaymentInfoFactory : ObjectFactory<ERAServicePaymentInfo> { public ERAServicePaymentInfoFactory(ObjectContext context) : base(context) { } }
}
