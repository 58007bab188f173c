/*
 * Posts claim-level ERA credits as ledger distributions onto superbill procedures. Execute stores
 * the TransactionType, GroupCode and ReasonCode GUIDs in fields. ExecuteBusObj then climbs from an
 * adjustment or amount to its service payment, and from there to its claim, where ExecuteCPI runs.
 * ExecuteCPI computes liabilities, takes a total from GetPmtVal and has GetPmtValues split it per
 * procedure. It posts each non-null share through AR_Ledger.SyncDistribution against the claim's
 * transaction and the deposit's first credit detail, stamping any group/reason codes. The fields
 * must be set by Execute before ExecuteCPI reads them.
 */
using System;
using System.Collections.Generic;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;
using Neo.Core;

namespace cyviRix.Framework.eRARules.Actions
{
    /// <summary>
    /// Uses the inherited Execute, so _pmtVal keeps its default ClaimPaymentAmount and the
    /// group/reason codes stay optional. Credits go to procedures looked up directly by uid, so a
    /// credit posts even when no service payment line names the procedure. No LedgerDetailUid is
    /// written back.
    /// </summary>
    class ApplyClaimLevelCreditForSuperbill : ApplyClaimLevelCredit
    {
        public ApplyClaimLevelCreditForSuperbill() : base()
        {
        }
       
