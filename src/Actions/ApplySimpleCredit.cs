/*
 * Posts an adjustment ledger entry for one ERA service adjustment onto its service line's
 * superbill procedure, using the transaction type named in the action parameters. Execute reads
 * the TransactionType, ReverseSign and Abs parameters, resolves the claim transaction through
 * ValidateAndInitTransaction and adjusts the amount's sign. It then calls AR_Ledger.SyncAdjustment
 * and records the allowed amount on the procedure's charge detail. Service payment lines and
 * service amounts are handed to ApplyCredit with the same action and parameters.
 */
using System;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;
using Neo.Core;

namespace cyviRix.Framework.eRARules.Actions
{
    internal class ApplySimpleCredit : ActionBase
    {
        /// <summary>
        /// These flags are instance fields, but Execute resets both on every call, so one call's
        /// settings never carry over to the next.
        /// </summary>
        private bool _UseReverseSign = false;
        private bool _UseAbs = false;
        public ApplySimpleCredit()
            : base(false)
        {
        }

        public override bool Execute(object BusinessObject)
        {
            // A false result from validation ends the action without posting or throwing.
            if (!ValidateDataObject(BusinessObject))
            {
                return false;
            }

            Guid transactionTypeUid = Guid.Empty;
            // A missing parameter passes null to the Guid constructor and a malformed one fails
            // parsing; both cases become the same ERAException.
            try
            {
                transactionTypeUid = new Guid(this.GetParameterValue("TransactionType"));
            }
            catch (Exception)
            {
                throw new ERAException("Missing or invalid parameter TransactionType in action ApplySimpleCredit.");
            }

            //check for flags
            _UseReverseSign = false; //default to false

            string useReverse = GetParameterValue("ReverseSign");
            // The comparison ignores case, so "True" and "TRUE" both enable the flag; any other
            // value leaves it false.
            if (!String.IsNullOrEmpty(useReverse) && String.Compare(useReverse, "true", true) == 0)
            {
                _UseReverseSign = true;
            }

            _UseAbs = false; //default to false

            string useAbs = GetParameterValue("Abs");
            if (!String.IsNullOrEmpty(useAbs) && String.Compare(useAbs, "true", true) == 0)
            {
                _UseAbs = true;
            }

            if (BusinessObject is ERAServiceAdjustment)
            {
                ERAServiceAdjustment spa = (ERAServiceAdjustment)BusinessObject;
                ERAServicePaymentInfo spi = spa.ERAServicePaymentInfo;
                // A TransactionType equal to Guid.Empty makes the action return false without
                // posting anything.
                if (transactionTypeUid == Guid.Empty)
                {
                    return false;
                }
                if (spi == null)
                {
                    throw new ERAException("Unable to find the ERAServicePaymentInfo for this ERAServiceAdjustment.");
                }

                if (spi.SuperbillProcedure == null)
                {
                    throw new ERAException(String.Format("Service Payment Information({0} not associated with a superbill procedure.", spi.ProcedureCode));
                }
                AR_Transaction tran = ValidateAndInitTransaction(spa.ERAServicePaymentInfo);
                if (tran == null)
                {
                    throw new ERAException("Unable to create a transaction from this ERAServiceAdjustment.");
                }
                // The sign is reversed before the absolute value is taken, so with both flags the
                // result is never negative. With only ReverseSign, 25.00 becomes -25.00; with both
                // flags, -25.00 becomes 25.00.
                Decimal theAmount = spa.Amount;
                if (_UseReverseSign)
                {
                    theAmount = theAmount * Decimal.MinusOne;
                }
                if (_UseAbs)
                {
                    theAmount = Math.Abs(theAmount);
                }
                // The adjustment is posted, dated today, to the liability position stored on the
                // claim transaction.
                AR_Ledger ledger = AR_Ledger.SyncAdjustment(
                    spi.SuperbillProcedure, 
                    tran.creditToLiability, 
                    transactionTypeUid, 
                    NeoDate.Today, 
                    theAmount, 
                    tran, 
                    tran.arbatch,
                    false, true);

                // A non-negative B6 service amount is written as the actual allowed amount on the
                // procedure's charge detail for that liability. When no modifier row exists, one
                // is created and only then gets the original allowed amount and a zero tax, so an
                // existing original amount is kept.
                var servAmt = spi.ERAServiceAmountERAServicePaymentInfo.FindFirst("QualifierCode = {0}", new Object[] { "B6" });
                if (servAmt != null && servAmt.Amount >= 0)
                {
                    var chgDetail = spi.SuperbillProcedure.GetChargeDetail(tran.creditToLiability);
                    if (chgDetail != null)
                    {
                        var modifier = chgDetail.AR_RelLedgerDetailModifierLedgerDetail;
                        if (modifier == null)
                        {
                            modifier = new AR_RelLedgerDetailModifierFactory(chgDetail.Context).CreateObject(chgDetail.LedgerDetailUid);
                            modifier.OriginalAmountAllowed = servAmt.Amount;
                            modifier.TotalTax = 0.0m;
                        }
                        modifier.ActualAmountAllowed = servAmt.Amount;
                    }
                }

                // The adjustment links to the first ledger detail that has a superbill procedure.
                // The ledger then takes this adjustment's own group and reason codes before
                // SetCodeNotes runs.
                if (ledger != null)
                {
                    foreach (AR_LedgerDetail det in ledger.AR_LedgerDetailLedger.GetReadOnlyList())
                    {
                        if (det.SuperbillProcedureUid == Guid.Empty)
                        {
                            continue;
                        }
                        spa.LedgerDetailUid = det.LedgerDetailUid;
                        break;
                    }

                    ledger.GroupERACodeUid = spa.GroupCodeERACodeUid;
                    ledger.ReasonERACodeUid = spa.ReasonCodeERACodeUid;
                    ledger.SetCodeNotes();
                }
                return true;
            }
            else if (BusinessObject is ERAServicePaymentInfo)
            {
                // These types are delegated to ApplyCredit with this action's definition and
                // parameters.
                return new ApplyCredit { Action = Action, XmlParameters = XmlParameters }.Execute(BusinessObject);
            }

            else if (BusinessObject is ERAServiceAmount)
            {
                return new ApplyCredit { Action = Action, XmlParameters = XmlParameters }.Execute(BusinessObject);
            }
            else
            {
                throw new ERAException("ApplyCredit action can only act on either a ERAServicePaymentInfo, ERAServiceAdjustment, or ERAServiceAmount business object.");
            }
        }

