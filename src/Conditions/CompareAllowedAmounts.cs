/*
 * Checks that the allowed amount implied by the ERA equals the allowed amount on the primary
 * charge of the linked superbill procedure. Transaction sets, claims and service lines need every
 * child to pass, so an empty list passes and the first failing child stops the walk. For a service
 * adjustment or amount, Init first stores the derived AmountAllowed and the owning service line in
 * public fields. The comparison then reads those fields, so the two steps must stay in that order.
 * Other types throw ERAException.
 */
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;


namespace cyviRix.Framework.eRARules.Conditions
{
	internal class CompareAllowedAmounts : ConditionBase
	{
        public CompareAllowedAmounts() : base(false) { }
		/// <summary>
		/// Shared between Init and Evaluate. Each Init call overwrites both fields, so they hold
		/// only the latest adjustment or amount.
		/// </summary>
		public decimal? AmountAllowed;
        public ERAServicePaymentInfo servicePaymentInfo;

		#region IConditionComposite Members

		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

            if (BusinessObject is ERATransactionSet)
            {
				foreach(ERAHeader hdr in ((ERATransactionSet) BusinessObject).ERAHeaderERATransactionSet.GetReadOnlyList())
					foreach (ERAClaimPaymentInfo cpi in hdr.ERAClaimPaymentInfoERAHeader.GetReadOnlyList())
						if (Evaluate(cpi) == false)
							return false;

				return true;
            }

			if (BusinessObject is ERAClaimPaymentInfo) 
			{
				foreach (ERAServicePaymentInfo spi in ((ERAClaimPaymentInfo) BusinessObject).ERAServicePaymentInfoERAClaimPaymentInfo.GetReadOnlyList())
				{
					if (this.Evaluate(spi) == false)
						return false;
				}					

				return true;
			}

			if (BusinessObject is ERAServicePaymentInfo)
			{
				// A service line passes only when each of its adjustments passes. Its service
				// amounts are not visited from here.
				foreach (ERAServiceAdjustment sa in ((ERAServicePaymentInfo) BusinessObject).ERAServiceAdjustmentERAServicePaymentInfo.GetReadOnlyList())
				{
					if (this.Evaluate(sa) == false)
						return false;
				}					

				return true;
			}

			if (BusinessObject is ERAServiceAdjustment)
			{
				if (Init(BusinessObject)) 
				{
					// A service line with no superbill procedure, or a procedure with no primary
					// charge, fails the comparison.
					if (servicePaymentInfo == null)
						return false;

                    SuperbillProcedure sp = servicePaymentInfo.SuperbillProcedure;
					if (sp == null)
						return false;

                    // Compares only the primary charge detail of the linked superbill procedure, with a null
                    // allowed amount read as zero.
                    AR_LedgerDetail chargeDetail = sp.GetChargeDetail((int)ListInsuranceType.Primary);
                    if(chargeDetail == null)
					   return false;

					decimal chargeAllowed = chargeDetail.AmountAllowedNull.GetValueOrDefault(decimal.Zero);

					// A null AmountAllowed never equals chargeAllowed, so it gives false.
					if(chargeAllowed != this.AmountAllowed)
						return false;

					return true;
				}
			}

			if (BusinessObject is ERAServiceAmount)
			{
				if (Init(BusinessObject)) 
				{
					if (servicePaymentInfo == null)
						return false;

                    SuperbillProcedure sp = servicePaymentInfo.SuperbillProcedure;
					if (sp == null)
						return false;

                    AR_LedgerDetail chargeDetail = sp.GetChargeDetail((int)ListInsuranceType.Primary);
                    if(chargeDetail == null)
					   return false;

					decimal chargeAllowed = chargeDetail.AmountAllowedNull.GetValueOrDefault(decimal.Zero);

					if(chargeAllowed != this.AmountAllowed)
						return false;

					return true;
				}
			}

			throw new ERAException("CompareAllowedAmounts condition can only be evaluated against an ERA business object.");
		}
		#endregion

		/// <summary>
		/// Only amounts whose qualifier code is "B6" count as allowed amounts. Any other or missing
		/// qualifier gives null, which then fails the comparison.
		/// </summary>
		private decimal? CalculateB6AmountAllowed(ERAServiceAmount sa)
		{
			ListERACode qualifier = sa.QualiferCodeERACode;
			if (qualifier == null)
				return null;

			if (qualifier.Code != "B6")
				return null;

			return sa.Amount;

		}

		private decimal? CalculateAmountAllowed(ERAServiceAmount sa)
		{
            return CalculateB6AmountAllowed(sa);
		}

		private decimal? CalculateAmountAllowed(ERAServiceAdjustment sa)
		{
            // The allowed amount is billed minus the adjustment amount: billed 150.00 with an
            // adjustment of 40.00 gives 110.00.
            return sa.ERAServicePaymentInfo.BilledAmount - sa.Amount;
		}

		/// <summary>
		/// Returns false for any other type and leaves both fields unchanged.
		/// </summary>
		public bool Init(object BusinessObject)
		{
			if (BusinessObject is ERAServiceAmount)
			{
				ERAServiceAmount amount = (ERAServiceAmount) BusinessObject;

				this.AmountAllowed = this.CalculateAmountAllowed(amount);

				servicePaymentInfo = amount.ERAServicePaymentInfo;
				return true;
			}

			if (BusinessObject is ERAServiceAdjustment)
			{
				ERAServiceAdjustment adjustment = (ERAServiceAdjustment) BusinessObject;

				this.AmountAllowed = this.CalculateAmountAllowed(adjustment);

                servicePaymentInfo = adjustment.ERAServicePaymentInfo;
				return true;
			}

			return false;
		}
    }

}
