#region Namespaces



using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;


#endregion

namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// This challenge checks any adjustment error group codes found (CAS)15
	/// within the BusinessObject (ERAClaimAdjustment, ERAServiceAdjustment or ERAServiceAmount).
	/// </summary>
	class CheckGroupCodes : ConditionBase
	{
		#region Constructors
		/// <summary>
		/// Null business objects are rejected once a condition record is assigned.
		/// </summary>
		public CheckGroupCodes() : base (false)
		{
		}
		#endregion

		#region Overriden methods
		/// <summary>
		/// This method check the adjustment group code of the ERAXXXX BusinessObject has been
		/// mapped by the rule parameters.
		/// </summary>
		/// <param name="BusinessObject">Business object that is being evaluated. 
		/// This object should be of type ERAClaimAdjustment, 
		/// ERAServiceAdjustment or ERAServiceAmount.
		/// </param>
		/// <returns>true, if mapped by the rule parameter. false, otherwise.</returns>
		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			// Matches when any claim adjustment or service adjustment anywhere in the transaction
			// set carries a mapped group code; the search stops at the first hit.
			if (BusinessObject is ERATransactionSet)
			{
				foreach        (ERAHeader header in ((ERATransactionSet)BusinessObject).ERAHeaderERATransactionSet.GetReadOnlyList())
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
				// Claim-level adjustments are read directly and do not get the null-mapping check
				// applied to service adjustments.
				foreach (ERAClaimAdjustment adjustment in ((ERAClaimPaymentInfo)BusinessObject).ERAClaimAdjustmentERAClaimPaymentInfo.GetReadOnlyList())
					if (ContainsGuidParameter(adjustment.GroupCodeERACodeUid, Enums.ParameterType.ERAGroupCode.ToString()))
						return true;

				return false;
			}

			if (BusinessObject is ERAServicePaymentInfo)
			{
				// Goes through the ERAServiceAdjustment branch, so an unmapped group code on any
				// service adjustment throws.
				foreach (ERAServiceAdjustment adjustment in ((ERAServicePaymentInfo)BusinessObject).ERAServiceAdjustmentERAServicePaymentInfo.GetReadOnlyList())
					if (Evaluate(adjustment))
						return true;

				return false;
			}

			if (BusinessObject is ERAServiceAdjustment)
			{
				ERAServiceAdjustment adj = (ERAServiceAdjustment)BusinessObject;
				// Unmapped group code is an error rather than a non-match.
				if (adj.IsDBNullValue("GroupCodeERACodeUid"))
					throw new ERAException("Group code was not mapped in ERAServiceAdjustment.");

				return ContainsGuidParameter(adj.GroupCodeERACodeUid, Enums.ParameterType.ERAGroupCode.ToString());
			}

			if (BusinessObject is ERAServiceAmount)
			{
				// An amount is judged by all adjustments of its parent service payment, without
				// the null-mapping check.
				foreach (ERAServiceAdjustment adjustment in ((ERAServiceAmount)BusinessObject).ERAServicePaymentInfo.ERAServiceAdjustmentERAServicePaymentInfo.GetReadOnlyList())
					if (ContainsGuidParameter(adjustment.GroupCodeERACodeUid, Enums.ParameterType.ERAGroupCode.ToString()))
						return true;

				return false;
			}

			// Non-ERA objects are treated as a configuration error.
			throw new ERAException("CheckGroupCodes condition can only be evaluated against an ERA business object.");
		}
		#endregion
	}
}
