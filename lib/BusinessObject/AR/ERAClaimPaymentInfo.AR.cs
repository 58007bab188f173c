using System;
using System.Linq;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>The claim's links into the practice: its superbill, insurance and AR transaction.</summary>
	public partial class ERAClaimPaymentInfo
	{
		public Superbill Superbill => GetRelated<Superbill>("SuperbillUid");
		public ClaimTransaction Transaction => GetRelated<ClaimTransaction>("TransactionUid");

		/// <summary>The insurance of the claim's superbill whose carrier has a payer row in this ERA, or null.</summary>
		public AccountInsurance GetAccountInsuranceForPayer() => InsuranceFor(Superbill);

		AccountInsurance InsuranceFor(Superbill sb)
		{
			ERATransactionSet ts = ERAHeader?.ERATransactionSet;
			return ts == null ? null : sb?.CurrentAccountPeriod?.GetOrderedInsuranceList().FirstOrDefault(i => ts.FindInsurance(i) != null);
		}

		/// <summary>The claim's AR transaction, made and linked when missing; null when the superbill has no insurance of this
		/// ERA's payers.</summary>
		public ClaimTransaction GetClaimTransaction()
		{
			ClaimTransaction t = Transaction ?? TransactionFor(Superbill);
			if (t != null) TransactionUid = t.TransactionUid;
			return t;
		}

		/// <summary>The transaction of the superbill the procedure is on, which may be another superbill than the claim's.</summary>
		public ClaimTransaction GetSBPClaimTransaction(Guid superbillProcedureUid)
		{
			Superbill sb = new SuperbillProcedureFactory(Context).FindObject(superbillProcedureUid)?.Superbill;
			return sb == null || sb.SuperbillUid == SuperbillUid ? GetClaimTransaction() : TransactionFor(sb);
		}

		/// <summary>The superbill's transaction on the ERA deposit of its insurance, made when missing; its creditToLiability is
		/// that insurance's display order.</summary>
		ClaimTransaction TransactionFor(Superbill sb)
		{
			AccountInsurance ai = InsuranceFor(sb);
			if (ai == null) return null;
			Deposit deposit = ERAHeader.ERATransactionSet.FindInsurance(ai).Deposit;
			AR_TransactionFactory factory = new AR_TransactionFactory(Context);
			ClaimTransaction t = factory.FindFirst("SuperbillUid = {0} AND DepositUid = {1}", sb.SuperbillUid, deposit?.DepositUid);
			if (t != null) return t;
			t = factory.CreateObject();
			t.SuperbillUid = sb.SuperbillUid;
			t.InsuranceDeposit = deposit;
			t.arbatch = deposit?.ARBatch;
			t.creditToLiability = ai.DisplayOrder;
			t.ReferenceNumber = deposit?.ReferenceNumber + "-" + sb.ExternalID;
			return t;
		}
	}
}
