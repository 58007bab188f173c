using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>The fee of a procedure in a fee-schedule period.</summary>
	public partial class FeeScheduleFee : EntityObject
	{
		public decimal Fee { get => Get<decimal>(); set => Set(value); }

		/// <summary>Stores the fee per unit for the procedure (no fee rules apply here).</summary>
		public void SetFeeUsingFeeRulesNull(SuperbillProcedure procedure, decimal costPerUnit, bool applyFeeRules) => Fee = costPerUnit;
	}
}
