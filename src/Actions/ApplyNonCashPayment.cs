/*
 * Posts a payment ledger entry against a superbill procedure from one ERA service payment line.
 * The amount is either the allowed amount or the sum of adjustments whose group and reason codes
 * match the action parameters. Execute reads its parameters, checks the claim, header and
 * transaction set chain through ValidateTransaction, and then looks for a transaction and deposit
 * to reuse: first the claim's own transaction, then transactions reached from sibling service
 * lines, and finally the transaction set's deposits matched by carrier against the superbill's
 * insurances. If no transaction survives, a new one is created on the matched deposit. The
 * deposit's first credit detail feeds AR_Ledger.SyncDistribution, and the ledger detail it
 * produces is stored back on the service line, where later sibling lines can find it.
 */
using System;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;
using Neo.Core;

namespace cyviRix.Framework.eRARules.Actions
{
    internal class ApplyNonCashPayment : ActionBase
    {
        public ApplyNonCashPayment()
            : base(false)
        {
        }

        /// <summary>
        /// Returns true with no checks when no action definition is attached. Otherwise a null
        /// business object throws an ERAException only when _allowsNullBusinessObject is false.
        /// Every other path returns true, so this override never returns false.
        /// </summary>
        public override bool ValidateDataObject(object BusinessObject)
        {
            if (_action == null)
            {
                return true;
            }
            if (!_allowsNullBusinessObject && BusinessObject == null)
            {
                throw new ERAException(String.Format("Action {0} requires a business object and none was passed.", _action.Name));
            }
            return true;
        }

        /// <summary>
        /// Walks from the service line to its claim, header and transaction set, and throws an
        /// ERAException at the first missing link. It also throws for a null DepositUid or PayerUid
        /// on the transaction set, or for a service line with no matched superbill procedure, and
        /// returns true otherwise.
        /// </summary>
        private bool ValidateTransaction(ERAServicePaymentInfo spi, Guid paymentTypeUid)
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
                // The brace placeholders name fields of the service line passed to
                // ERAMsg.FormatMsg, so the message shows the code, start date and modifiers that
                // failed to match.
                throw new ERAException(ERAMsg.FormatMsg(
                    "Service Payment Information (SVC) cannot match an existing procedure code. " +
                    "Please check Procedure Code ({ProcedureCode}), inactive not checked, Procedure Date Start {ServiceStartDate}, and Procedure Modifiers ({ProcedureCodeModifier1},{ProcedureCodeModifier2},{ProcedureCodeModifier3},{ProcedureCodeModifier4}) on superbill.",
                    spi));
            }

