using System;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Actions
{
	/// <summary>
	/// Creates a claim error on the superbill.
	/// </summary>	
	class AddSuperbillClaimError : ActionBase
	{

        public AddSuperbillClaimError()
            : base(false)
		{
		}

		/// <summary>
		/// Claim errors are recorded on the superbill of the claim payment; service-level objects
		/// are passed up to their claim payment in the same way as the deposit note action.
		/// </summary>
		public override bool Execute(object BusinessObject)
		{
			// Grab the parameters
            if (!ValidateDataObject(BusinessObject))
                return false;

			String message = null;
			try
			{
				message = GetParameterValue("Message");
			}
			catch (Exception)
			{
				throw new ERAException("Missing or invalid parameter Message in action AddSuperbillClaimError.");
			}

			// Format the message we are to send out
			if (message != null)
				message = ERAMsg.FormatMsg(message, BusinessObject);

			if (BusinessObject is ERAClaimPaymentInfo)
			{
				ERAClaimPaymentInfo thePaymentInfo = (ERAClaimPaymentInfo)BusinessObject;

				// Verify we have a superbill
				if (thePaymentInfo.Superbill == null)
				{
					throw new ERAException("ERAClaimPaymentInfo has not been mapped to a Superbill.");
				}

				// The payer check runs before the deposit lookup, so an unmapped transaction set
				// throws this message rather than the deposit error.
				if (thePaymentInfo.ERAHeader == null || thePaymentInfo.ERAHeader.ERATransactionSet == null || thePaymentInfo.ERAHeader.ERATransactionSet.IsDBNullValue("PayerUid"))
				{
					throw new ERAException("ERATransactionSet has not been been mapped to an insurance payer.");
				}

                //found issues with eIT-Supers collecting deposits and for the deposit and superbils to end up mapped to different AccountInsurance records.  AR problems.
                //changed to find deposits using same mechnism as Add Currency SuperbillPayment action.
                ERATransactionSetDeposit theDeposit = ActionBase.FindDeposit(thePaymentInfo);

				// Verify we have a deposit for the ERA Transaction Set.
				if (theDeposit == null)
				{
					throw new ERAException(ERAMsg.FormatMsg("ERA Claim Payment ({ClaimSubmitterID} cannot be mapped to a deposit to add a Superbill claim error.\n"
						+ "Possible causes are:\n"
						+ "  No deposit record found.\n"
						+ "  Superbill has primary and secondary insurances both mapped to same Payer ({ERAHeader.ERATransactionSet.PayerName})"
						+ "or Payer ID ({ERAHeader.ERATransactionSet.PayerID}).", thePaymentInfo));
				}

				// The error is tagged with the deposit's payer, not the transaction set's payer,
				// so it matches the insurance the deposit was posted under.
				thePaymentInfo.Superbill.AddClaimError(theDeposit.PayerUid, message);
				return true;
			}
			else if (BusinessObject is ERAServicePaymentInfo)
			{
				ERAServicePaymentInfo thePaymentInfo = (ERAServicePaymentInfo)BusinessObject;
				if (thePaymentInfo.ERAClaimPaymentInfo == null)
					return false;

				return Execute(thePaymentInfo.ERAClaimPaymentInfo);

			}
			else if (BusinessObject is ERAServiceAdjustment)
			{
				ERAServiceAdjustment theAdjustment = (ERAServiceAdjustment)BusinessObject;
				if (theAdjustment.ERAServicePaymentInfo == null)
					return false;

				return Execute(theAdjustment.ERAServicePaymentInfo);
			}
			else if (BusinessObject is ERAServiceAmount)
			{
				ERAServiceAmount theServiceAmount = (ERAServiceAmount)BusinessObject;
				if (theServiceAmount.ERAServicePaymentInfo == null)
					return false;

				return Execute(theServiceAmount.ERAServicePaymentInfo);
			}
			else
			{
				throw new ERAException("AddSuperbillClaimError action can not act on this business object." );
			}
		}
	}
}