        /// <summary>
        /// Runs the header, deposit, payer and procedure checks, then returns the claim's
        /// transaction from GetClaimTransaction, throwing when that yields null. Callers therefore
        /// get a transaction or an exception, never null.
        /// </summary>
        private AR_Transaction ValidateAndInitTransaction(ERAServicePaymentInfo spi)
        {
            if (spi == null || spi.ERAClaimPaymentInfo == null || spi.ERAClaimPaymentInfo.ERAHeader == null
                || spi.ERAClaimPaymentInfo.ERAHeader.ERATransactionSet == null)
            {
                throw new ERAException("No ERATransactionSet found.");
            }
            var tset = spi.ERAClaimPaymentInfo.ERAHeader.ERATransactionSet;
            if (tset.IsDBNullValue("DepositUid"))
            {
                throw new ERAException("No Deposit record has been created yet for the ERATransactionSet.");
            }
            if (tset.IsDBNullValue("PayerUid"))
            {
                throw new ERAException("ERATransactionSet has not been been mapped to an insurance payer.");
            }

            if (spi.SuperbillProcedure == null)
            {
                throw new ERAException(ERAMsg.FormatMsg(
                    "Service Payment Information (SVC) cannot match an existing procedure code. " +
                    "Please check Procedure Code ({ProcedureCode}), inactive not checked, Procedure Date Start {ServiceStartDate}, and Procedure Modifiers ({ProcedureCodeModifier1},{ProcedureCodeModifier2},{ProcedureCodeModifier3},{ProcedureCodeModifier4}) on superbill.",
                    spi));
            }

            var txn = spi.ERAClaimPaymentInfo.GetClaimTransaction();
            if (txn == null)
            {
                throw new ERAException("Unable to create transaction.  Verify superbill insurance.");
            }

            return txn;
        }

    }
}
