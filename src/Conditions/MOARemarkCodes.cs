using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;
using System;

namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// Summary description for MOARemarkCodes.
	/// </summary>
	internal class MOARemarkCodes : ConditionBase
	{
		/// <summary>
		/// Default class constructor.
		/// </summary>
		public MOARemarkCodes() : base(false) {}

		/// <summary>
		/// Allows for the verification of ERA Medicare Outpatient Adjudication Remark Codes 
		/// (RARC).
		/// </summary>
		/// <param name="BusinessObject">ERA Business Object</param>
		/// <param name="remarkGuid">The RemarkCode Guid to verify.</param>
		/// <returns>True if and only if the remark is found in one of the MOA remark codes.</returns>
		public bool CheckMOARemarks(object BusinessObject, Guid remarkGuid) 
		{
			//Convert the ERAServiceAdjustment to an ERAServicePaymentInfo.
			if (BusinessObject is ERAServiceAdjustment) 
			{
				// Adjustments are redirected upward because MOA remark codes live only on the
				// claim.
				ERAServiceAdjustment adj  = (ERAServiceAdjustment)BusinessObject;
				
				// Let's verify that we do have a ServicePaymentInfoUid
				// The object has either been placed on the appropriate level.
				// i.e. ERAServicePaymentInfo.EntityRules collection
				//  or
				// It has been moved to this level.
				if (adj.IsDBNullValue("ERAServicePaymentInfoUid"))
					throw new ERAException("ERA Service Adjustment was not mapped to a procedure.");

				BusinessObject = adj.ERAServicePaymentInfo;
			}

			// Convert the ERAServiceAmount to an ERAservicePaymentInfo.
			if (BusinessObject is ERAServiceAmount) 
			{
				ERAServiceAmount amt = (ERAServiceAmount)BusinessObject;
				
				// Let's verify that we do have a ServicePaymentInfoUid
				// The object has either been placed on the appropriate level.
				// i.e. ERAServicePaymentInfo.EntityRules collection
				//  or
				// It has been moved to this level.
				if (amt.IsDBNullValue("ERAServicePaymentInfoUid"))
					throw new ERAException("ERA Service Amount was not mapped to a procedure.");

				// Amounts follow the same route: service line, then claim.
				BusinessObject = amt.ERAServicePaymentInfo;
			}

			// Convert the ERAServicePaymentInfo to an ERAClaimPaymentInfo.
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

				// A service line hands off to its claim, so every lower level is judged by the
				// claim's MOA codes.
				BusinessObject = spi.ERAClaimPaymentInfo;
			}

			if (BusinessObject is ERAClaimPaymentInfo) 
			{
				// Each step up requires its parent link, so an unmapped object raises instead of
				// returning false.
				ERAClaimPaymentInfo cpi = (ERAClaimPaymentInfo)BusinessObject;
				
				// Let's verify that we do have a Superbill
				// The object has either been placed on the appropriate level.
				// i.e. ERAClaimPaymentInfo.EntityRules collection
				//  or
				// It has been moved to this level.
				if (cpi.IsDBNullValue("SuperbillUid"))
					throw new ERAException("ERA Claim Payment was not mapped to a superbill.");

				// An unknown remark Guid means no match.
				ListERACode lc = new ListERACodeFactory(cpi.Context).FindObject(remarkGuid);

				// If we couldn't find it, it's not going to match.
				if (lc == null)
					return false;

				// Just for safety's sake, let's check all with DBNullValue checks on eac one.
				if (!cpi.IsDBNullValue("MOARemarkCode1") && cpi.MOARemarkCode1.Equals(lc.Code))
					return true;
				// All five MOA slots are compared; any null slot is skipped.
				if (!cpi.IsDBNullValue("MOARemarkCode2") && cpi.MOARemarkCode2.Equals(lc.Code))
					return true;
				if (!cpi.IsDBNullValue("MOARemarkCode3") && cpi.MOARemarkCode3.Equals(lc.Code))
					return true;
				if (!cpi.IsDBNullValue("MOARemarkCode4") && cpi.MOARemarkCode4.Equals(lc.Code))
					return true;
				if (!cpi.IsDBNullValue("MOARemarkCode5") && cpi.MOARemarkCode5.Equals(lc.Code))
					return true;
			} 
			// Types above the claim level, or no slot matching, give false.
			return false;
		}

		/// <summary>
		/// Evaluate will return true if any of the desired MOA remark codes is found.
		/// </summary>
		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;
            // Comma-separated list of remark Guids; the first one found returns true.
            string remarkCode = GetParameterValue("ERARemarkCode");
            if (remarkCode == null || remarkCode.Length == 0)
				throw new ERAException("MOA Remark Code condition must have a valid remark code.");

            string[] codes = remarkCode.Split(new char[] { ',' });
            foreach (string code in codes)
            {
                // A malformed entry throws from the Guid constructor; the empty Guid is ignored.
                Guid guidRemarkCode = new Guid(code);

                if (guidRemarkCode != Guid.Empty)
                    if (this.CheckMOARemarks(BusinessObject, guidRemarkCode))
                        return true;
            }
            return false;
		}
	}
}
