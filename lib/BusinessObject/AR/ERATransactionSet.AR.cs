namespace cyviRix.Prm.BusinessObject
{
	public partial class ERATransactionSet
	{
		/// <summary>The payer row of this transaction set for the insurance's carrier, or null.</summary>
		public ERATransactionSetDeposit FindInsurance(AccountInsurance ai) => ai.PersonInsurancePlan?.InsurancePlan == null ? null
			: ERATransactionSetDepositERATransactionSet.FindFirst("PayerUid = {0}", ai.PersonInsurancePlan.InsurancePlan.InsuranceCarrierUid);
	}
}