            return true;
        }

        /// <summary>
        /// Returns the deposit's first ledger detail whose IsCredit is true, or null when none
        /// exists; Execute treats null as a missing deposit and throws. Which credit detail counts
        /// as first depends on the order Find returns them in.
        /// </summary>
        protected AR_LedgerDetail GetPaymentDetail(Deposit deposit)
        {
            IEntityObjectList<AR_LedgerDetail> details = deposit.AR_LedgerDetailDeposit.Find("IsCredit = {0}", new Object[] { true });
            if (details == null || details.Count <= 0)
            {
                return null;
            }
            return details[0];
        }

        /// <summary>
        /// Returns the adjustment amount only when ContainsGuidParameter finds its group code in
        /// ERAGroupCode and its reason code in ERAReasonCode. Otherwise it returns null, which
        /// callers read either as zero or as no match.
        /// </summary>
        private Decimal? GetAdjustmentForGroupAndReasonCodes(ERAServiceAdjustment sadj)
        {
            if (ContainsGuidParameter(sadj.GroupCodeERACodeUid, "ERAGroupCode")
                && ContainsGuidParameter(sadj.ReasonCodeERACodeUid, "ERAReasonCode"))
            {
                return sadj.Amount;
            }
            return null;
        }

        public override bool Execute(object BusinessObject)
        {
            Guid paymentTypeUid;
            // A missing Payment Type parameter falls back to the check payment type, and so does
            // one naming a payment type the context cannot find. A value that is not a Guid makes
            // the Guid constructor throw a FormatException instead.
            string paramValue = GetParameterValue("Payment Type");
            if (paramValue == null)
            {
                paymentTypeUid = SystemGuid.PaymentTypeCheckUid;
            }
            else
            {
                paymentTypeUid = new Guid(paramValue);
            }

            // The cast comes before the type check below, so a business object that is not an
            // IEntityObject fails here with an InvalidCastException rather than the ERAException
            // further down.
            IEntityObject entity = (IEntityObject)BusinessObject;
            if (new ListPaymentTypeFactory(entity.Context).FindObject(paymentTypeUid) == null)
            {
                paymentTypeUid = SystemGuid.PaymentTypeCheckUid;
            }

            Guid transactionTypeUid;
            paramValue = GetParameterValue("TransactionType");
            if (paramValue != null)
            {
                transactionTypeUid = new Guid(paramValue);
            }
            else
            {
                transactionTypeUid = SystemGuid.ListCreditType_InsPaymentType;
            }

            Guid? groupCodeUid = null;
            // Only the first comma-separated entry becomes the default group code, so a value
            // "a,b" yields a. The matching loop below replaces this default with the codes of the
            // first matching adjustment.
            paramValue = GetParameterValue("ERAGroupCode");
            if (paramValue != null)
            {
                string[] parts = paramValue.Split(new char[] { ',' });
                groupCodeUid = new Guid(parts[0]);
            }

            Guid? reasonCodeUid = null;
            paramValue = GetParameterValue("ERAReasonCode");
            if (paramValue != null)
            {
                string[] parts = paramValue.Split(new char[] { ',' });
                reasonCodeUid = new Guid(parts[0]);
            }

            bool useAmountAllowed = false;
            paramValue = GetParameterValue("UseAmountAllowed");
            // Only the exact lowercase string "true" enables this flag; "True" leaves it false.
            if (paramValue != null && paramValue == "true")
            {
                useAmountAllowed = true;
            }

            Decimal theAmount = 0m;
            ERAServicePaymentInfo spi = null;
            if (BusinessObject is ERAServicePaymentInfo)
            {
                spi = (ERAServicePaymentInfo)BusinessObject;
            }
            else
            {
                throw new ERAException("Unable to apply action 'Apply Payment for Adjustments' for this type.");
            }

            // With UseAmountAllowed set, the amount is the B6 service amount when one exists, else
            // the procedure's TotalAllowedNull, with null counted as zero. Without the flag it is
            // the sum of the matching adjustments: for example, matching 12.50 and 7.50 plus a
            // non-matching 30.00 gives 20.00.
            if (useAmountAllowed)
            {
                var servAmt = spi.ERAServiceAmountERAServicePaymentInfo.FindFirst("QualifierCode = {0}", new Object[] { "B6" });
                if (servAmt != null)
                {
                    theAmount = servAmt.Amount;
                }
                else if (spi.SuperbillProcedure != null)
                {
                    theAmount = theAmount + spi.SuperbillProcedure.TotalAllowedNull.GetValueOrDefault(0m);
                }
            }
            else
            {
                foreach (ERAServiceAdjustment adj in spi.ERAServiceAdjustmentERAServicePaymentInfo.GetReadOnlyList())
                {
                    theAmount += GetAdjustmentForGroupAndReasonCodes(adj).GetValueOrDefault(0m);
                }
            }

            // The ledger takes the group and reason codes of the first matching adjustment. When
            // no adjustment matches, the first parameter entries read above stay in place.
            foreach (ERAServiceAdjustment adj in spi.ERAServiceAdjustmentERAServicePaymentInfo.GetReadOnlyList())
            {
                if (GetAdjustmentForGroupAndReasonCodes(adj).HasValue)
                {
                    groupCodeUid = adj.GroupCodeERACodeUid;
                    reasonCodeUid = adj.ReasonCodeERACodeUid;
                    break;
                }
            }

            if (!ValidateTransaction(spi, paymentTypeUid))
            {
                throw new ERAException("Unable to create a payment from this ERAServicePaymentInfo.");
            }

            // ValidateTransaction has already thrown when SuperbillProcedure is null, so only the
            // superbill link needs checking here.
            Superbill superbill = spi.SuperbillProcedure.Superbill;
            if (superbill == null)
            {
                throw new ERAException("Unable to create a payment from this ERAServicePaymentInfo.  Superbill is not mapped.");
            }

            // These insurance rows drive the carrier match below; without any of them no liability
            // position can be chosen.
            IEntityObjectList<ViewSuperbillInsurance> insurances = new ViewSuperbillInsuranceFactory(spi.Context).Find("SuperbillUid = {0}", new Object[] { superbill.SuperbillUid });
            if (insurances == null || insurances.Count <= 0)
            {
                throw new ERAException("Unable to create a payment from this ERAServicePaymentInfo.  No insurance found for superbill.");
            }

            Deposit deposit = null;
            // The claim's existing transaction is kept only while its insurance deposit uses the
            // same payment type. A different type discards both, so a matching deposit is searched
            // for instead.
            AR_Transaction tran = spi.ERAClaimPaymentInfo.Transaction;
            if (tran != null)
            {
                deposit = tran.InsuranceDeposit;
                if (deposit != null && deposit.PaymentTypeUid != paymentTypeUid)
                {
                    deposit = null;
                    tran = null;
                }
            }

            // Scans the sibling service lines of the same claim for ledger details already posted.
            // The first one whose ledger transaction has an insurance deposit of this payment type
            // and a non-empty TransactionUid supplies both the transaction and the deposit. tran
            // is reset first, so a transaction without a usable deposit is never reused.
            if (deposit == null)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("ApplyNonCashPayment:  Find deposit from previous mappings");
                }
                tran = null;
                AR_LedgerDetailFactory detailFactory = new AR_LedgerDetailFactory(spi.Context);
                foreach (ERAServicePaymentInfo otherSpi in spi.ERAClaimPaymentInfo.ERAServicePaymentInfoERAClaimPaymentInfo.GetReadOnlyList())
                {
                    Guid ledgerDetailUid = otherSpi.LedgerDetailUid;
                    if (ledgerDetailUid == Guid.Empty)
                    {
                        continue;
                    }
                    AR_LedgerDetail detail = detailFactory.FindObject(ledgerDetailUid);
                    if (detail == null)
                    {
                        continue;
                    }
                    AR_Ledger prevLedger = detail.Ledger;
                    if (prevLedger == null)
                    {
                        continue;
                    }
                    tran = prevLedger.Transaction;
                    if (tran != null)
                    {
                        deposit = tran.InsuranceDeposit;
                        if (deposit != null && deposit.PaymentTypeUid == paymentTypeUid && prevLedger.TransactionUid != Guid.Empty)
                        {
                            tran = prevLedger.Transaction;
                            break;
                        }
                        deposit = null;
                        tran = null;
                    }
                }
            }

            ERATransactionSetDeposit tsetDeposit = null;
            // Starts at the primary insurance position and is replaced by the DisplayOrder of the
            // matched insurance.
            int creditToLiability = (int)ListInsuranceType.Primary;
            IEntityObjectList<ERATransactionSetDeposit> tsetDeposits = spi.ERAClaimPaymentInfo.ERAHeader.ERATransactionSet.ERATransactionSetDepositERATransactionSet.GetReadOnlyList();
            AccountInsuranceFactory accountInsuranceFactory = new AccountInsuranceFactory(spi.Context);
            AccountInsurance accountInsurance = null;
            // Tries insurances in the order returned, matching each transaction set deposit's
            // PayerUid against the plan's carrier. When a deposit is already chosen, only its own
            // row can match, so the loop just confirms the carrier and records tsetDeposit and
            // creditToLiability. A matched deposit with a different payment type is dropped and
            // the search continues.
            foreach (ViewSuperbillInsurance insurance in insurances)
            {
                accountInsurance = accountInsuranceFactory.FindObject(insurance.AccountInsuranceUid);
                if (accountInsurance == null)
                {
                    continue;
                }
                Guid carrierUid = accountInsurance.PersonInsurancePlan.InsurancePlan.InsuranceCarrierUid;
                foreach (ERATransactionSetDeposit tsd in tsetDeposits)
                {
                    if (tsd.DepositUid == Guid.Empty)
                    {
                        continue;
                    }
                    if (deposit != null && tsd.DepositUid != deposit.DepositUid)
                    {
                        continue;
                    }
                    if (tsd.PayerUid == carrierUid)
                    {
                        deposit = tsd.Deposit;
                        if (deposit.PaymentTypeUid == paymentTypeUid)
                        {
                            tsetDeposit = tsd;
                            creditToLiability = insurance.DisplayOrder;
                            break;
                        }
                        deposit = null;
                    }
                }
                if (tsetDeposit != null)
                {
                    break;
                }
            }

            // Both values must be set. A deposit found earlier still fails here if its carrier
            // matches none of the superbill's insurances.
            if (deposit == null || tsetDeposit == null)
            {
                throw new ERAException("Unable to find ERA Deposit for this payment type.");
            }

            // A new transaction is built only when nothing was reused. It takes the deposit's
            // batch, the superbill and the liability position, and its reference joins the deposit
            // reference and the superbill ExternalID with a hyphen, e.g. DEP100-SB7. The claim's
            // TransactionUid is filled only while still empty, so an existing link is not
            // overwritten.
            if (tran == null)
            {
                tran = new AR_TransactionFactory(entity.Context).CreateObject();
                tran.DepositUid = deposit.DepositUid;
                tran.arbatch = deposit.ARBatch;
                tran.SuperbillUid = superbill.SuperbillUid;
                tran.creditToLiability = creditToLiability;
                tran.ReferenceNumber = deposit.ReferenceNumber + "-" + tran.Superbill.ExternalID;
                if (spi.ERAClaimPaymentInfo.TransactionUid == Guid.Empty)
                {
                    spi.ERAClaimPaymentInfo.TransactionUid = tran.TransactionUid;
                }
            }

            // The payment detail comes from the deposit finally chosen, which may differ from the
            // claim's original transaction's deposit.
            AR_LedgerDetail paymentDetail = GetPaymentDetail(deposit);
            if (paymentDetail == null)
            {
                throw new ERAException("Can't find the deposit for this ERAServicePaymentInfo.");
            }

            // The result may be null, in which case no codes or ledger detail link are recorded.
            AR_Ledger ledger = AR_Ledger.SyncDistribution(
                spi.SuperbillProcedure,
                creditToLiability,
                paymentDetail,
                transactionTypeUid,
                NeoDate.Today,
                theAmount,
                tran,
                tran.arbatch,
                false);

            if (ledger != null)
            {
                if (groupCodeUid.HasValue)
                {
                    ledger.GroupERACodeUid = groupCodeUid.Value;
                }
                if (reasonCodeUid.HasValue)
                {
                    ledger.ReasonERACodeUid = reasonCodeUid.Value;
                }
                // SetCodeNotes runs after both codes are assigned, so it sees the values just set.
                ledger.SetCodeNotes();

                // Stores the first ledger detail tied to a superbill procedure on the service
                // line. The sibling search above reads these LedgerDetailUid values so that later
                // lines of the claim reuse this transaction.
                foreach (AR_LedgerDetail det in ledger.AR_LedgerDetailLedger.GetReadOnlyList())
                {
                    if (det.SuperbillProcedureUid != Guid.Empty)
                    {
                        spi.LedgerDetailUid = det.LedgerDetailUid;
                        break;
                    }
                }
            }
            return true;
        }
    }
}
