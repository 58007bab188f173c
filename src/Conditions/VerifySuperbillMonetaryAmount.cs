/*
 * Checks that a claim payment's amount equals the sum of its service payments' provider paid
 * amounts. Service adjustments, service payments and service amounts are climbed to their claim
 * payment and checked there, and any other type throws.
 */
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// Summary description for VerifySuperbillMonetaryAmount.
	/// </summary>
	internal class VerifySuperbillMonetaryAmount : ConditionBase
	{
		/// <summary>
		/// Creates a new VerifySuperbillMonetaryAmount condition.
		/// </summary>
		public VerifySuperbillMonetaryAmount() : base(false) {}

		/// <summary>
		/// Evaluate verifies that the sum of ServicePaymentInfo monetary values matches the CPI monetary value.
		/// </summary>
		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;


			if (BusinessObject is ERAClaimPaymentInfo) 
			{
				ERAClaimPaymentInfo cpi = (ERAClaimPaymentInfo)BusinessObject;

				// This value and every term in the sum are both negated, and a null amount counts
				// as zero on both sides, so the comparison acts as an equality of the raw amounts.
				// For example, a claim of 100 with services of 60 and 40 gives -100 against -100,
				// which is true.
				decimal cpiPaid = cpi.IsDBNullValue("ClaimPaymentAmount") ? decimal.Zero : decimal.Zero - cpi.ClaimPaymentAmount;
				return this.SumERAServicePaymentInfo(cpi) == cpiPaid;
			}
			else if (BusinessObject is ERAServiceAdjustment) 
			{
				ERAServiceAdjustment adj = (ERAServiceAdjustment)BusinessObject;
				// A missing parent at either level throws instead of returning false.
				if (adj.ERAServicePaymentInfo == null || (adj.ERAServicePaymentInfo).ERAClaimPaymentInfo == null)
					throw new ERAException("VerifySuperbillMonetaryAmount requires a Procedure or a Superbill.");
                return Evaluate((adj.ERAServicePaymentInfo).ERAClaimPaymentInfo);
			}
			else if (BusinessObject is ERAServicePaymentInfo)
			{
				ERAServicePaymentInfo spi = (ERAServicePaymentInfo)BusinessObject;
				if (spi.ERAClaimPaymentInfo == null)
					throw new ERAException("VerifySuperbillMonetaryAmount requires a Procedure or a Superbill.");
				return Evaluate(spi.ERAClaimPaymentInfo);
			}
			else if (BusinessObject is ERAServiceAmount)
			{
				ERAServiceAmount amount = (ERAServiceAmount)BusinessObject;
				if (amount.ERAServicePaymentInfo == null || (amount.ERAServicePaymentInfo).ERAClaimPaymentInfo == null)
					throw new ERAException("VerifySuperbillMonetaryAmount requires a Procedure or a Superbill.");
				return Evaluate((amount.ERAServicePaymentInfo).ERAClaimPaymentInfo);
			}

			throw new ERAException("VerifySuperbillMonetaryAmount Condition must be placed on a superbill, Procedure, or Transaction");
		}


		/// <summary>
		/// Sums the monetary values of ServicePaymentInfo objects within the ClaimPaymentInfo.
		/// </summary>
		private decimal SumERAServicePaymentInfo(ERAClaimPaymentInfo cpi) 
		{
			// An empty service list sums to zero, which matches a claim whose amount is zero or
			// null.
			decimal retVal = 0;
            foreach(ERAServicePaymentInfo spi in cpi.ERAServicePaymentInfoERAClaimPaymentInfo.GetReadOnlyList()) 
			{
				// Each term is negated to mirror the sign used on the claim side.
				retVal += spi.IsDBNullValue("ProviderPaidAmount") ? decimal.Zero : decimal.Zero - spi.ProviderPaidAmount;
			}
			return retVal;
		}
	}
}
