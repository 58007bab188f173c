/*
 * Reports whether a transaction set's deposits are fully applied. It is true only when at least
 * one deposit link exists and every link names a deposit that is not void and names a payer. Lower
 * objects climb through service line, claim and header to the transaction set. Unlike the other
 * conditions, an unknown type returns false instead of throwing.
 */
using cyviRix.Prm.BusinessObject;


namespace cyviRix.Framework.eRARules.Conditions
{
	public class DepositsApplied : ConditionBase
	{
		#region IConditionComposite Members
        public DepositsApplied() : base(false) { }

		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			if (BusinessObject == null)
				return false;
        
			if (BusinessObject is ERATransactionSet)
			{
                ERATransactionSet ts = (ERATransactionSet)BusinessObject;

                var tsDeposits = new ERATransactionSetDepositFactory(ts.Context).Find("ERATransactionSetUid = {0}", ts.ERATransactionSetUid);
				
				if (tsDeposits.Count <= 0)
					return false;

				foreach (ERATransactionSetDeposit d in tsDeposits)
				{
                    // DepositUid is tested first, so Void is read only from links that name a
                    // deposit. The first bad link ends the loop with false.
                    if (d.IsDBNullValue("DepositUid"))
						return false;

					if (d.Deposit.Void)
						return false;

                    if (d.IsDBNullValue("PayerUid"))
						return false;
				}

				return true;
			}

			if (BusinessObject is ERAHeader)
			{
				return Evaluate(((ERAHeader) BusinessObject).ERATransactionSet);
			}

			if (BusinessObject is ERAClaimPaymentInfo)
			{
				return Evaluate(((ERAClaimPaymentInfo)BusinessObject).ERAHeader);
			}

			if (BusinessObject is ERAServicePaymentInfo)
			{
				return this.Evaluate(((ERAServicePaymentInfo)BusinessObject).ERAClaimPaymentInfo);
			}

			if (BusinessObject is ERAServiceAdjustment)
			{
				return this.Evaluate(((ERAServiceAdjustment)BusinessObject).ERAServicePaymentInfo);
			}

			if (BusinessObject is ERAServiceAmount)
			{
				return this.Evaluate(((ERAServiceAmount)BusinessObject).ERAServicePaymentInfo);
			}

			return false;
		}

		#endregion
	}
}
