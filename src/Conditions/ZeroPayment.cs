#region Namespaces



using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;


#endregion

namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// This condition tests if the ERAXXXX.XXXXPayAmount or ERAXXXX.XXXXPaymentAmount is below zero
	/// (0).
	/// </summary>
	public class ZeroPayment : ConditionBase
	{
		#region Constructors
		/// <summary>
		/// Null business objects are rejected once a condition record is assigned.
		/// </summary>
		public ZeroPayment() : base (false)
		{
		}
		#endregion

		#region Overriden methods
		/// <summary>
		/// This method check the ERAXXXX.XXXXPayAmount or ERAXXXX.XXXXPaymentAmount attribute in the 
		/// BusinessObject  is below zero (0) or not. 
		/// </summary>
		/// <param name="BusinessObject">Business object that is being evaluated. 
		/// This object should be of type ERAClaimPaymentInfo or ERAServicePaymentInfo.
		/// </param>
		/// <returns>true, if ERAXXXX.XXXXPayAmount is below zero (0). false, otherwise.</returns>
		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			// Despite the class name, a zero amount does not match; only strictly negative amounts
			// do, for example -0.01 but not 0.
			if (BusinessObject is ERAClaimPaymentInfo)
			{
				ERAClaimPaymentInfo payment = (ERAClaimPaymentInfo)BusinessObject;
				// Claim payments with no superbill throw instead of returning false.
				if (payment.IsDBNullValue("SuperbillUid"))
					throw new ERAException("ERA Claim Payment was not mapped to a superbill.");

				return payment.ClaimPaymentAmount < 0;
			}

			if (BusinessObject is ERAServicePaymentInfo)
			{
				ERAServicePaymentInfo payment = (ERAServicePaymentInfo)BusinessObject;
				// No matched procedure is reported with the SVC details that were used in the
				// lookup.
				if (payment.SuperbillProcedure == null)
					throw new ERAException(ERAMsg.FormatMsg("Service Payment Information (SVC) cannot match an existing procedure code. Please check Procedure Code ({ProcedureCode}), inactive not checked, Procedure Date Start {ServiceStartDate}, and Procedure Modifiers ({ProcedureCodeModifier1},{ProcedureCodeModifier2},{ProcedureCodeModifier3},{ProcedureCodeModifier4}) on superbill.", payment));

				// The claim UID is checked first, so the parent's superbill is read only when the
				// link exists.
				if (payment.IsDBNullValue("ERAClaimPaymentInfoUid") || payment.ERAClaimPaymentInfo.IsDBNullValue("SuperbillUid"))
				throw new ERAException("ERA Service Payment was not mapped to a superbill.");
				return payment.ProviderPaidAmount < 0;
			}

			// Adjustments, amounts and sets never count as negative payments.
			return false;
		}
		#endregion
	}
}
