using System;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Actions
{
	/// <summary>
	/// Creates a note on the deposit or superbill the ERA transaction set is mapped to.
	/// </summary>	
	class AddDepositSuperbillNote : ActionBase
	{

        public AddDepositSuperbillNote()
            : base(false)
		{
		}

		/// <summary>
		/// Claim payments receive the note directly; service payments, service adjustments and
		/// service amounts are passed up to their claim payment, and false is returned if the
		/// parent link is null.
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
				throw new ERAException("Missing or invalid parameter Message in action AddDepositSuperbillNote.");
			}

			// Format the message we are to send out
			if (message != null)
				message = ERAMsg.FormatMsg(message, BusinessObject);

			if (BusinessObject is ERAClaimPaymentInfo)
			{
				ERAClaimPaymentInfo thePaymentInfo = (ERAClaimPaymentInfo)BusinessObject;

				// Verify we have a superbill
				if (thePaymentInfo.IsDBNullValue("SuperbillUid"))
				{
					throw new ERAException("ERAClaimPaymentInfo has not been mapped to a Superbill.");
				}

                //found issues with eIT-Supers collecting deposits and for the deposit and superbils to end up mapped to different AccountInsurance records.  AR problems.
                //changed to find deposits using same mechnism as Add Currency SuperbillPayment action.
                ERATransactionSetDeposit theDeposit = ActionBase.FindDeposit(thePaymentInfo);

				// Verify we have a deposit for the ERA Transaction Set.
				if (theDeposit == null)
				{
					throw new ERAException(ERAMsg.FormatMsg("ERA Claim Payment ({ClaimSubmitterID} cannot be mapped to a deposit to add a Superbill deposit note.\n" 
						+ "Possible causes are:\n"
						+ "  No deposit record found.\n"
						+ "  Superbill has primary and secondary insurances both mapped to same Payer ({ERAHeader.ERATransactionSet.PayerName})"
						+ "or Payer ID ({ERAHeader.ERATransactionSet.PayerID}).", thePaymentInfo));
				}
				if (theDeposit.IsDBNullValue("DepositUid"))
				{
					throw new ERAException("No Deposit record has been created yet for the ERATransactionSet.");
				}

				AR_Transaction tran = thePaymentInfo.GetClaimTransaction();
				if (tran == null)
				{
					throw new ERAException("Unable to create transaction.  Verify superbill insurance.");
				}

				String notes = (tran.Notes == null) ? "" : tran.Notes;
				// The new message is appended after a blank line, so earlier notes are kept; a
				// null message still adds the two line breaks.
				tran.Notes = notes + "\n\n" + message;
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
				throw new ERAException("AddDepositSuperbillNote action can only act on a claim, service payment, service adjustment, or service amount business object.");
			}

			return true;
		}
	}
}
