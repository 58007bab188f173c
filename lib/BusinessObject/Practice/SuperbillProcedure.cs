using System;
using System.Linq;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A charge line of a superbill. Alias1..3 hold the code a payer at that insurance position knows it by.</summary>
	public partial class SuperbillProcedure : EntityObject
	{
		public Guid SuperbillProcedureUid => Get<Guid>();
		public Guid ProcedureUid => Get<Guid>();
		public bool IsVoid => Get<bool>();
		public bool DontClaim => Get<bool>();
		public NeoDate ProcedureServiceDateStart => Get<NeoDate>();
		public string ControlID => Get<string>();
		public decimal? TotalChargeNull => Get<decimal?>("TotalCharge");
		public decimal? TotalAllowedNull => Get<decimal?>("TotalAllowed");
		public decimal Units => Get<decimal>();
		public Superbill Superbill => GetRelated<Superbill>("SuperbillUid");
		public ListProcedure Procedure => GetRelated<ListProcedure>("ProcedureUid");
		public ObjectRelation<SuperbillProcedureModifier> SuperbillProcedureModifierSuperbillProcedure => GetRelation<SuperbillProcedureModifier>("SuperbillProcedureUid");
		public ObjectRelation<AR_LedgerDetail> AR_LedgerDetailSuperbillProcedure => GetRelation<AR_LedgerDetail>("SuperbillProcedureUid");

		public string MapAlias(int? liabilityOwner) => liabilityOwner >= 1 && liabilityOwner <= 3 ? (string)GetProperty("Alias" + liabilityOwner) : null;

		/// <summary>The charge detail of the procedure for the liability owner, or null.</summary>
		public AR_LedgerDetail GetChargeDetail(int liabilityOwner) =>
			AR_LedgerDetailSuperbillProcedure.FindFirst("LiabilityOwner = {0} AND Ledger.EntryType = {1}", liabilityOwner, AR_Ledger.EntryTypes.Charge);

		/// <summary>The contractual adjustments posted on the procedure (for one liability owner, or for all when null), as a positive
		/// sum; null when there are none.</summary>
		public decimal? SumOfContractuals(int? liabilityOwner)
		{
			var details = AR_LedgerDetailSuperbillProcedure.Find("Ledger.CreditTypeUid = {0}", SystemGuid.ListCreditType_ContractualInsuranceAdjustmentType)
				.Where(d => liabilityOwner == null || d.LiabilityOwner == liabilityOwner).ToList();
			return details.Count == 0 ? null : -details.Sum(d => d.Amount);
		}
	}

	public class SuperbillProcedureFactory : ObjectFactory<SuperbillProcedure> { public SuperbillProcedureFactory(ObjectContext context) : base(context) { } }
}
