/*
 * Keeps the allowed amount of a charge detail under the detail's own uid as key, so each detail
 * has at most one such row.
 */
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>The allowed amount (and tax) of a charge detail; its key is the detail's.</summary>
	[PrimaryKey("LedgerDetailUid")]
	public partial class AR_RelLedgerDetailModifier : EntityObject
	{
		public decimal OriginalAmountAllowed { get => Get<decimal>(); set => Set(value); }
		public decimal ActualAmountAllowed { get => Get<decimal>(); set => Set(value); }
		/// <summary>
		/// Same column as ActualAmountAllowed, read and written as nullable; AR_LedgerDetail's
		/// setter writes through it.
		/// </summary>
		public decimal? ActualAmountAllowedNull { get => Get<decimal?>("ActualAmountAllowed"); set => Set(value, "ActualAmountAllowed"); }
		public decimal TotalTax { get => Get<decimal>(); set => Set(value); }
	}

	public class AR_RelLedgerDetailModifierFactory : ObjectFactory<AR_RelLedgerDetailModifier> { public AR_RelLedgerDetailModifierFactory(ObjectContext context) : base(context) { } }
}
