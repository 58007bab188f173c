/*
 * Attaches a formatted claim error message to the superbill of a claim and links it to the claim's
 * deposit. Service lines, adjustments and service amounts are passed up to their parent by
 * recursive calls until a claim is reached, and any other object type throws.
 */
using System;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Actions
{
    class SendMessageClaimError : ActionBase
    {
        public SendMessageClaimError() : base(false) { }

        public override bool Execute(object BusinessObject)
        {
            if (!ValidateDataObject(BusinessObject))
                return false;

            String message = null;
            // Any exception from reading the parameter is replaced with an ERAException that names
            // it.
            try
            {
                message = GetParameterValue("Message");
            }
            catch (System.Exception)
            {
                throw new ERAException("Missing or invalid parameter Message in action SendMessageClaimError.");
            }

            Deposit check = null;

            if (BusinessObject is ERAClaimPaymentInfo)
            {
                ERAClaimPaymentInfo claim = (ERAClaimPaymentInfo)BusinessObject;
                if (claim.ERAHeader == null || claim.ERAHeader.ERATransactionSet == null)
                    throw new ERAException("Missing ERATransactionSet for ERAClaimPaymentInfo.");

                // The mapping is checked on the raw SuperbillUid column before the Superbill
                // navigation property is used.
                if (claim.IsDBNullValue("SuperbillUid"))
                    throw new ERAException("ERAClaimPaymentInfo has not been mapped to a Superbill.");

                Superbill superbill = claim.Superbill;

                // If no deposit is found, or the deposit row has no Deposit, the method throws
                // before any message is added.
                ERATransactionSetDeposit deposit = FindDeposit(claim);
                if (deposit != null && deposit.Deposit != null)
                    check = deposit.Deposit;
                else
                    throw new ERAException("ERAClaimPaymentInfo has not been mapped to a deposit.");

                message = ERAMsg.FormatMsg(message, BusinessObject);
                // The message is formatted against the claim, not the lower-level object the
                // action began with, because each recursive call replaces BusinessObject.
                superbill.AddMessageClaimError(message).Deposit = check;
                return true;
            }
            else if (BusinessObject is ERAServicePaymentInfo)
            {
                ERAServicePaymentInfo service = (ERAServicePaymentInfo)BusinessObject;
                // A child with no parent returns false instead of throwing, and each recursive
                // call validates and reads the parameter again.
                if (service.ERAClaimPaymentInfo == null)
                    return false;
                return Execute(service.ERAClaimPaymentInfo);
            }
            else if (BusinessObject is ERAServiceAdjustment)
            {
                ERAServiceAdjustment adjustment = (ERAServiceAdjustment)BusinessObject;
                if (adjustment.ERAServicePaymentInfo == null)
                    return false;
                return Execute(adjustment.ERAServicePaymentInfo);
            }
            else if (BusinessObject is ERAServiceAmount)
            {
                ERAServiceAmount amount = (ERAServiceAmount)BusinessObject;
                if (amount.ERAServicePaymentInfo == null)
                    return false;
                return Execute(amount.ERAServicePaymentInfo);
            }

            throw new ERAException("SendMessageClaimError action can only act on a claim, service payment, service adjustment, or service amount business object.");
        }
    }
}
