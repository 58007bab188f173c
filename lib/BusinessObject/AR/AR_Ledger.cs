using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>One posting (charge, payment, distribution, adjustment, transfer) and its details. Charges are positive,
	/// payments and adjustments negative; a distribution or transfer adds up to zero.</summary>
	[PrimaryKey("LedgerUid")]
	public partial class AR_Ledger : EntityObject
	{
		/// <summary>Receipt and CreditAdjustment are the job's names for insurance payments and adjustments on a procedure.</summary>
		public enum EntryTypes { Charge, Payment, InsurancePayment, ERAPayment, Adjustment, Transfer,
			Receipt = InsurancePayment, CreditAdjustment = Adjustment }

		public Guid TransactionUid => Get<Guid>();
		public EntryTypes EntryType { get => Get<EntryTypes>(); set => Set(value); }
		public Guid CreditTypeUid { get => Get<Guid>(); set => Set(value); }
		public NeoDate LedgerDate { get => Get<NeoDate>(); set => Set(value); }
		public Guid VoidLedgerUid => Get<Guid>();
		public string Notes { get => Get<string>(); set => Set(value); }
		public string CodeNote { get => Get<string>(); set => Set(value); }
		public string StatementNote { get => Get<string>(); set => Set(value); }
		public Guid GroupERACodeUid { get => Get<Guid>(); set => Set(value); }
		public Guid ReasonERACodeUid { get => Get<Guid>(); set => Set(value); }
		public AR_Transaction Transaction { get => GetRelated<ClaimTransaction>("TransactionUid"); set => SetRelated("TransactionUid", value); }
		public ARBatch ARBatch { get => GetRelated<ARBatch>("ARBatchUid"); set => SetRelated("ARBatchUid", value); }
		public ObjectRelation<AR_LedgerDetail> AR_LedgerDetailLedger => GetRelation<AR_LedgerDetail>("LedgerUid");

		internal static AR_Ledger Create(ObjectContext context, AR_Transaction transaction, EntryTypes type, Guid creditTypeUid, NeoDate date, ARBatch batch)
		{
			AR_Ledger ledger = new AR_LedgerFactory(context).CreateObject();
			ledger.Transaction = transaction;
			ledger.EntryType = type;
			ledger.CreditTypeUid = creditTypeUid;
			ledger.LedgerDate = date;
			ledger.ARBatch = batch;
			return ledger;
		}

		internal AR_LedgerDetail AddDetail(SuperbillProcedure procedure, int liabilityOwner, decimal amount)
		{
			AR_LedgerDetail detail = new AR_LedgerDetailFactory(Context).CreateObject();
			detail.Ledger = this;
			detail.SuperbillProcedure = procedure;
			detail.LiabilityOwner = liabilityOwner;
			detail.Amount = amount;
			return detail;
		}

		/// <summary>Posts a new deposit: a payment ledger whose credit detail holds the deposit amount, negated. A transaction set
		/// whose payer row points at the deposit gets it (and that payer) as its own when it has none. The flag is not used.</summary>
		public static AR_Ledger SyncPayment(Deposit deposit, bool flag)
		{
			ObjectContext context = deposit.Context;
			AR_Ledger ledger = Create(context, null, EntryTypes.Payment, SystemGuid.ListCreditType_InsPaymentType, deposit.DepositDate, deposit.ARBatch);
			AR_LedgerDetail credit = ledger.AddDetail(null, 0, -deposit.Amount);
			credit.IsCredit = true;
			credit.DepositUid = deposit.DepositUid;
			credit.InsurancePayerUid = deposit.WhoPaidInsuranceCarrierUid;
			foreach (ERATransactionSetDeposit payer in new ERATransactionSetDepositFactory(context).Find("DepositUid = {0}", deposit.DepositUid))
			{
				ERATransactionSet ts = new ERATransactionSetFactory(context).FindObject(payer.ERATransactionSetUid);
				if (ts == null || !ts.IsDBNullValue("DepositUid")) continue;
				ts.SetProperty("DepositUid", deposit.DepositUid);
				ts.SetProperty("PayerUid", payer.PayerUid);
			}
			return ledger;
		}

		/// <summary>Applies amount of the deposit's payment to the procedure for the liability owner: a detail of -amount on the
		/// procedure and an offset of +amount on the deposit, so the deposit's details add up to what is left unapplied.
		/// Null (nothing posted) when the amount is zero. The flag is not used.</summary>
		public static AR_Ledger SyncDistribution(SuperbillProcedure proc, int creditToLiability, AR_LedgerDetail paymentDetail, Guid creditTypeUid,
			NeoDate date, decimal amount, AR_Transaction transaction, ARBatch batch, bool flag)
		{
			if (amount == 0) return null;
			AR_Ledger ledger = Create(proc.Context, transaction, EntryTypes.InsurancePayment, creditTypeUid, date, batch);
			ledger.AddDetail(proc, creditToLiability, -amount).InsurancePayerUid = paymentDetail.InsurancePayerUid;
			ledger.AddDetail(null, 0, amount).DepositUid = paymentDetail.DepositUid;
			return ledger;
		}

		/// <summary>Posts an adjustment of amount (a positive amount lowers what is owed) on the procedure for the liability
		/// owner. The flags are not used.</summary>
		public static AR_Ledger SyncAdjustment(SuperbillProcedure proc, int creditToLiability, Guid creditTypeUid, NeoDate date, decimal amount,
			AR_Transaction transaction, ARBatch batch, bool flag1, bool flag2)
		{
			AR_Ledger ledger = Create(proc.Context, transaction, EntryTypes.Adjustment, creditTypeUid, date, batch);
			ledger.AddDetail(proc, creditToLiability, -amount);
			return ledger;
		}

		/// <summary>Sets the code note ("CO-45" and the reason's internal note) and the statement note from the ERA codes.</summary>
		public void SetCodeNotes()
		{
			ListERACodeFactory codes = new ListERACodeFactory(Context);
			ListERACode group = codes.FindObject(GroupERACodeUid), reason = codes.FindObject(ReasonERACodeUid);
			CodeNote = (group?.Code + "-" + reason?.Code + " " + reason?.InternalNote).Trim();
			StatementNote = reason?.StatementNote;
		}
	}

	public class AR_LedgerFactory : ObjectFactory<AR_Ledger> { public AR_LedgerFactory(ObjectContext context) : base(context) { } }
}
