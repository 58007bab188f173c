/*
 * Records a formatted message as an error row attached to the ERA object the rule runs on. The
 * Message parameter is expanded with FormatMsg against that object. An error record of the
 * matching kind is then created in the object's context and linked to it by uid. This covers
 * transaction sets, claim payments, service payments, service adjustments and service amounts.
 */
#region using

using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;
using System;

#endregion

namespace cyviRix.Framework.eRARules.Actions
{
	/// <summary>
	/// IERAAction RemittanceMessage implementation
	/// </summary>
	class RemittanceMessage:ActionBase
	{
		public RemittanceMessage():base(true)
		{	
		}

		#region IERAAction Members

		public override bool Execute(object BusinessObject)
		{
			//Check to see if the business object is correct type
			//for the action.  Skip if it is not.
		    if (!ValidateDataObject(BusinessObject)) 
		    {
			    return false;
		    }
		    
			//Get parameter
			String Message = GetParameterValue("Message");
			// Only a null Message is rejected; an empty string passes and yields an empty error
			// text.
			if (Message == null)
				throw new ERAException("Missing parameter ErrorMessage in RemittanceMessage.");

			//Perform Message action
			if (BusinessObject is ERATransactionSet)
			{
				ERATransactionSet _ERATransactionSet = (ERATransactionSet)BusinessObject;
				ERATransactionSetError _ERATransactionSetError = 
					new ERATransactionSetErrorFactory(_ERATransactionSet.Context).CreateObject();

				_ERATransactionSetError.ERATransactionSetUid = _ERATransactionSet.ERATransactionSetUid;
				_ERATransactionSetError.ErrorText = ERAMsg.FormatMsg(Message, BusinessObject);
				
				return true;
			}
			else if (BusinessObject is ERAClaimPaymentInfo)
			{
				ERAClaimPaymentInfo _ERAClaimPaymentInfo = 
					(ERAClaimPaymentInfo) BusinessObject;
				ERAClaimPaymentInfoError _ERAClaimPaymentInfoError = 
					new ERAClaimPaymentInfoErrorFactory(_ERAClaimPaymentInfo.Context).CreateObject();

				_ERAClaimPaymentInfoError.ERAClaimPaymentInfoUid = 
					_ERAClaimPaymentInfo.ERAClaimPaymentInfoUid;
				_ERAClaimPaymentInfoError.ErrorText = 
					ERAMsg.FormatMsg(Message, BusinessObject);
				
				return true;
			}
			else if (BusinessObject is ERAServicePaymentInfo)
			{
				ERAServicePaymentInfo _ERAServicePaymentInfo = 
					(ERAServicePaymentInfo) BusinessObject;
				ERAServicePaymentInfoError _ERAServicePaymentInfoError = 
					new ERAServicePaymentInfoErrorFactory(_ERAServicePaymentInfo.Context).CreateObject();

				_ERAServicePaymentInfoError.ERAServicePaymentInfoUid = 
					_ERAServicePaymentInfo.ERAServicePaymentInfoUid;
				_ERAServicePaymentInfoError.ErrorText = 
					ERAMsg.FormatMsg(Message, BusinessObject);
				
				return true;
			}
			else if (BusinessObject is ERAServiceAdjustment)
			{
				ERAServiceAdjustment _ERAServiceAdjustment = 
					(ERAServiceAdjustment) BusinessObject;
				ERAServiceAdjustmentError _ERAServiceAdjustmentError = 
					new ERAServiceAdjustmentErrorFactory(_ERAServiceAdjustment.Context).CreateObject();

				_ERAServiceAdjustmentError.ERAServiceAdjustmentUid = 
					_ERAServiceAdjustment.ERAServiceAdjustmentUid;
				_ERAServiceAdjustmentError.ErrorText = 
					ERAMsg.FormatMsg(Message, BusinessObject);
				
				return true;
			}
            else if (BusinessObject is ERAServiceAmount)
			{
				ERAServiceAmount _ERAServiceAmount = 
					(ERAServiceAmount) BusinessObject;
				ERAServiceAmountError _ERAServiceAmountError = 
					new ERAServiceAmountErrorFactory(_ERAServiceAmount.Context).CreateObject();

                _ERAServiceAmountError.ERAServiceAmountUid = 
					_ERAServiceAmount.ERAServiceAmountUid;
				_ERAServiceAmountError.ErrorText = 
					ERAMsg.FormatMsg(Message, BusinessObject);
				
				return true;
			}
			// An object of any other type that passes validation creates no record and still
			// returns true.
			return true;
		}
		#endregion
	}
}
