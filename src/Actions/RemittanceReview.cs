/*
 * Sets the status of the superbill behind an ERA claim, service, adjustment or amount object and
 * optionally adds a note. It then ends by throwing an ERAException. getCPI walks from the object
 * up to its claim payment info, and getSuperbillUid reads the superbill uid from there. Execute
 * checks the new status against the superbill's posted state before assigning it.
 */
#region using

using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;
using System;

#endregion

namespace cyviRix.Framework.eRARules.Actions
{
	/// <summary>
	/// IERAAction RemittanceReview implementation
	/// </summary>
	class RemittanceReview : ActionBase
	{
		public RemittanceReview()
			: base(true)
		{
		}

		# region implementation

		/// <summary>
		/// Service adjustments and amounts reach the claim through their service payment, so both
		/// links must be non-null. A transaction set or any other type throws.
		/// </summary>
		protected ERAClaimPaymentInfo getCPI(object BusinessObject) 
		{
			if (BusinessObject is ERAServicePaymentInfo)
			{
				ERAServicePaymentInfo _ERAServicePaymentInfo = (ERAServicePaymentInfo)BusinessObject;

				//Get ERAClaimPaymentInfo for _ERAServicePaymentInfo 
				if (_ERAServicePaymentInfo.ERAClaimPaymentInfo == null)
					throw new ERAException("ERA Procedure has not been mapped to a Superbill.  Must be mapped for SetRemittanceReview.");

				return _ERAServicePaymentInfo.ERAClaimPaymentInfo;
			}
			else if (BusinessObject is ERAClaimPaymentInfo)
			{
				return (ERAClaimPaymentInfo)BusinessObject;
			}
			else if (BusinessObject is ERAServiceAdjustment)
			{
				ERAServiceAdjustment _ERAServiceAdjustment = (ERAServiceAdjustment)BusinessObject;

				//Get ERAClaimPaymentInfo for _ERAServicePaymentInfo 
				if (_ERAServiceAdjustment.ERAServicePaymentInfo == null ||
					_ERAServiceAdjustment.ERAServicePaymentInfo.ERAClaimPaymentInfo == null)
					throw new ERAException("ERA Procedure has not been mapped to a Superbill.  Must be mapped for SetRemittanceReview.");

				return _ERAServiceAdjustment.ERAServicePaymentInfo.ERAClaimPaymentInfo;
			}
			else if (BusinessObject is ERAServiceAmount)
			{
				ERAServiceAmount _ERAServiceAmount = (ERAServiceAmount)BusinessObject;

				//Get ERAClaimPaymentInfo for _ERAServicePaymentInfo 
				if (_ERAServiceAmount.ERAServicePaymentInfo == null ||
					_ERAServiceAmount.ERAServicePaymentInfo.ERAClaimPaymentInfo == null)
					throw new ERAException("ERA Procedure has not been mapped to a Superbill.  Must be mapped for SetRemittanceReview.");

				return _ERAServiceAmount.ERAServicePaymentInfo.ERAClaimPaymentInfo;
			}

			throw new ERAException("ERA Object cannot be mapped to a Superbill.  Must be mapped for SetRemittanceReview.");
		}

		//throw exception if it does not exist
		protected Guid getSuperbillUid(object BusinessObject)
		{
			ERAClaimPaymentInfo _ERAClaimPaymentInfo = getCPI(BusinessObject);

			// An empty uid throws, so a successful return is never Guid.Empty.
			if (_ERAClaimPaymentInfo.SuperbillUid == Guid.Empty)
				throw new ERAException("Object has not been mapped to a Superbill.");

			return _ERAClaimPaymentInfo.SuperbillUid;
		}

		#endregion

		#region IERAAction Members

		public override bool Execute(object BusinessObject)
		{
			//Check to see if the business object is correct type
			//for the action.  Skip if it is not.
			if (!ValidateDataObject(BusinessObject))
			{
				return false;
			}

			//Validate Inputs
			Guid _SuperbillUid = Guid.Empty;
			Guid _SuperbillStatus = Guid.Empty;
			String _SuperbillStatusParm = null;
			// ErrorText is optional. When it is null no note is added, and the final exception
			// uses a fixed message.
			String _ErrorText = GetParameterValue("ErrorText");

			//Perform Message action
			if (_ErrorText != null)
				_ErrorText = ERAMsg.FormatMsg(_ErrorText, BusinessObject);

			try
			{
				_SuperbillStatusParm = GetParameterValue("SuperbillStatusUid");
			}
			catch (Exception) 
			{
				throw new ERAException("Missing or invalid parameter SuperbillStatusUid in action SetRemittanceReview.");
			}

			try
			{
				// A null or malformed SuperbillStatusUid makes the Guid constructor throw, which
				// surfaces as the same ERAException as a missing parameter.
				_SuperbillStatus = new Guid(_SuperbillStatusParm);
			}
			catch (Exception) 
			{
				throw new ERAException("Missing or invalid parameter SuperbillStatusUid in action SetRemittanceReview.");
			}

			//Validate

			_SuperbillUid = getSuperbillUid(BusinessObject);

			if (_SuperbillUid != Guid.Empty)
			{
				// Both lookups use errorObjectContext, not the ERA object's own context.
				Superbill _Superbill = new SuperbillFactory(errorObjectContext).FindObject(_SuperbillUid);
				ListSuperbillStatus _NewStatus = new ListSuperbillStatusFactory(errorObjectContext).FindObject(_SuperbillStatus);

				// These checks read the new status being set.
				if (!_Superbill.IsBatchUpdateable() && _NewStatus != null &&
					!_NewStatus.AllowPosted)
					throw new ERAException("A posted superbill cannot be set to a status of " + _NewStatus.Name + ".");

				if (_Superbill.IsBatchUpdateable() && _NewStatus != null &&
					!_NewStatus.AllowUnposted)
					throw new ERAException("An unposted superbill cannot be set to a status of " + _NewStatus.Name + ".");

				// The status and note are changed before the throw and are not undone here.
				// Execute therefore never returns true: it returns false on validation or throws.
				_Superbill.SuperbillStatusUid = _SuperbillStatus;

				if (_ErrorText != null)
					_Superbill.AddSuperbillNote(_ErrorText, null, true);

				throw new ERAException(_ErrorText == null ? "Missing parameter ErrorText in ErrorAction." : _ErrorText);
			}

			// Reached only if getSuperbillUid returns Guid.Empty, which it never does, since it
			// throws instead.
			throw new ERAException("Invalid object or rule level for RemittanceMessage");
		}
		#endregion
	}
}
