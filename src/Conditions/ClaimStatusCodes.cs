#region Namespaces



	using cyviRix.Prm.BusinessObject;
	using cyviRix.Prm.BusinessObject.Exceptions;



#endregion
namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// This condition tests if the ERAClaimPaymentInfo.ClaimStatusCode
	/// (835 CLP02) code on the ERa record has been mapped in the rule.
	/// <para>Date: Nov 20, 2005. </para>
	/// <para>Release: 3.2</para>
	/// </summary>
	class ClaimStatusCodes : ConditionBase
	{
		#region Constructors
		/// <summary>
		/// Null business objects are rejected once a condition record is assigned.
		/// </summary>
		public ClaimStatusCodes() : base (false)
		{
		}
		#endregion

		#region Overrided methods
		/// <summary>
		/// Evaluates if the ClaimStatusCode in data object is part of the
		/// condition parameters.
		/// </summary>
		/// <param name="BusinessObject">Data object containing the code.</param>
		/// <returns>true, if match, false if not a match or invalid type of object.</returns>
		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			if (BusinessObject is ERAClaimPaymentInfo)
			{
				// Retrieve claim payment header thas has the claim status code.
				ERAClaimPaymentInfo info = (ERAClaimPaymentInfo)BusinessObject;
				// A claim payment with no superbill throws instead of returning a non-match.
				if (info.IsDBNullValue("SuperbillUid"))
					throw new ERAException("ERA Claim Payment was not mapped to a superbill.");

				// Retrieve ERA Code element that has the matching code.
				ListERACode code = new ListERACodeFactory(info.Context).FindFirst("Type = {0} AND Code = {1}", new object[] {"835ClaimStatus", info.ClaimStatusCode});
				// A CLP02 code that is not in the ERA code list cannot be mapped, so the result is
				// false.
				if (code == null)
					return false;

				return ContainsGuidParameter(code.ERACodeUid, Enums.ParameterType.ERA835ClaimStatusCode.ToString());
			}

			if (BusinessObject is ERAServicePaymentInfo)
			{
				ERAServicePaymentInfo service = (ERAServicePaymentInfo)BusinessObject;
				// Lower-level records are judged by their parent claim's status code. Unlike
				// CheckPayers, a null parent is not guarded here.
				return Evaluate(service.ERAClaimPaymentInfo);
			}

			if (BusinessObject is ERAServiceAdjustment)
			{
				ERAServiceAdjustment adjustment = (ERAServiceAdjustment)BusinessObject;
				return Evaluate(adjustment.ERAServicePaymentInfo.ERAClaimPaymentInfo);
			}

			if (BusinessObject is ERAServiceAmount)
			{
				ERAServiceAmount amount = (ERAServiceAmount)BusinessObject;
				return Evaluate(amount.ERAServicePaymentInfo.ERAClaimPaymentInfo);
			}

			// Unrecognised types are a silent non-match.
			return false;
		}
		#endregion
	}
}
