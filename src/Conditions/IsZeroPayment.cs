using System;
using cyviRix.Prm.BusinessObject;



namespace cyviRix.Framework.eRARules.Conditions
{
	/// <summary>
	/// Summary description for IsZeroPayment.
	/// </summary>
	internal class IsZeroPayment : ConditionBase
	{
		/// <summary>
		/// Creates a new IsZeroPayment condition.
		/// </summary>
		public IsZeroPayment() : base(false) {}

		/// <summary>
		/// Evaluate will return true if the monitary amount 
		/// associated with the incoming BusinessObject is zero.
		/// </summary>
		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			// Each level is checked against its own amount field: total for a set, claim payment
			// for a claim, provider paid for a service line.
			if (BusinessObject is ERATransactionSet)
				return ((ERATransactionSet)BusinessObject).TotalMonetaryAmount == Decimal.Zero;
			else if (BusinessObject is ERAClaimPaymentInfo)
				return ((ERAClaimPaymentInfo)BusinessObject).ClaimPaymentAmount == Decimal.Zero;
			else if (BusinessObject is ERAServicePaymentInfo)
				return ((ERAServicePaymentInfo)BusinessObject).ProviderPaidAmount == Decimal.Zero;
			else if (BusinessObject is ERAServiceAdjustment)
				return ((ERAServiceAdjustment)BusinessObject).Amount == Decimal.Zero;
			else if (BusinessObject is ERAServiceAmount)
				return ((ERAServiceAmount)BusinessObject).Amount == Decimal.Zero;
			// Unlisted types such as ERAHeader report false rather than raising.
			return false;
		}
	}
}
