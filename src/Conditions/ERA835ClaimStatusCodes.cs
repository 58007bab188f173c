#region Namespaces



	using cyviRix.Prm.BusinessObject;
	using cyviRix.Prm.BusinessObject.Exceptions;



#endregion
namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// This condition tests if the ERAClaimPaymentInfo.ClaimStatusCode
	/// (835 CLP02) code on the ERa record has been mapped in the rule.
	/// </summary>
	class ERA835ClaimStatusCodes : ConditionBase
	{
		#region Constructors
		/// <summary>
		/// Passing false means a null business object is rejected by ValidateDataObject once a
		/// condition record is set.
		/// </summary>
		public ERA835ClaimStatusCodes() : base (false)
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
			// Returns false only if validation fails; the base validation throws on null rather
			// than returning false.
			if (!ValidateDataObject(BusinessObject))
				return false;

			if (BusinessObject is ERAClaimPaymentInfo)
			{
				// Retrieve claim payment header thas has the claim status code.
				ERAClaimPaymentInfo info = (ERAClaimPaymentInfo)BusinessObject;
				// A claim payment with no superbill is treated as an error for the whole
				// evaluation, not as a non-match.
				if (info.IsDBNullValue("SuperbillUid"))
					throw new ERAException("ERA Claim Payment was not mapped to a superbill.");

				// Retrieve ERA Code element that has the matching code.
				ListERACode code = new ListERACodeFactory(info.Context).FindFirst("Type = {0} AND Code = {1}", new object[] {"835ClaimStatus", info.ClaimStatusCode});
				// A status code with no entry in the ERA code list cannot be mapped, so it is a
				// non-match rather than an error.
				if (code == null)
					return false;

				return ContainsGuidParameter(code.ERACodeUid, Enums.ParameterType.ERA835ClaimStatusCode.ToString());
			}

			if (BusinessObject is ERAServicePaymentInfo)
			{
				ERAServicePaymentInfo service = (ERAServicePaymentInfo)BusinessObject;
				// Service, adjustment and amount records all resolve up to their claim payment, so
				// every level uses the claim's CLP02 code.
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

			// Any other object type is a silent non-match.
			return false;
		}
		#endregion
	}
}
