/*
 * Stores a check or EFT deposit; AR_Ledger.SyncPayment posts its amount, negated, on a credit
 * detail, and each distribution adds an offset detail back onto it, so the details in
 * AR_LedgerDetailDeposit add up to the negative of what is still unapplied.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A check or EFT deposit; its payment ledger detail (IsCredit) holds the amount, and the distributions draw on it.</summary>
	public partial class Deposit : EntityObject
	{
		public Guid DepositUid => Get<Guid>();
		public Guid PaymentTypeUid { get => Get<Guid>(); set => Set(value); }
		public Guid ARBatchUid { get => Get<Guid>(); set => Set(value); }
		public string ReferenceNumber { get => Get<string>(); set => Set(value); }
		public decimal Amount { get => Get<decimal>(); set => Set(value); }
		public Guid WhoPaidInsuranceCarrierUid { get => Get<Guid>(); set => Set(value); }
		public NeoDate DepositDate { get => Get<NeoDate>(); set => Set(value); }
		public bool Void => Get<bool>();
		public ARBatch ARBatch => GetRelated<ARBatch>("ARBatchUid");
		/// <summary>
		/// For example, a deposit of 100 with 30 distributed has details of -100 and +30, which sum
		/// to -70.
		/// </summary>
		public ObjectRelation<AR_LedgerDetail> AR_LedgerDetailDeposit => GetRelation<AR_LedgerDetail>("DepositUid");
	}

	public class DepositFactory : ObjectFactory<Deposit> { public DepositFactory(ObjectContext context) : base(context) { } }
}
