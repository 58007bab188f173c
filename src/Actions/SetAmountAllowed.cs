/*
 * Derives an allowed amount from ERA service data and writes it either into the procedure's fee
 * schedule or onto its primary charge. Init stores the amount and its service line in public
 * fields, and SetFeeSchedule and SetProcedureAmountAllowed then read those fields, so Init must
 * run first. Execute walks down from a transaction set, claim or service line to a qualifying
 * service amount. For an adjustment or service amount, it calls Init and then SetFeeSchedule.
 */
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Actions
{
    class SetAmountAllowed : ActionBase
    {
        public SetAmountAllowed() : base(false) { }

        /// <summary>
        /// Both fields are overwritten by each Init call; null means nothing usable was derived.
        /// </summary>
        public decimal? AmountAllowed = null;
        public ERAServicePaymentInfo servicePaymentInfo = null;

        decimal? CalculateB6AmountAllowed(ERAServiceAmount sa)
        {
            ListERACode code = sa.QualiferCodeERACode;
            if (code == null)
                return null;

            // Only a service amount whose qualifier code is B6 yields a value; any other code, or
            // a missing code, gives null.
            if (code.Code != "B6")
                return null;

            return sa.Amount;
        }

        decimal? CalculateAmountAllowed(ERAServiceAmount sa)
        {
            return CalculateB6AmountAllowed(sa);
        }

        decimal? CalculateAmountAllowed(ERAServiceAdjustment sa)
        {
            // An adjustment's allowed amount is billed minus adjusted: billed 100 with an
            // adjustment of 35 gives 65.
            return sa.ERAServicePaymentInfo.BilledAmount - sa.Amount;
        }

        public bool Init(object BusinessObject)
        {
            // Returns false only for unsupported types; a supported type returns true even when
            // the derived amount is null.
            if (BusinessObject is ERAServiceAmount)
            {
                ERAServiceAmount sa = (ERAServiceAmount)BusinessObject;
                AmountAllowed = CalculateAmountAllowed(sa);
                servicePaymentInfo = sa.ERAServicePaymentInfo;
                return true;
            }
            else if (BusinessObject is ERAServiceAdjustment)
            {
                ERAServiceAdjustment sa = (ERAServiceAdjustment)BusinessObject;
                AmountAllowed = CalculateAmountAllowed(sa);
                servicePaymentInfo = sa.ERAServicePaymentInfo;
                return true;
            }
            else
                return false;
        }

        public bool SetFeeSchedule()
        {
            if (!AmountAllowed.HasValue || servicePaymentInfo == null)
                return false;

            // Unlike SetProcedureAmountAllowed, a non-primary transaction here throws instead of
            // returning false.
            if (!new Conditions.PrimaryTransaction().Evaluate(servicePaymentInfo))
                throw new ERAException("Action Set Amount Allowed must be on a Primary Transaction.");

            cyviRix.Prm.BusinessObject.SuperbillProcedure proc = servicePaymentInfo.SuperbillProcedure;
            if (proc == null)
                return false;

            cyviRix.Prm.BusinessObject.Superbill superbill = proc.Superbill;
            if (superbill == null)
                return false;

            cyviRix.Prm.BusinessObject.FeeSchedulePeriod period = superbill.AmountAllowedSchedulePeriod;
            if (period == null)
                return false;

            if (proc.Units == 0) /* To prevent divide by zero error. */
                return false;

            // The fee is looked up by procedure in the superbill's allowed-amount period and set
            // per unit: 65 allowed over 2 units gives 32.5.
            cyviRix.Prm.BusinessObject.FeeScheduleFee fee = period.GetProcedureFeeScheduleFee(proc.ProcedureUid);
            if (fee == null)
                return false;

            // Calculate costPerUnit = Amount Allowed / Units;
            
            fee.SetFeeUsingFeeRulesNull(proc, AmountAllowed.Value / proc.Units, false);

            return true;
        }

        public bool SetProcedureAmountAllowed()
        {
            if (!AmountAllowed.HasValue || servicePaymentInfo == null)
                return false;

            if (!new Conditions.PrimaryTransaction().Evaluate(servicePaymentInfo))
                return false;

            cyviRix.Prm.BusinessObject.SuperbillProcedure proc = servicePaymentInfo.SuperbillProcedure;
            if (proc == null)
                return false;

            // The allowed amount is written onto the primary insurance charge detail, not the fee
            // schedule.
            cyviRix.Prm.BusinessObject.AR_LedgerDetail charge = proc.GetChargeDetail((int)ListInsuranceType.Primary);
            if (charge == null)
                return false;

            charge.ActualAmountAllowedNull = AmountAllowed;
            return true;
        }

        public override bool Execute(object BusinessObject)
        {
            if (!ValidateDataObject(BusinessObject))
                return false;

            if (BusinessObject is ERATransactionSet)
            {
                // Results of the per-claim and per-service calls are ignored, so these branches
                // return true even when nothing was set.
                foreach (ERAHeader header in ((ERATransactionSet)BusinessObject).ERAHeaderERATransactionSet.GetReadOnlyList())
                {
                    foreach (ERAClaimPaymentInfo cpi in header.ERAClaimPaymentInfoERAHeader.GetReadOnlyList())
                    {
                        // Do this since it no longer matters how many parents there are now.
                        Execute(cpi);
                    }
                }
                return true;
            }
            else if (BusinessObject is ERAClaimPaymentInfo)
            {
                foreach (ERAServicePaymentInfo spi in ((ERAClaimPaymentInfo)BusinessObject).ERAServicePaymentInfoERAClaimPaymentInfo.GetReadOnlyList())
                {
                    Execute(spi);
                }
                return true;
            }
            else if (BusinessObject is ERAServicePaymentInfo)
            {
                foreach (ERAServiceAmount sa in ((ERAServicePaymentInfo)BusinessObject).ERAServiceAmountERAServicePaymentInfo.GetReadOnlyList())
                {
                    // Only the first B6 amount on a service line is applied; a line without one
                    // returns false.
                    if (CalculateB6AmountAllowed(sa).HasValue)
                        return Execute(sa);
                }
                return false;
            }
            else if (BusinessObject is ERAServiceAdjustment)
            {
                // Init's result is not checked; SetFeeSchedule returns false when no amount was
                // derived.
                Init(BusinessObject);
                return SetFeeSchedule();
            }
            else if (BusinessObject is ERAServiceAmount)
            {
                Init(BusinessObject);
                return SetFeeSchedule();
            }

            return false;
        }
    }
}
