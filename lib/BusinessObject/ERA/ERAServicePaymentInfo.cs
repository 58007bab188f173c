using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A service line (loop 2110, SVC) of a claim payment.</summary>
	public partial class ERAServicePaymentInfo : EntityObject
	{
		public Guid ERAServicePaymentInfoUid { get => Get<Guid>(); set => Set(value); }
		public Guid ERAClaimPaymentInfoUid { get => Get<Guid>(); set => Set(value); }
		public ERAClaimPaymentInfo ERAClaimPaymentInfo => GetRelated<ERAClaimPaymentInfo>("ERAClaimPaymentInfoUid");
		public Guid SuperbillProcedureUid { get => Get<Guid>(); set => Set(value); }
		public string ProcedureCodeQualifier { get => Get<string>(); set => Set(value); }
		public string ProcedureCode { get => Get<string>(); set => Set(value); }
		public string ProcedureCodeModifier1 { get => Get<string>(); set => Set(value); }
		public string ProcedureCodeModifier2 { get => Get<string>(); set => Set(value); }
		public string ProcedureCodeModifier3 { get => Get<string>(); set => Set(value); }
		public string ProcedureCodeModifier4 { get => Get<string>(); set => Set(value); }
		public string SubmittedProcedureCodeQualifier { get => Get<string>(); set => Set(value); }
		public string SubmitedProcedureCode { get => Get<string>(); set => Set(value); }
		public string SubmittedProcedureCodeModifier1 { get => Get<string>(); set => Set(value); }
		public string SubmittedProcedureCodeModifier2 { get => Get<string>(); set => Set(value); }
		public string SubmittedProcedureCodeModifier3 { get => Get<string>(); set => Set(value); }
		public string SubmittedProcedureCodeModifier4 { get => Get<string>(); set => Set(value); }
		public NeoDate ServiceStartDate { get => Get<NeoDate>(); set => Set(value); }
		public decimal BilledAmount { get => Get<decimal>(); set => Set(value); }
		public decimal? BilledAmountNull => Get<decimal?>("BilledAmount");
		public decimal ProviderPaidAmount { get => Get<decimal>(); set => Set(value); }
		public Guid LedgerDetailUid { get => Get<Guid>(); set => Set(value); }
		public ObjectRelation<ERAServiceAdjustment> ERAServiceAdjustmentERAServicePaymentInfo => GetRelation<ERAServiceAdjustment>("ERAServicePaymentInfoUid");
		public ObjectRelation<ERAServiceAmount> ERAServiceAmountERAServicePaymentInfo => GetRelation<ERAServiceAmount>("ERAServicePaymentInfoUid");
		public ObjectRelation<ERAHealthCareRemarkCode> ERAHealthCareRemarkCodeERAServicePaymentInfo => GetRelation<ERAHealthCareRemarkCode>("ERAServicePaymentInfoUid");
	}

	public class ERAServicePaymentInfoFactory : ObjectFactory<ERAServicePaymentInfo> { public ERAServicePaymentInfoFactory(ObjectContext context) : base(context) { } }
}
