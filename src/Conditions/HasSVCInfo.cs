/*
 * Reports whether an ERA object carries service payment data. A transaction set searches its
 * headers' claim payments, a claim payment checks for any service payment child, and service-level
 * objects answer true outright.
 */
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// Summary description for HasSVCInfo.
	/// </summary>
	internal class HasSVCInfo : ConditionBase
	{
		/// <summary>
		/// Default class constructor.
		/// </summary>
		public HasSVCInfo() : base(false) {}

		/// <summary>
		/// Evaluate will return true if the ERA business object
		/// carries service payment information.
		/// </summary>
		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			if (BusinessObject is ERATransactionSet) 
			{
				foreach (ERAHeader h in ((ERATransactionSet)BusinessObject).ERAHeaderERATransactionSet.GetReadOnlyList()) 
				{
					foreach(ERAClaimPaymentInfo cpi in h.ERAClaimPaymentInfoERAHeader.GetReadOnlyList()) 
					{
						// Each claim is checked through Evaluate itself, so the first claim with a
						// service payment ends the search.
						if (Evaluate(cpi))
							return true;
					}
				}
				return false;
			}
			if (BusinessObject is ERAClaimPaymentInfo) 
			{
				if (((ERAClaimPaymentInfo)BusinessObject).ERAServicePaymentInfoERAClaimPaymentInfo.Count > 0)
					return true;
				else
					return false;	
			}
			else if (BusinessObject is ERAServicePaymentInfo) 
			{
				return true;
			}
			else if (BusinessObject is ERAServiceAmount) 
			{
				return true;
			}
			else if (BusinessObject is ERAServiceAdjustment) 
			{
				return true;
			}

			// Any other type, including an ERAHeader passed directly, fails with an exception
			// rather than returning false.
			throw new ERAException("HasSVCInfo condition can only be evaluated against ERA business objects.");			
		}
	}
}