        protected override bool ExecuteCPI(ERAClaimPaymentInfo cpi)
        {
            ClaimWeightedCalculations calc = new ClaimWeightedCalculations(cpi);
            // call this regardless of reporting by code to ensure we don't credit a chargeable adjustment
            calc.CalculateLiabilities();

            // Under the default mode this is ClaimPaymentAmount minus the insurance payments
            // already counted, e.g. 100 - 60 = 40 to distribute.
            Decimal pmtVal = GetPmtVal(cpi, calc.InsPmtsForTransaction);
            Dictionary<Guid, Decimal?> credits = calc.GetPmtValues(pmtVal);
            SuperbillProcedureFactory fact = new SuperbillProcedureFactory(cpi.Context);
            AR_Transaction trans = this.ValidateAndInitTransaction(cpi);
            if (trans == null)
            {
                throw new ERAException("Unable to create a transaction from this ERAServicePaymentInfo.");
            }

            foreach (KeyValuePair<Guid, Decimal?> kp in credits)
            {
                if (kp.Value != null)
                {
                    // A key that matches no SuperbillProcedure is skipped without error, so only
                    // part of the total may be posted.
                    SuperbillProcedure proc = fact.FindObject(kp.Key);
                    if (proc == null)
                        continue;                    
                    // The same deposit is queried again for every credit; all shares post against
                    // its first credit detail.
                    AR_LedgerDetail payDetail = this.GetPaymentDetail(trans.InsuranceDeposit);
                    if (payDetail == null)
                    {
                        // this will only happen if there is a bug in the era import code
                        throw new ERAException("Can't find the deposit for this ERAServicePaymentInfo.");
                    }

                    // The cast to Decimal cannot fail here because null values were filtered out
                    // above.
                    AR_Ledger ledger = AR_Ledger.SyncDistribution(proc, trans.creditToLiability, payDetail, _creditTypeUid,
                        Neo.Core.NeoDate.Today, (Decimal)kp.Value, trans, trans.arbatch, false);
                    
                    // When SyncDistribution returns null, no codes are stamped and the loop moves
                    // on without error.
                    if (ledger != null)
                    {
                        if (_groupCodeUid != Guid.Empty)
                        {
                            ledger.GroupERACodeUid = _groupCodeUid;
                        }
                        if (_reasonCodeUid != Guid.Empty)
                        {
                            ledger.ReasonERACodeUid = _reasonCodeUid;
                        }
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Execute requires both GroupCode and ReasonCode, throwing ERAException when either is null or
    /// empty. It switches _pmtVal to GroupReasonCode, so the credit total comes from claim
    /// adjustments carrying exactly that code pair. Only TransactionType is wrapped in try, so a
    /// malformed GroupCode or ReasonCode string surfaces as the FormatException thrown by the Guid
    /// constructor.
    /// </summary>
    class ApplyClaimLevelCreditByCode : ApplyClaimLevelCredit
    {
        public ApplyClaimLevelCreditByCode() : base()
        {
        }

        public override bool Execute(object BusinessObject)
        {
            if (!this.ValidateDataObject(BusinessObject))
            {
                return false;
            }

            try
            {
                // Guid(string) throws on a null or malformed value; either case is reported as
                // this action's ERAException.
                _creditTypeUid = new Guid(this.GetParameterValue("TransactionType"));
            }
            catch (Exception)
            {
                throw new ERAException("Missing or invalid parameter TransactionType in action ApplyClaimLevelCreditByCode.");
            }

            string guidStr = this.GetParameterValue("GroupCode");
            if (String.IsNullOrEmpty(guidStr))
            {
                throw new ERAException("Missing or invalid parameter GroupCode in action ApplyClaimLevelCreditByCode.");
            }
            _groupCodeUid = new Guid(guidStr);

            guidStr = this.GetParameterValue("ReasonCode");
            if (String.IsNullOrEmpty(guidStr))
            {
                throw new ERAException("Missing or invalid parameter ReasonCode in action ApplyClaimLevelCreditByCode.");
            }
            _reasonCodeUid = new Guid(guidStr);

            // This must be set before ExecuteBusObj, since GetPmtVal inside ExecuteCPI reads it.
            _pmtVal = PaymentVal.GroupReasonCode;

            return this.ExecuteBusObj(BusinessObject);
        }
    }

	class ApplyClaimLevelCredit : ActionBase
	{
        /// <summary>
        /// ClaimPaymentAmount is the first member, so it is the value _pmtVal holds unless a
        /// subclass assigns another. Evaluate makes the total zero.
        /// </summary>
        protected enum PaymentVal { ClaimPaymentAmount, GroupReasonCode, Evaluate };
        protected PaymentVal _pmtVal;

        /// <summary>
        /// Guid.Empty stands for "not supplied"; the group and reason codes are stamped onto a
        /// ledger only when they differ from it.
        /// </summary>
        protected Guid _creditTypeUid = Guid.Empty;
        protected Guid _groupCodeUid = Guid.Empty;
        protected Guid _reasonCodeUid = Guid.Empty;


        public ApplyClaimLevelCredit()
            : base(false)
        {
        }

        public override bool Execute(object BusinessObject)
        {
            if (!this.ValidateDataObject(BusinessObject))
            {
                return false;
            }

            try
            {
                _creditTypeUid = new Guid(this.GetParameterValue("TransactionType"));
            }
            catch (Exception)
            {
                throw new ERAException("Missing or invalid parameter TransactionType in action ApplyCredit.");
            }

            // In the base action these codes are optional: a null or empty value leaves the field
            // as it is, while a malformed one throws FormatException.
            string guidStr = this.GetParameterValue("GroupCode");
            if (!String.IsNullOrEmpty(guidStr))
            {
                _groupCodeUid = new Guid(guidStr);
            }

            guidStr = this.GetParameterValue("ReasonCode");
            if (!String.IsNullOrEmpty(guidStr))
            {
                _reasonCodeUid = new Guid(guidStr);
            }

            return this.ExecuteBusObj(BusinessObject);
        }

        /// <summary>
        /// Returns the first ledger detail on the deposit flagged IsCredit, or null when the query
        /// returns nothing or an empty list.
        /// </summary>
        protected AR_LedgerDetail GetPaymentDetail(Deposit deposit)
        {
            IEntityObjectList<AR_LedgerDetail> detList = deposit.AR_LedgerDetailDeposit.Find("IsCredit = {0}", true);

            if (detList == null || detList.Count <= 0)
            {
                return null;
            }

            // we can only take one payment per deposit, so just take the first one.
            return detList[0];
        }

        /// <summary>
        /// Each credit key is matched to the claim's service payment line with the same
        /// SuperbillProcedureUid; keys with no such line are skipped. After posting, the first
        /// ledger detail carrying a non-empty procedure uid is recorded on that line as its
        /// LedgerDetailUid, linking the ERA line to the posted credit.
        /// </summary>
        protected virtual bool ExecuteCPI(ERAClaimPaymentInfo cpi)
        {
            ClaimWeightedCalculations calc = new ClaimWeightedCalculations(cpi);
            calc.CalculateLiabilities();

            Decimal pmtVal = GetPmtVal(cpi, calc.InsPmtsForTransaction);
            Dictionary<Guid, Decimal?> credits = calc.GetPmtValues(pmtVal);
            AR_Transaction trans = this.ValidateAndInitTransaction(cpi);
            if (trans == null)
            {
                throw new ERAException("Unable to create a transaction from this ERAServicePaymentInfo.");
            }
            foreach (KeyValuePair<Guid, Decimal?> kp in credits)
            {
                if (kp.Value != null)
                {

                    ERAServicePaymentInfo servPmt = null;

                    // A linear scan for each credit; when several lines share a procedure, the
                    // first in list order wins.
                    foreach (ERAServicePaymentInfo spi in cpi.ERAServicePaymentInfoERAClaimPaymentInfo.GetReadOnlyList())
                    {
                        if (spi.SuperbillProcedureUid == kp.Key)
                        {
                            servPmt = spi;
                            break;
                        }
                    }
                    if (servPmt == null)
                        continue;

                    AR_LedgerDetail payDetail = this.GetPaymentDetail(trans.InsuranceDeposit);
                    if (payDetail == null)
                    {
                        // this will only happen if there is a bug in the era import code
                        throw new ERAException("Can't find the deposit for this ERAServicePaymentInfo.");
                    }

                    AR_Ledger ledger = AR_Ledger.SyncDistribution(servPmt.SuperbillProcedure, trans.creditToLiability, payDetail, _creditTypeUid,
                        Neo.Core.NeoDate.Today, (Decimal)kp.Value, trans, trans.arbatch, false);
                    
                    if (ledger != null)
                    {
                        foreach (AR_LedgerDetail led in ledger.AR_LedgerDetailLedger.GetReadOnlyList())
                        {
                            if (led.SuperbillProcedureUid != Guid.Empty)
                            {
                                servPmt.LedgerDetailUid = led.LedgerDetailUid;
                                break;
                            }
                        }
                        if (_groupCodeUid != Guid.Empty)
                        {
                            ledger.GroupERACodeUid = _groupCodeUid;
                        }
                        if (_reasonCodeUid != Guid.Empty)
                        {
                            ledger.ReasonERACodeUid = _reasonCodeUid;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Walks at most two parent links before reaching a claim. A null parent matches no "is"
        /// test, so it ends at the type exception below rather than a NullReferenceException.
        /// </summary>
        protected bool ExecuteBusObj(object BusinessObject)
        {
            if (BusinessObject is ERAServiceAdjustment)
            {
                ERAServiceAdjustment adj = (ERAServiceAdjustment)BusinessObject;
                return this.ExecuteBusObj(adj.ERAServicePaymentInfo);
            }
            if (BusinessObject is ERAServiceAmount)
            {
                ERAServiceAmount amt = (ERAServiceAmount)BusinessObject;
                return this.ExecuteBusObj(amt.ERAServicePaymentInfo);
            }
            if (BusinessObject is ERAServicePaymentInfo)
            {
                ERAServicePaymentInfo spi = (ERAServicePaymentInfo)BusinessObject;
                return this.ExecuteBusObj(spi.ERAClaimPaymentInfo);
            }
            if (BusinessObject is ERAClaimPaymentInfo)
            {
                return this.ExecuteCPI((ERAClaimPaymentInfo)BusinessObject);
            }

            throw new ERAException(@"ApplyClaimLevelCredit action can only act"
                + @" on either a ERAServiceAmount, ERAServiceAdjustment, ERAServicePaymentInfo or ERAClaimPaymentInfo business object.");
        }

        /// <summary>
        /// Gives the total that GetPmtValues distributes. In GroupReasonCode mode, matching
        /// adjustments of 25 and 15 sum to 40 and return -40, and a matching adjustment of -10
        /// returns 10. With no matching adjustments the total is 0.
        /// </summary>
        protected Decimal GetPmtVal(ERAClaimPaymentInfo cpi, Decimal InsurancePayments)
        {
            switch (_pmtVal)
            {
                case PaymentVal.ClaimPaymentAmount:
                    return cpi.ClaimPaymentAmount - InsurancePayments;

                case PaymentVal.GroupReasonCode:
                    {
                        Decimal retVal = 0;
                        foreach (ERAClaimAdjustment adj in cpi.ERAClaimAdjustmentERAClaimPaymentInfo.GetReadOnlyList())
                        {
                            if (adj.GroupCodeERACodeUid == _groupCodeUid && adj.ReasonCodeERACodeUid == _reasonCodeUid)
                            {
                                retVal += adj.Amount;
                            }
                        }
                        return -(retVal);
                    }

                case PaymentVal.Evaluate:
                    return 0;

                // Unknown enum values fall back to the same computation as ClaimPaymentAmount.
                default:
                    return cpi.ClaimPaymentAmount - InsurancePayments;
            }
        }

        /// <summary>
        /// Each precondition throws its own ERAException, in order: the
        /// claim-to-header-to-transaction-set chain, a non-null DepositUid, a non-null PayerUid,
        /// and finally a transaction from GetClaimTransaction. The method therefore never returns
        /// null.
        /// </summary>
        protected AR_Transaction ValidateAndInitTransaction(ERAClaimPaymentInfo cpi)
        {
            if (cpi == null || cpi.ERAHeader == null || cpi.ERAHeader.ERATransactionSet == null)
            {
                throw new ERAException("No ERATransactionSet found.");
            }
            ERATransactionSet era = cpi.ERAHeader.ERATransactionSet;
            // IsDBNullValue checks the stored column for database null rather than reading the
            // property, so an unset deposit is caught before any navigation to it.
            if (era.IsDBNullValue("DepositUid"))
            {
                throw new ERAException("No Deposit record has been created yet for the ERATransactionSet.");
            }
            if (era.IsDBNullValue("PayerUid"))
            {
                throw new ERAException("ERATransactionSet has not been been mapped to an insurance payer.");
            }
            AR_Transaction trans = cpi.GetClaimTransaction();
            if (trans == null)
            {
                throw new ERAException("Unable to create transaction.  Verify superbill insurance.");
            }
            return trans;
        }
    }
}
