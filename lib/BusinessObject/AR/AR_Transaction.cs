using System;
using System.Linq;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>The AR transaction of a claim: the superbill, the insurance deposit it draws on, the batch, and the liability
	/// owner (insurance display order, 0 = patient) its postings credit.</summary>
	[PrimaryKey("TransactionUid")]
	public partial class AR_Transaction : EntityObject
	{
		public Guid TransactionUid => Get<Guid>();
		public Guid SuperbillUid { get => Get<Guid>(); set => Set(value); }
		public Guid DepositUid { get => Get<Guid>(); set => Set(value); }
		public int creditToLiability { get => Get<int>(); set => Set(value); }
		public string ReferenceNumber { get => Get<string>(); set => Set(value); }
		public string Notes { get => Get<string>(); set => Set(value); }
		public Superbill Superbill => GetRelated<Superbill>("SuperbillUid");
		public Deposit InsuranceDeposit { get => GetRelated<Deposit>("DepositUid"); set => SetRelated("DepositUid", value); }
		public ARBatch arbatch { get => GetRelated<ARBatch>("ARBatchUid"); set => SetRelated("ARBatchUid", value); }

		/// <summary>Moves each procedure's open balance from every other liability owner to newOwner (0 = patient), in one
		/// transfer ledger; false when the superbill has no insurance at that display order.</summary>
		public bool CarrierTransfer(int newOwner, Guid creditTypeUid, ARBatch batch)
		{
			Superbill sb = Superbill;
			if (sb == null || newOwner > 0 && sb.CurrentAccountPeriod?.GetOrderedInsuranceList().FirstOrDefault(i => i.DisplayOrder == newOwner) == null)
				return false;
			AR_Ledger ledger = null;
			foreach (SuperbillProcedure p in sb.SuperbillProcedureSuperbill)
				foreach (var owner in p.AR_LedgerDetailSuperbillProcedure.GroupBy(d => d.LiabilityOwner).Where(g => g.Key != newOwner))
				{
					decimal amount = owner.Sum(d => d.Amount);
					if (amount == 0) continue;
					ledger ??= AR_Ledger.Create(Context, this, AR_Ledger.EntryTypes.Transfer, creditTypeUid, NeoDate.Today, batch);
					ledger.AddDetail(p, owner.Key, -amount);
					ledger.AddDetail(p, newOwner, amount);
				}
			return true;
		}
	}

	/// <summary>An AR transaction of a claim. The factory makes these, so a transaction row has one class in every context.</summary>
	public class ClaimTransaction : AR_Transaction { }

	public class AR_TransactionFactory : ObjectFactory<ClaimTransaction> { public AR_TransactionFactory(ObjectContext context) : base(context) { } }
}
