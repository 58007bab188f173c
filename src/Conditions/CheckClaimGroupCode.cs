/*
 * Decides whether any claim-level adjustment carries one of the group codes set in the
 * "ERAGroupCode" parameter. Evaluate calls itself to reach the claim branch. A transaction set
 * fans out over every header and claim. Service lines, service adjustments and service amounts
 * climb to their owning claim. Any other type, including a lone ERAHeader, throws ERAException.
 */
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Conditions
{
	internal class CheckClaimGroupCode : ConditionBase
	{
        public CheckClaimGroupCode() : base(false) { }

		#region IConditionComposite Members

		public override bool Evaluate(object BusinessObject)
		{
			// A failed base validation gives false before any type test.
			if (!ValidateDataObject(BusinessObject))
				return false;

            if (BusinessObject is ERATransactionSet)
            {
				foreach(ERAHeader hdr in ((ERATransactionSet) BusinessObject).ERAHeaderERATransactionSet.GetReadOnlyList())
					foreach (ERAClaimPaymentInfo cpi in hdr.ERAClaimPaymentInfoERAHeader.GetReadOnlyList())
						if (Evaluate(cpi))
							return true;

				return false;
            }

			if (BusinessObject is ERAClaimPaymentInfo) 
			{
				foreach (ERAClaimAdjustment cla in ((ERAClaimPaymentInfo) BusinessObject).ERAClaimAdjustmentERAClaimPaymentInfo.GetReadOnlyList())
				{
					// Only adjustments at claim level are read. A service adjustment gets here
					// through its claim, so its own group code is never tested. The first matching
					// adjustment ends the search.
					if (this.ContainsGuidParameter(cla.GroupCodeERACodeUid, "ERAGroupCode"))
						return true;
				}
					

				return false;
			}

			if (BusinessObject is ERAServicePaymentInfo)
			{
				ERAServicePaymentInfo spi = (ERAServicePaymentInfo) BusinessObject;
					return this.Evaluate(spi.ERAClaimPaymentInfo);
			}

            if (BusinessObject is ERAServiceAdjustment)
            {
                ERAServiceAdjustment sa = (ERAServiceAdjustment)BusinessObject;
                return this.Evaluate(sa.ERAServicePaymentInfo);
            } 

			if (BusinessObject is ERAServiceAmount)
			{
                ERAServiceAmount amount = (ERAServiceAmount)BusinessObject;
				return this.Evaluate(amount.ERAServicePaymentInfo);
			}

			throw new ERAException("CheckGroupCodes condition can only be evaluated against an ERA business object.");
		}
		#endregion
	}
}
