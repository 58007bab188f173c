#region Namespaces



using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;


#endregion

namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// This challenge checks any adjustment error reason codes found (CAS)16
	/// within the BusinessObject (ERAServiceAdjustment or ERAServiceAmount).
	/// </summary>
	class CheckReasonCodes : ConditionBase
	{
		#region Constructors
		/// <summary>
		/// Null business objects are rejected once a condition record is assigned.
		/// </summary>
		public CheckReasonCodes() : base (false)
		{
		}
		#endregion

		#region Overriden methods
		/// <summary>
		/// This method check the adjustment reason code of the ERAXXXX BusinessObject has been
		/// mapped by the rule parameters.
		/// </summary>
		/// <param name="BusinessObject">Business object that is being evaluated. 
		/// This object should be of type ERAServiceAdjustment or 
		/// ERAServiceAmount.
		/// </param>
		/// <returns>true, if mapped by the rule parameter. false, otherwise.</returns>
		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			// Matches when any claim or service adjustment in the set carries a mapped reason
			// code; returns at the first hit.
			if (BusinessObject is ERATransactionSet)
			{
				foreach (ERAHeader header in ((ERATransactionSet)BusinessObject).ERAHeaderERATransactionSet.GetReadOnlyList())
				foreach     (ERAClaimPaymentInfo cp in header.ERAClaimPaymentInfoERAHeader.GetReadOnlyList())
				{
					// Check all claim adjustments in claim payments
					if (Evaluate(cp))
						return true;

					// Check all service adjustments in service payments
					foreach (ERAServicePaymentInfo sp in cp.ERAServicePaymentInfoERAClaimPaymentInfo.GetReadOnlyList())
						if (Evaluate(sp))
							return true;
				}

				return false;
			}

			if (BusinessObject is ERAClaimPaymentInfo)
			{
				// Claim-level adjustments are compared directly, with no null-mapping check.
				foreach (ERAClaimAdjustment adjustment in ((ERAClaimPaymentInfo)BusinessObject).ERAClaimAdjustmentERAClaimPaymentInfo.GetReadOnlyList())
					if (ContainsGuidParameter(adjustment.ReasonCodeERACodeUid, Enums.ParameterType.ERAReasonCode.ToString()))
						return true;

				return false;
			}

			if (BusinessObject is ERAServicePaymentInfo)
			{
				// Each service adjustment goes through the branch below, so an unmapped reason
				// code throws.
				foreach (ERAServiceAdjustment adjustment in ((ERAServicePaymentInfo)BusinessObject).ERAServiceAdjustmentERAServicePaymentInfo.GetReadOnlyList())
					if (Evaluate(adjustment))
						return true;

				return false;
			}

			if (BusinessObject is ERAServiceAdjustment)
			{
				ERAServiceAdjustment adj = (ERAServiceAdjustment)BusinessObject;
				// Unmapped reason code is an error rather than a non-match.
				if (adj.IsDBNullValue("ReasonCodeERACodeUid"))
					throw new ERAException("Reason code was not mapped in ERAServiceAdjustment.");

				return ContainsGuidParameter(adj.ReasonCodeERACodeUid, Enums.ParameterType.ERAReasonCode.ToString());
			}

			if (BusinessObject is ERAServiceAmount)
			{
				// Unlike CheckGroupCodes, amounts route through the adjustment branch, so unmapped
				// reason codes throw here too.
				ERAServicePaymentInfo info = ((ERAServiceAmount)BusinessObject).ERAServicePaymentInfo;
				if (info == null)
					return false;

				foreach (ERAServiceAdjustment adjustment in info.ERAServiceAdjustmentERAServicePaymentInfo.GetReadOnlyList())
					if (Evaluate(adjustment))
						return true;

				return false;
			}

			// Non-ERA objects are treated as a configuration error.
			throw new ERAException("CheckReasonCodes condition can only be evaluated against an ERA business object.");
		}
		#endregion
	}
}
