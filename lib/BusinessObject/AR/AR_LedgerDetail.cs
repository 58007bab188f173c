using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A ledger line: an amount of a procedure for a liability owner (0 = patient, n = the insurance of display order
	/// n), or a deposit's payment (IsCredit) and the offsets of its distributions.</summary>
	[PrimaryKey("LedgerDetailUid")]
	public partial class AR_LedgerDetail : EntityObject
	{
		public Guid LedgerDetailUid => Get<Guid>();
		public Guid LedgerUid => Get<Guid>();
		public Guid SuperbillProcedureUid => Get<Guid>();
		public int LiabilityOwner { get => Get<int>(); set => Set(value); }
		public decimal Amount { get => Get<decimal>(); set => Set(value); }
		public bool IsCredit { get => Get<bool>(); set => Set(value); }
		public Guid DepositUid { get => Get<Guid>(); set => Set(value); }
		public Guid InsurancePayerUid { get => Get<Guid>(); set => Set(value); }
		public Guid AccountResponsiblePartyUid => Get<Guid>();
		public AR_Ledger Ledger { get => GetRelated<AR_Ledger>("LedgerUid"); set => SetRelated("LedgerUid", value); }
		public Deposit Deposit => GetRelated<Deposit>("DepositUid");
		public SuperbillProcedure SuperbillProcedure { get => GetRelated<SuperbillProcedure>("SuperbillProcedureUid"); set => SetRelated("SuperbillProcedureUid", value); }
		public AR_RelLedgerDetailModifier AR_RelLedgerDetailModifierLedgerDetail => GetRelated<AR_RelLedgerDetailModifier>("LedgerDetailUid");
		public decimal? AmountAllowedNull => AR_RelLedgerDetailModifierLedgerDetail?.ActualAmountAllowedNull;

		/// <summary>The allowed amount, kept on the detail's modifier row, which the first set makes (with it as the original).</summary>
		public decimal? ActualAmountAllowedNull
		{
			set
			{
				AR_RelLedgerDetailModifier m = AR_RelLedgerDetailModifierLedgerDetail;
				if (m == null)
				{
					m = new AR_RelLedgerDetailModifierFactory(Context).CreateObject(LedgerDetailUid);
					m.OriginalAmountAllowed = value ?? 0;
				}
				m.ActualAmountAllowedNull = value;
			}
		}
	}

	public class AR_LedgerDetailFactory : ObjectFactory<AR_LedgerDetail> { public AR_LedgerDetailFactory(ObjectContext context) : base(context) { } }
}
