using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;
using System;

namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// Summary description for LQRemarkCodes.
	/// </summary>
	internal class LQRemarkCodes : ConditionBase
	{
		/// <summary>
		/// Default class constructor.
		/// </summary>
		public LQRemarkCodes() : base(false) {}

		/// <summary>
		/// Allows for the verification of LQ Remarks.
		/// </summary>
		/// <param name="BusinessObject">ERA Business Object</param>
		/// <param name="remarkGuid">The RemarkCode Guid to verify.</param>
		/// <returns>True if and only if the remark is found in the correct area.</returns>
		public bool CheckLQRemarks(object BusinessObject, Guid remarkGuid) 
		{
			//Convert the ERAServiceAdjustment to an ERAServicePaymentInfo.
			if (BusinessObject is ERAServiceAdjustment) 
			{
				// An adjustment is checked through its parent service line, so it must be linked
				// to one.
				ERAServiceAdjustment adj  = (ERAServiceAdjustment)BusinessObject;
				// Let's verify that we do have a ServicePaymentInfoUid
				// The object has either been placed on the appropriate level.
				// i.e. ERAServicePaymentInfo.EntityRules collection
				//  or
				// It has been moved to this level.
				if (adj.IsDBNullValue("ERAServicePaymentInfoUid"))
					throw new ERAException("ERA Service Adjustment was not mapped to a procedure.");
				// From here the service-line branch below handles the object.
				BusinessObject = adj.ERAServicePaymentInfo;
			}

			// Convert the ERAServiceAmount to an ERAservicePaymentInfo.
			if (BusinessObject is ERAServiceAmount) 
			{
				// A service amount, like an adjustment, is redirected to its parent service line.
				ERAServiceAmount amt = (ERAServiceAmount)BusinessObject;
				// Let's verify that we do have a ServicePaymentInfoUid
				// The object has either been placed on the appropriate level.
				// i.e. ERAServicePaymentInfo.EntityRules collection
				//  or
				// It has been moved to this level.
				if (amt.IsDBNullValue("ERAServicePaymentInfoUid"))
					throw new ERAException("ERA Service Amount was not mapped to a procedure.");
				BusinessObject = amt.ERAServicePaymentInfo;
			}

			if (BusinessObject is ERAServicePaymentInfo) 
			{
				ERAServicePaymentInfo spi = (ERAServicePaymentInfo)BusinessObject;
				// Let's verify that we do have a ClaimPaymentInfoUid
				// The object has either been placed on the appropriate level.
				// i.e. ERAClaimPaymentInfo.EntityRules collection
				//  or
				// It has been moved to this level.
				if (spi.IsDBNullValue("ERAClaimPaymentInfoUid"))
					throw new ERAException("ERA Service Payment was not mapped to a claim.");

				// An unknown remark Guid cannot match, so it gives false rather than an error.
				ListERACode lc = new ListERACodeFactory(spi.Context).FindObject(remarkGuid);
				if (lc == null)
					return false;
					
				// Only HE-qualified remark codes whose industry code equals the listed code count;
				// codes with a null industry code are skipped.
				foreach (ERAHealthCareRemarkCode code in spi.ERAHealthCareRemarkCodeERAServicePaymentInfo.GetReadOnlyList()) 
				{
					if (!code.IsDBNullValue("IndustryCode"))
						if (code.IndustryCode.Equals(lc.Code) && 
							code.CodeListQualifierCode == "HE")
							return true;
				}
				return false;

			} 
			else if (BusinessObject is ERAClaimPaymentInfo) 
			{
				// At claim level the remark codes of every service line under the claim are
				// searched.
				ERAClaimPaymentInfo cpi = (ERAClaimPaymentInfo)BusinessObject;
				// Let's verify that we do have a Superbill
				// The object has either been placed on the appropriate level.
				// i.e. ERAClaimPaymentInfo.EntityRules collection
				//  or
				// It has been moved to this level.
				if (cpi.IsDBNullValue("SuperbillUid"))
					throw new ERAException("ERA Claim Payment was not mapped to a superbill.");
				// The claim must be mapped to a superbill before the lookup; an unmapped claim
				// raises.
				ListERACode lc = new ListERACodeFactory(cpi.Context).FindObject(remarkGuid);
				if (lc == null)
					return false;
				// Let's go through all the procedures and locate any matching HE Health Care Remark Codes.
				foreach (ERAServicePaymentInfo spi in cpi.ERAServicePaymentInfoERAClaimPaymentInfo.GetReadOnlyList())
				{
					foreach (ERAHealthCareRemarkCode code in spi.ERAHealthCareRemarkCodeERAServicePaymentInfo.GetReadOnlyList()) 
					{
						if (!code.IsDBNullValue("IndustryCode"))
						{
							if (code.IndustryCode.Equals(lc.Code) && 
								code.CodeListQualifierCode == "HE")
								return true;
						}
					}
				}
			} 
			// Transaction sets, headers and other types never match.
			return false;
		}

		/// <summary>
		/// Evaluate will return true if any of the desired LQ remark codes is found.
		/// </summary>
		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;
            // The parameter holds one or more remark Guids separated by commas; any match makes
            // the condition true.
            string remarkCode = GetParameterValue("ERARemarkCode");
            if (remarkCode == null || remarkCode.Length == 0)
				throw new ERAException("LQ Remark Code condition must have a valid remark code.");


            string[] codes = remarkCode.Split(new char[] { ',' });
            foreach(string code in codes)
            {
                // Each entry must parse as a Guid, otherwise the Guid constructor throws a
                // FormatException; the empty Guid is skipped.
                Guid guidRemarkCode = new Guid(code);
                if( guidRemarkCode != Guid.Empty)
                    if (this.CheckLQRemarks(BusinessObject, guidRemarkCode))
                        return true;
            }
				
            return false;
		}
	}
}
