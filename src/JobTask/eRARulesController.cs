/*
 * Runs the job that applies payer-specific ERA rules to pending transaction sets and their claims,
 * then moves each claim's superbill liability and status. StartJob reads out-of-memory retry
 * settings and calls StartJobHandleOOM. That method fetches pending sets, validates each one, and
 * runs rules in a fixed order: set level, claim level, each service line (SVC, CAS, AMT,
 * Procedure), then Claim_Complete. After the rules, UpdateSuperbillStatus and the forwarding
 * helpers act. Rules and the status code share state through string keys in the ERAContext flag
 * dictionary, and three of those keys are cleared before each claim. Errors are written to a
 * separate error context, and RuleStatus values on sets and claims record how each one ended.
 */
using System;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;
using cyviRix.JobEngine.Jobs;
using cyviRix.Framework.Interfaces;
using Neo.Core;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.eRARules.Processor;
using cyviRix.Framework.eRARules.JobTask.ERAController;
using System.Diagnostics;
using log4net;

namespace cyviRix.Framework.eRARules.JobTask
{
    /// <summary>
    /// The fields are instance state shared by StartJob, StartJobHandleOOM and the monitor
    /// properties. StartJob reads currentts after a failed attempt to choose which transaction set
    /// the retry starts with.
    /// </summary>
    public class eRARulesController : JobBase, ITaskActivityMonitor, IEraRulesActivityMonitor
    {
        /// <summary>
        /// Transaction sets of the current pass, refilled from Rules_GetERAMessagesToProcess after
        /// every pass. It is null until the first fetch and is exposed through TransactionSetList.
        /// </summary>
        protected IEntityObjectList<ERATransactionSet> etsl = null;
        /// <summary>
        /// Set to each transaction set as its processing starts and never cleared, so after an
        /// exception it still points at the set that failed.
        /// </summary>
        protected ERATransactionSet currentts = null;
        /// <summary>
        /// 1-based count of sets started in the current pass; reset to 0 at the start of each pass.
        /// </summary>
        protected int tsIndex = 0;
        /// <summary>
        /// 5 * 60 = 300, passed as the timeout argument of every Rules_GetERAMessagesToProcess
        /// fetch.
        /// </summary>
        private const int Rules_GetERAMessagesToProcess_Timeout = 5 * 60;
        /// <summary>
        /// Claims reached in the current transaction set, including the ones skipped by the status
        /// and reprocess checks.
        /// </summary>
        protected int _cpiIndex = 0;
        /// <summary>
        /// Total claim payment records across all headers of the current transaction set, summed
        /// before any claim is processed.
        /// </summary>
        protected int _cpiTotal = 0;
        /// <summary>
        /// Created anew by each StartJobHandleOOM call and started at each pass. It is stopped and
        /// reset after the pass, so elapsed covers only the pass in progress.
        /// </summary>
        protected Stopwatch _stopWatch = null;

        /// <summary>
        /// Static, so every controller instance logs through the same logger.
        /// </summary>
        protected static ILog logger = cyviRix.Framework.Util.Logging.MyLogger;

        public eRARulesController()
        {
        }

        #region Rules and transaction validation

        /// <summary>
        /// Runs every active rule whose rule level names RuleDataObjectType as either business
        /// object, in PrmRuleSort order. Returns 1 when all rules pass or none match, and 0 as soon
        /// as one rule returns false; later rules are then not run and nothing is logged. Returns
        /// -1 when a rule throws ERAException, after saving that error into
        /// eraContext.ERAErrorContext. Other exceptions propagate to the caller. Callers treat 0 as
        /// a quiet stop and a negative result as an error that sets RuleStatus to -1.
        /// </summary>
        protected int ApplyRules(IEntityObjectList<ListPrmRule> UnsortedRuleList, Object RuleDataObject, string RuleDataObjectType, cyviRix.Framework.Context.ERAContext eraContext)
        {
            // {0} is bound in both OR branches, so a rule matches when either of its two
            // business-object slots equals the type string. Inactive = false drops disabled rules.
            var rl = UnsortedRuleList.Find("(PrmRuleLevel.BusinessObject1AQN = {0} OR PrmRuleLevel.BusinessObject2AQN = {0}) AND Inactive = {1}", RuleDataObjectType, false);
            // Sorting fixes the execution order, so a rule that returns false keeps every rule
            // sorted after it from running.
            rl.Sort(new PrmRuleSort());
            foreach (ListPrmRule lr in rl)
            {
                try
                {
                    if (lr.ApplyRule(RuleDataObject, eraContext) == false)
                        return 0;
                }
                catch (ERAException eraEx)
                {
                    // The error is logged only when error logging is enabled, but it is recorded
                    // as a business object either way.
                    if (logger.IsErrorEnabled)
                        logger.Error("Exception occured during Rule[" + lr.Name + "].ApplyRule(...). RuleDataObject was: " + RuleDataObject.ToString() + " || Rule Was: " + lr.ToString(), eraEx);

                    // Logging this rule to the Error object
                    eraEx.UpdateContext(lr, RuleDataObject);
                    // Written to the error context, which the caller saves separately, so the
                    // error persists even when the caller rejects the changes on its data context.
                    eraEx.SaveErrorAsBusinessObject(eraContext.ERAErrorContext);
                    return -1;
                }
            }
            return 1;
        }

        /// <summary>
        /// Checks the two preconditions for running rules on a set: at least one mapped deposit,
        /// and a payer found through a rule group. On either failure it sets ts.RuleStatus to -1,
        /// saves an ERAException to the error context and returns false. Whenever false is
        /// returned, payerUid is Guid.Empty. No rules run here.
        /// </summary>
        public bool ValidateTransactionSet(ERATransactionSet ts, cyviRix.Framework.Context.ERAContext eraContext, out Guid payerUid)
        {
            // An empty deposit list fails here, and the payer lookup below is skipped.
            if (ts.ERATransactionSetDepositERATransactionSet.Count <= 0)
            {
                ts.RuleStatus = -1;
                payerUid = Guid.Empty;
                new ERAException(ERAMsg.FormatMsg("No deposit has been mapped.  Check for valid superbills for this ERA Reference ID ({ReferenceID}).", ts)
                    , null, ts).SaveErrorAsBusinessObject(eraContext.ERAErrorContext);
                return false;
            }

            // Guid.Empty is the failure value; the error recorded for it says the payer ID is
            // unmapped or is mapped to several rule groups.
            payerUid = ts.GetPayerUidWithRuleGroup();
            if (payerUid == Guid.Empty)
            {
                ts.RuleStatus = -1;
                new ERAException(ERAMsg.FormatMsg("ERA Payer ID ({PayerName}) has not been mapped to any Insurance Payer's ERA Payer ID or has been mapped to multiple Rule Groups.", ts)
                    , null, ts).SaveErrorAsBusinessObject(eraContext.ERAErrorContext);
                return false;
            }

            return true;
        }
        #endregion
        #region Private methods

        /// <summary>
        /// Moves the superbill to sbStatusUid and returns true, recording the change as a superbill
        /// note and as an ERAClaimPaymentInfoError with the same text. Returns false and changes
        /// nothing when the superbill already has that status. The note text comes from the
        /// _CLP_SetSuperbillStatusNote flag when it is non-empty. The flag is not cleared here, so
        /// a note set once is reused for every later change of the same claim until the claim loop
        /// resets the flags.
        /// </summary>
        private bool UpdateSuperbillStatusAndNote(ERAClaimPaymentInfo cpi, Guid sbStatusUid, cyviRix.Framework.Context.ERAContext eraContext)
        {
            if (cpi.Superbill.SuperbillStatusUid == sbStatusUid) return false;
            // Looked up only for the default note text; when the status is not found, the note
            // shows the raw Guid instead of a name.
            ListSuperbillStatus cpiSuperbillStatus = new ListSuperbillStatusFactory(cpi.Context).FindObject(sbStatusUid);

            var err = string.Empty;
            if (eraContext.flag.ContainsKey("_CLP_SetSuperbillStatusNote") && 
                eraContext.flag["_CLP_SetSuperbillStatusNote"].ToString() != "")
            {
                err = eraContext.flag["_CLP_SetSuperbillStatusNote"].ToString();
            }
            else
            {
                // SuperbillStatus.Name is read before the status changes below, so the note shows
                // the old name. Example: reference 123 moving from Insurance Action to Complete
                // gives "ERA 123 changed status from Insurance Action to Complete".
                err = string.Format("ERA {0} changed status from {1} to {2}", cpi.ERAHeader.ERATransactionSet.ReferenceID,
                    cpi.Superbill.SuperbillStatus.Name, cpiSuperbillStatus == null ? sbStatusUid.ToString() : cpiSuperbillStatus.Name);
            }

            cpi.Superbill.AddSuperbillNote(err, null, true);
            cpi.Superbill.SuperbillStatusUid = sbStatusUid;
            
            // The error row is created in the claim's own context, so it is saved or dropped
            // together with the claim's changes, not with the error context.
            ERAClaimPaymentInfoError cpiError = new ERAClaimPaymentInfoErrorFactory(cpi.Context).CreateObject();
            cpiError.ERAClaimPaymentInfoUid = cpi.ERAClaimPaymentInfoUid;
            cpiError.ErrorText = err;

            return true;
        }

        /// <summary>
        /// Reads the _CLP_ForwardLiability flag as an integer bit set. A missing key, the empty
        /// string the claim loop stores before each claim, or non-numeric text gives 0. Example:
        /// "13" gives 13, which has bits 1, 4 and 8 set.
        /// </summary>
        private int getForwardStatus(cyviRix.Framework.Context.ERAContext ctx)
        {
            if (!ctx.flag.ContainsKey("_CLP_ForwardLiability")) return 0;
            int result = 0;
            int.TryParse(ctx.flag["_CLP_ForwardLiability"].ToString(), out result);
            return result;
        }

        /// <summary>
        /// Returns true only when bits 1 and 4 of the forward flag are both set and
        /// ValidateSBStatus accepts Complete; in that case it sets the superbill to Complete with a
        /// forward-liability note. Example: with flag "5" and zero insurance and patient balances,
        /// Complete is set. With flag "5" and a patient balance of 10, it returns false, but
        /// ValidateSBStatus has still added its rejection note and error.
        /// </summary>
        private bool Check4Complete(ERAClaimPaymentInfo cpi2, cyviRix.Framework.Context.ERAContext eraContext)
        {
            var forwardStatus = getForwardStatus(eraContext);
            // ValidateSBStatus runs last because of the short-circuit, so its note and error are
            // written only when both bits are set.
            if ((forwardStatus & 1) != 0 &&
                (forwardStatus & 4) != 0 && 
                ValidateSBStatus(cpi2, SystemGuid.ListSuperbillStatus_Complete))
            {
                // Set before the update so UpdateSuperbillStatusAndNote uses this text instead of
                // its default; the text stays in the flag for later updates of the same claim.
                eraContext.flag["_CLP_SetSuperbillStatusNote"] = string.Format("ERA {0} changed status from {1} to {2} for Forward Liability with Complete action.", 
                    cpi2.ERAHeader.ERATransactionSet.ReferenceID, cpi2.Superbill.SuperbillStatus.Name, "Complete");

                UpdateSuperbillStatusAndNote(cpi2, SystemGuid.ListSuperbillStatus_Complete, eraContext);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false as soon as one claimable procedure (not DontClaim, not void) has neither a
        /// receipt or credit-adjustment ledger detail nor a COB line adjustment for the original
        /// liability owner. A null owner is treated as Primary. A superbill with no claimable
        /// procedures returns true.
        /// </summary>
        private bool ERAHandledAllProcs(ERAClaimPaymentInfo cpi2, int? originalLiabilityOwner)
        {
            var sb = cpi2.Superbill;
            AR_LedgerDetailFactory ardf = new AR_LedgerDetailFactory(sb.Context);
            foreach (SuperbillProcedure sp in sb.SuperbillProcedureSuperbill.GetReadOnlyList())
            {
                if (!sp.DontClaim && !sp.IsVoid)
                {
                    // The ledger lookup is tried first; the COB adjustment lookup runs only when
                    // it finds nothing.
                    if (ardf.FindFirst("SuperbillProcedureUid = {0} AND LiabilityOwner = {1} AND ( Ledger.EntryType IN ({2}, {3}))",
                        sp.SuperbillProcedureUid, originalLiabilityOwner ?? (int)ListInsuranceType.Primary, 
                        AR_Ledger.EntryTypes.Receipt, AR_Ledger.EntryTypes.CreditAdjustment) == null)
                    {
                        if (new COBLineAdjustmentsFactory(sb.Context).FindFirst("SuperbillProcedureUid = {0} AND LiabilityOwner = {1}",
                       sp.SuperbillProcedureUid, originalLiabilityOwner ?? (int)ListInsuranceType.Primary) == null)
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Gate in front of ForwardLiability. While _CLP_MultipleInstances is non-empty, it returns
        /// true without moving liability. A non-empty value means CheckForMultipleClaims found a
        /// later unprocessed claim with the same submitter ID, so only the last pending instance of
        /// that claim forwards liability.
        /// </summary>
        private bool ForwardLiabilityForSplits(ERAClaimPaymentInfo cpi2, bool ERASetStatus, int? originalLiabilityOwner, cyviRix.Framework.Context.ERAContext eraContext)
        {
            if (eraContext.flag.ContainsKey("_CLP_MultipleInstances") &&
                eraContext.flag["_CLP_MultipleInstances"].ToString() != "")
                return true;

            var forwardStatus = getForwardStatus(eraContext);
            // With bits 1 and 8 set, forwarding is refused (false) until every claimable procedure
            // has been paid or adjusted for the original owner. The procedure lookups run only
            // when both bits are set.
            if ((forwardStatus & 1) != 0 &&
                (forwardStatus & 8) != 0 && 
                !ERAHandledAllProcs(cpi2, originalLiabilityOwner))
                return false;

            return ForwardLiability(cpi2, ERASetStatus, originalLiabilityOwner, eraContext);
        }

        /// <summary>
        /// Transfers the claim transaction to the next liability owner from
        /// CalculateNextSuperbillStatus and sets the superbill status to match. A status a rule
        /// supplied through _CLP_SetSuperbillStatus_ replaces the calculated status when it exists,
        /// but the calculated owner is still used. If the transfer fails, liability goes back to
        /// the original owner and the status falls back to Insurance Action. Returns false only
        /// when the claim has no claim transaction; otherwise true.
        /// </summary>
        private bool ForwardLiability(ERAClaimPaymentInfo cpi2, bool ERASetStatus, int? originalLiabilityOwner, cyviRix.Framework.Context.ERAContext eraContext)
        {
            Guid suggestedSBStatus = cpi2.Superbill.SuperbillStatusUid;
            if (ERASetStatus && eraContext.flag.ContainsKey("_CLP_SetSuperbillStatus_") &&
                eraContext.flag["_CLP_SetSuperbillStatus_"].ToString() != "")
            {
                // The flag must hold Guid text; new Guid throws FormatException otherwise.
                suggestedSBStatus = new Guid(eraContext.flag["_CLP_SetSuperbillStatus_"].ToString());
            }

            var flagCurrentStatus = new ListSuperbillStatusFactory(cpi2.Context).FindObject(suggestedSBStatus);
            ListSuperbillStatus nextStatus = null;

            // CalculateNextSuperbillStatus receives the original owner by ref, and whatever it
            // leaves in idx is the transfer target. A null left there is treated as 0, which
            // selects the patient transfer type.
            int? idx = originalLiabilityOwner;
            nextStatus = cpi2.Superbill.CalculateNextSuperbillStatus(ref idx);

            if (!idx.HasValue) idx = 0;

            // The rule-supplied status wins only when ERASetStatus is true and its Guid names an
            // existing status.
            if (ERASetStatus && flagCurrentStatus != null)
                nextStatus = flagCurrentStatus;

            // Nothing has been changed yet when this returns false.
            if (cpi2.GetClaimTransaction() == null) return false;

            // Update Superbill with nextStatus
            AR_Transaction arTran = cpi2.Transaction;
            // Owner 0 uses the patient transfer credit type and any other owner uses the carrier
            // transfer type, in the claim transaction's own batch. Example: idx 2 makes a carrier
            // transfer to owner 2.
            if (arTran.CarrierTransfer(idx.Value, (idx ?? 0) == 0
                                       ? SystemGuid.ListCreditType_PatientTransferType 
                                       : SystemGuid.ListCreditType_CarrierTransferType,
                                       cpi2.Transaction.arbatch))
            {
                // Check4Complete may already have set Complete. A user-defined next status still
                // overrides it, while a system status leaves Complete in place.
                if (Check4Complete(cpi2, eraContext))
                {
                    if (nextStatus.UserDefined == (short) ListUserDefined.User)
                    {
                        UpdateSuperbillStatusAndNote(cpi2, nextStatus.SuperbillStatusUid, eraContext);
                    }
                }
                else if (ValidateSBStatus(cpi2, nextStatus.SuperbillStatusUid))
                {
                    UpdateSuperbillStatusAndNote(cpi2, nextStatus.SuperbillStatusUid, eraContext);
                }
                else
                {
                    // The note explains the fallback before the update, because the status
                    // actually set is Insurance Action, not nextStatus.
                    eraContext.flag["_CLP_SetSuperbillStatusNote"] = string.Format("ERA {0} could not change status to {1} because it would be invalid.  Status was reverted to {2}",
                        cpi2.ERAHeader.ERATransactionSet.ReferenceID, nextStatus.Name, "Insurance Action");
                    UpdateSuperbillStatusAndNote(cpi2, SystemGuid.ListSuperbillStatus_Insurance_Action, eraContext);
                }

                // Only a carrier owner (idx > 0) on a claim linked to a superbill is stored as the
                // carrier override; a patient transfer leaves the override untouched.
                if ((idx ?? 0) > 0 && cpi2.SuperbillUid != Guid.Empty)
                {
                     cpi2.Superbill.CurrentCarrierOverride = idx.Value;
                }
            }
            else
            {
                // This branch needs originalLiabilityOwner to have a value, since .Value throws
                // InvalidOperationException on null.
                arTran.CarrierTransfer(originalLiabilityOwner.Value,
                    originalLiabilityOwner == 0 ? SystemGuid.ListCreditType_PatientTransferType : SystemGuid.ListCreditType_CarrierTransferType, cpi2.Transaction.arbatch);
                eraContext.flag["_CLP_SetSuperbillStatusNote"] = string.Format("ERA {0} unable to change status to {1}.  Status was reverted to {2}", 
                    cpi2.ERAHeader.ERATransactionSet.ReferenceID, nextStatus.Name, "Insurance Action");

                UpdateSuperbillStatusAndNote(cpi2, SystemGuid.ListSuperbillStatus_Insurance_Action, eraContext);
            }
            return true; //Superbill changed
        }

        /// <summary>
        /// Final status step for a claim that passed every rule level. It first forwards liability
        /// when the flag asks for it, then applies the rule-suggested status, or the superbill's
        /// status as forwarding left it, through a per-status branch. It returns false when a claim
        /// transaction is missing in the rejected, Insurance Action or Pending Patient Payment
        /// branches, or when validation fails at the end. On false, the caller still marks the
        /// claim 2 and saves it, but outside its save-failure handling.
        /// </summary>
        private bool UpdateSuperbillStatus(ERAClaimPaymentInfo cpi2, ListSuperbillStatus originalSBStatus, int? originalLiabilityOwner, cyviRix.Framework.Context.ERAContext eraContext)
        {
            if (cpi2 == null) return false;
            if (cpi2.Superbill == null) return false;

            // Starts as the current status and is replaced by the flag value when a rule set one.
            Guid suggestedSBStatus = cpi2.Superbill.SuperbillStatusUid;

            bool ERASetStatus = false;
            if (eraContext.flag.ContainsKey("_CLP_SetSuperbillStatus_") &&
                eraContext.flag["_CLP_SetSuperbillStatus_"].ToString() != "")
            {
                suggestedSBStatus = new Guid(eraContext.flag["_CLP_SetSuperbillStatus_"].ToString());
                ERASetStatus = true;
            }

            var forwardStatus = getForwardStatus(eraContext);
            // Built from the same ERAContext; only its prohibitForwardForUserDefined setting is
            // read here.
            var forwardLiabilityContext = new ERAForwardLiabilityContext(eraContext);

            // When forwarding is prohibited for user-defined statuses, a superbill already in such
            // a status keeps its liability, whatever the forward flag says.
            if (cpi2.Superbill.SuperbillStatus.IsUserDefined && forwardLiabilityContext.prohibitForwardForUserDefined)
            {
                forwardStatus = 0;
            }
            
            // The forwarding result is ignored; the status handling below runs whether or not
            // liability moved.
            if (forwardStatus != 0)
            {
                ForwardLiabilityForSplits(cpi2, ERASetStatus, originalLiabilityOwner, eraContext);
            }
            
            /*
            This does set status on Superbills   to
            Pending Patient Payment
            Insurance Action
            Complete
            Overpaid
            */
            if (!ERASetStatus) suggestedSBStatus = cpi2.Superbill.SuperbillStatusUid;
            // When no rule supplied a status, suggestedSBStatus was just re-read from the
            // superbill, so a status set by forwarding is seen here. Rejected and Insurance Action
            // are set without validation, and liability goes back to the original owner (null
            // counts as 0, the patient).
            if (suggestedSBStatus == SystemGuid.ListSuperbillStatus_ERA_Claim_Rejected ||
                suggestedSBStatus == SystemGuid.ListSuperbillStatus_Insurance_Action)
            {
                if (cpi2.GetClaimTransaction() == null) return false;
                UpdateSuperbillStatusAndNote(cpi2, suggestedSBStatus, eraContext);

                cpi2.Transaction.CarrierTransfer(originalLiabilityOwner.GetValueOrDefault(), originalLiabilityOwner.GetValueOrDefault() == 0 
                    ? SystemGuid.ListCreditType_PatientTransferType : SystemGuid.ListCreditType_CarrierTransferType, cpi2.Transaction.arbatch);
                return true;
            }
            else if (suggestedSBStatus == SystemGuid.ListSuperbillStatus_Pending_Patient_Payment)
            {
                // ValidateSBStatus refuses Pending Patient Payment when both balances are 0.
                // Insurance Action is then set and true is still returned.
                if (!ValidateSBStatus(cpi2, suggestedSBStatus))
                {
                    UpdateSuperbillStatusAndNote(cpi2, SystemGuid.ListSuperbillStatus_Insurance_Action, eraContext);
                    return true;
                }
                if (cpi2.GetClaimTransaction() == null) return false;
                UpdateSuperbillStatusAndNote(cpi2, suggestedSBStatus, eraContext);
                // Moves liability to owner 0 with the patient transfer type.
                cpi2.Transaction.CarrierTransfer(0, SystemGuid.ListCreditType_PatientTransferType, cpi2.Transaction.arbatch);
                return true;
            }
            else if (suggestedSBStatus == SystemGuid.ListSuperbillStatus_Complete)
            {
                // Complete requires both balances to be 0; this branch makes no liability
                // transfer.
                if (!ValidateSBStatus(cpi2, suggestedSBStatus))
                {
                    UpdateSuperbillStatusAndNote(cpi2, SystemGuid.ListSuperbillStatus_Insurance_Action, eraContext);
                    return true;
                }
                UpdateSuperbillStatusAndNote(cpi2, suggestedSBStatus, eraContext);
                return true;
            }
            else if (suggestedSBStatus == SystemGuid.ListSuperbillStatus_Overpaid)
            {
                // Overpaid requires BalanceAll below 0. When it is valid, control falls through to
                // the general check below, which validates again and finds the status already set.
                if (!ValidateSBStatus(cpi2, suggestedSBStatus))
                {
                    UpdateSuperbillStatusAndNote(cpi2, SystemGuid.ListSuperbillStatus_Insurance_Action, eraContext);
                    return true;
                }
                UpdateSuperbillStatusAndNote(cpi2, suggestedSBStatus, eraContext);
            }

            // ValidateSBStatus refuses only the three statuses handled above, so any other status
            // passes here and is set with true returned.
            if (ValidateSBStatus(cpi2, suggestedSBStatus))
            {
                UpdateSuperbillStatusAndNote(cpi2, suggestedSBStatus, eraContext);
            }
            else
            {
                UpdateSuperbillStatusAndNote(cpi2, SystemGuid.ListSuperbillStatus_Insurance_Action, eraContext);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks a proposed status against the superbill balances. It is not a pure check: each
        /// refusal also adds a superbill note and creates an ERAClaimPaymentInfoError with the
        /// reason. Returns false for a null claim or superbill, and true for any status other than
        /// Pending Patient Payment, Complete or Overpaid. Example: Complete with insurance 0 and
        /// patient 25 is refused; Overpaid passes with BalanceAll -20 and is refused with 0.
        /// </summary>
        private bool ValidateSBStatus(ERAClaimPaymentInfo cpi, Guid suggestedSBStatus)
        {
            if (cpi == null) return false;
            Superbill sb = cpi.Superbill;
            if (sb == null) return false;

            // Pending Patient Payment is refused only when both balances are exactly 0.
            if (suggestedSBStatus == SystemGuid.ListSuperbillStatus_Pending_Patient_Payment &&
                sb.InsuranceBalance == 0 && sb.PatientBalance == 0)
            {
                ListSuperbillStatusFactory ssf = new ListSuperbillStatusFactory(cpi.Context);
                ListSuperbillStatus ss = ssf.FindObject(SystemGuid.ListSuperbillStatus_Insurance_Action);
                // Falls back to fixed names when a status row is missing, so the message can
                // always be built.
                string insAction = ss == null ? "Insurance Action" : ss.Name;
                ss = ssf.FindObject(suggestedSBStatus);
                string suggestedName = ss == null ? "Pending Patient Payment" : ss.Name;

                String str = String.Format(
                    "The superbill status cannot be ‘{0}’ because either the insurance or the responsible party has a balance. The superbill status has been changed to `{1}'.",
                    suggestedName, insAction);

                // The ERA reference ID is appended to the note but not to the error text.
                sb.AddSuperbillNote(str + String.Format(" ERA {0}", cpi.ERAHeader.ReferenceID), null, true);

                ERAClaimPaymentInfoError cpiError = new ERAClaimPaymentInfoErrorFactory(cpi.Context).CreateObject();
                cpiError.ERAClaimPaymentInfoUid = cpi.ERAClaimPaymentInfoUid;
                cpiError.ErrorText = str;

                return false;
            }
            else if (suggestedSBStatus == SystemGuid.ListSuperbillStatus_Complete)
            {
                // Any nonzero balance, positive or negative, blocks Complete.
                if (sb.InsuranceBalance != 0 || sb.PatientBalance != 0)
                {
                    ListSuperbillStatusFactory ssf = new ListSuperbillStatusFactory(cpi.Context);
                    ListSuperbillStatus ss = ssf.FindObject(SystemGuid.ListSuperbillStatus_Insurance_Action); 
                    string insAction = ss == null ? "Insurance Action" : ss.Name;
                    ss = ssf.FindObject(suggestedSBStatus);
                    string suggestedName = ss == null ? "Complete" : ss.Name;

                    String str = String.Format(
                        "The superbill status cannot be ‘{0}’ because either the insurance or the responsible party has a balance. The superbill status has been changed to `{1}'.",
                        suggestedName, insAction);

                    sb.AddSuperbillNote(str + String.Format(" ERA {0}", cpi.ERAHeader.ReferenceID), null, true);

                    ERAClaimPaymentInfoError cpiError = new ERAClaimPaymentInfoErrorFactory(cpi.Context).CreateObject();
                    cpiError.ERAClaimPaymentInfoUid = cpi.ERAClaimPaymentInfoUid;
                    cpiError.ErrorText = str;

                    return false;
                }
            }
            else if (suggestedSBStatus == SystemGuid.ListSuperbillStatus_Overpaid &&
                      sb.BalanceAll >= 0)
            {
                // Overpaid is refused when BalanceAll is 0 or positive; only a negative total
                // balance allows it.
                ListSuperbillStatusFactory ssf = new ListSuperbillStatusFactory(cpi.Context);
                ListSuperbillStatus ss = ssf.FindObject(SystemGuid.ListSuperbillStatus_Insurance_Action);
                string insAction = ss == null ? "Insurance Action" : ss.Name;
                ss = ssf.FindObject(suggestedSBStatus);
                string suggestedName = ss == null ? "Overpaid" : ss.Name;

                String str = String.Format(
                    "The superbill status cannot be ‘{0}’ because the superbill has a positive balance. The superbill status has been changed to `{1}'.",
                    suggestedName, insAction);

                sb.AddSuperbillNote(str + String.Format(" ERA {0}", cpi.ERAHeader.ReferenceID), null, true);

                ERAClaimPaymentInfoError cpiError = new ERAClaimPaymentInfoErrorFactory(cpi.Context).CreateObject();
                cpiError.ERAClaimPaymentInfoUid = cpi.ERAClaimPaymentInfoUid;
                cpiError.ErrorText = str;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets _CLP_MultipleInstances to the ERAOrder of the first later claim in the same header
        /// list with the same ClaimSubmitterID that is still unprocessed (RuleStatus null, 0 or
        /// -1), or to "" when there is none. Example: orders 1 and 2 share a submitter ID.
        /// Processing order 1 stores 2 and forwarding is skipped; processing order 2 stores "" and
        /// forwarding runs.
        /// </summary>
        private void CheckForMultipleClaims(IEntityObjectList<ERAClaimPaymentInfo> cpil, ERAClaimPaymentInfo originalCPI, cyviRix.Framework.Context.ERAContext eraContext)
        {
            // A null ERAOrder on this claim compares as 1, and a null ERAOrder on the match is
            // stored as 2. The stored value is only tested for being non-empty.
            var cpi2 = cpil.FindFirst("ClaimSubmitterID = {0} AND ERAOrder > {1} AND (RuleStatus = {2} OR RuleStatus = {3} OR RuleStatus = {4})", originalCPI.ClaimSubmitterID, originalCPI.ERAOrderNull ?? 1, null, 0, -1);
            if (cpi2 == null)
            {
                    eraContext.flag["_CLP_MultipleInstances"] = "";
                    return;
            }
            eraContext.flag["_CLP_MultipleInstances"] = cpi2.ERAOrderNull ?? 2;
        }

        /// <summary>
        /// Creates the error in the service line's own context and always returns true.
        /// </summary>
        private bool AddServicePaymentInfoError(ERAServicePaymentInfo spi, string err)
        {
            ERAServicePaymentInfoError spiError = new ERAServicePaymentInfoErrorFactory(spi.Context).CreateObject();
            spiError.ERAServicePaymentInfoUid = spi.ERAServicePaymentInfoUid;
            spiError.ErrorText = err;
            return true;
        }

        /// <summary>
        /// Returns defaultValue for a null context, a missing key, or a value whose text is null or
        /// empty; otherwise it returns the value's ToString().
        /// </summary>
        private string GetContextKeyValue(cyviRix.Framework.Context.ERAContext context, string key, string defaultValue)
        {
            if (context == null) return defaultValue;
            if (!context.flag.ContainsKey(key)) return defaultValue;
            var s = context.flag[key].ToString();
            if (string.IsNullOrEmpty(s)) return defaultValue;
            return s;
        }

        /// <summary>
        /// Runs the processor's mapping of this transaction set to PRM entities and saves
        /// ts.Context right away.
        /// </summary>
        private void CheckMapping(ERATransactionSet ts)
        {
            ERABaseProcessor ep = new ERABaseProcessor();
            ep.MapETSToPRMEntities(ts.Context, ts.ERATransactionSetUid);
            ts.Context.SaveChanges();
        }

        #endregion

        /// <summary>
        /// Entry point for the job. Reads two ERAOptions rows: OOMRetryCount (default 5) and
        /// OOMGCPause in milliseconds (default 15000). Each falls back to its default when missing,
        /// non-numeric or not positive. It then runs StartJobHandleOOM up to OOMRetryCount times.
        /// Only a DeveloperException wrapping OutOfMemoryException is retried, after sleeping
        /// OOMGCPause; any other exception ends the job at once.
        /// </summary>
        public override void StartJob(JobHistory eo, IDBContext dbContext, string sParams)
        {
            //
            // Get Out of Memory retry settings...
            //
            int OOMRetryCount = 5;
            int OOMGCPause = 15000;
            // This context is used only to read the settings and stays open across all attempts.
            using (ObjectContext oc = dbContext.GetObjectContext("ApplyERARulesA", true))
            {
                ListMiscFactory LMFac = new ListMiscFactory(oc);
                ListMisc lmRetry = LMFac.FindFirst("ListType={0} AND Name={1}", "ERAOptions", "OOMRetryCount");
                if (lmRetry != null)
                    if (!int.TryParse(lmRetry.Val, out OOMRetryCount)) OOMRetryCount = 5;
                // Example: Val "0" parses but is not positive, so 5 is used; Val "abc" fails to
                // parse and also gives 5.
                if (OOMRetryCount <= 0) OOMRetryCount = 5;

                ListMisc lmPause = LMFac.FindFirst("ListType={0} AND Name={1}", "ERAOptions", "OOMGCPause");
                if (lmPause != null)
                    if (!int.TryParse(lmPause.Val, out OOMGCPause)) OOMGCPause = 15000;
                if (OOMGCPause <= 0) OOMGCPause = 15000;

                //
                // Retry OutofMemory in background by restarting when OutofMemory occurs
                //
                for (var i = 0; i < OOMRetryCount; i++)
                {
                    // A failed attempt leaves currentts set, so the retry first reprocesses that
                    // set; while currentts is null, Guid.Empty selects every pending set. The
                    // retry message, such as "2 of 5 with 15000 pause", appears only in errors
                    // saved by the set-level exception handler.
                    try
                    {
                        StartJobHandleOOM(eo, dbContext, sParams,
                            String.Format(" Reprocessing  for {0} of {1} with {2} pause for memory garbage collection.",
                            i + 1, OOMRetryCount, OOMGCPause),
                            currentts == null ? Guid.Empty : currentts.ERATransactionSetUid);
                        i = OOMRetryCount;  // If there was no exception, continue to end of processing...(don't retry)
                    }
                    catch (DeveloperException ex) when (ex.InnerException is OutOfMemoryException)
                    {
                        // The pause comes before the check, so the last failure also waits
                        // OOMGCPause before it is rethrown.
                        System.Threading.Thread.Sleep(OOMGCPause);
                        // throw rethrows the same DeveloperException with its stack trace kept.
                        if (i == OOMRetryCount - 1) throw;
                    }
                }
            }
        }  // end of StartJob

        /// <summary>
        /// Runs Rules_GetERAMessagesToProcess for one transaction set and claim into oc, so their
        /// ERA data is already in that context when the rules read it. A NeoException whose message
        /// starts with "Error getting data from Stored Procedure" is logged and swallowed, and
        /// processing continues without the preload. Any other NeoException is rethrown.
        /// </summary>
        public void PreLoadERADataForCPI(ObjectContext oc, Guid ERATransactionSetUid, Guid ERAClaimPaymentInfoUid, string superbillId)
        {
            try
            {
                // Fetch ERA Data so that we don't have any post loading issues
                oc.FetchEntityListWithTimeout(
                    "Rules_GetERAMessagesToProcess",
                    Rules_GetERAMessagesToProcess_Timeout,
                    "@ERATransactionSetUid", ERATransactionSetUid,
                    "@ERAClaimPaymentInfoUid", ERAClaimPaymentInfoUid);
            }
            catch(NeoException ex)
            {
                if(ex.Message.StartsWith("Error getting data from Stored Procedure", StringComparison.OrdinalIgnoreCase))
                {
                    var msg = "Issues pre loading data for superbill " + superbillId +
                        " with RulesGetERAMessagesToProcess @ERATransactionSetUid = " + ERATransactionSetUid.ToString() +
                        ", @ERAClaimpaymentInfoUid = " + ERAClaimPaymentInfoUid.ToString();

                    // The message goes to the first enabled level in the order Info, Warn, Debug,
                    // Error, so it is written once whenever any of them is enabled.
                    if (logger.IsInfoEnabled)
                        logger.Info(msg);
                    else if (logger.IsWarnEnabled)
                        logger.Warn(msg);
                    else if (logger.IsDebugEnabled)
                        logger.Debug(msg);
                    else if (logger.IsErrorEnabled)
                        logger.Error(msg);
                }
                else
                {
                    throw;
                }
            }
        }


        /// <summary>
        /// One full processing run. It fetches pending sets (only tsRetryGuid's set when that is
        /// not empty), processes each set and its claims, then refetches and repeats until the
        /// procedure returns no sets. Every exception is logged and wrapped in a
        /// DeveloperException, which StartJob inspects for OutOfMemoryException.
        /// </summary>
        public void StartJobHandleOOM(JobHistory eo, IDBContext dbContext, string sParams, string retryMsg, Guid tsRetryGuid)
        {
            // Payer whose rules are held in rl. It starts as Guid.Empty, which a valid set never
            // has, so the first valid set always triggers a rule fetch.
            Guid ETSPayerUid = Guid.Empty;
            // Rules for the last payer seen; replaced only when the payer changes between
            // consecutive valid sets.
            IEntityObjectList<ListPrmRule> rl = null;
            _stopWatch = new Stopwatch();
            try
            {
                if (logger.IsInfoEnabled)
                    logger.Info("ERA Processing: Starting ApplyERARules Job");

                // oc holds the transaction sets, rules and claim lists. ettError is the separate
                // context behind ERAContext that receives errors, reference notes and preloaded
                // data and is saved on its own, so rejecting oc does not drop recorded errors.
                using (ObjectContext oc = dbContext.GetObjectContext("ApplyERARules", true))
                using (ObjectContext ettError = dbContext.GetObjectContext("ApplyERARulesErrors", true))
                {
                    cyviRix.Framework.Context.ERAContext eraContext =
                        new cyviRix.Framework.Context.ERAContext(ettError);

                    // A retry restricts the first fetch to the set that failed; later passes fetch
                    // everything pending.
                    if (tsRetryGuid != Guid.Empty)
                    {
                        etsl = oc.FetchEntityListWithTimeout(
                            "Rules_GetERAMessagesToProcess",
                            Rules_GetERAMessagesToProcess_Timeout,
                            "@ERATransactionSetUid", tsRetryGuid.ToString()) as IEntityObjectList<ERATransactionSet>;
                    }
                    else
                    {
                        etsl = oc.FetchEntityListWithTimeout(
                            "Rules_GetERAMessagesToProcess",
                            Rules_GetERAMessagesToProcess_Timeout) as IEntityObjectList<ERATransactionSet>;
                    }

                    // The loop ends only when the procedure returns no rows, so each pass must
                    // leave every set it fetched in a RuleStatus the procedure no longer returns.
                    while (etsl.Count > 0)
                    {
                        _stopWatch.Start();
                        tsIndex = 0;
                        foreach (ERATransactionSet ts in etsl)
                        {
                            currentts = ts;
                            // Reset to "True" for every set, so unmatched service lines are
                            // reported and skipped unless a rule in this set changes the flag.
                            eraContext.flag["_SVC_AllowUnmatched_"] = "True";

                            //---------------------------------------------
                            // Check Message for Errors
                            //---------------------------------------------
                            try
                            {
                                // Incremented before any work, so Index counts the set now in
                                // progress.
                                tsIndex++;
                                if (logger.IsDebugEnabled)
                                    logger.Info("ApplyERARules: Transaction[" + ts.ReferenceID + "] Count[ " + tsIndex.ToString() + " of " + etsl.Count.ToString() + "]");
                                Guid payerUid;
                                // payerUid receives the payer Guid and is only meaningful when validation
                                // succeeds.
                                bool vts = ValidateTransactionSet(ts, eraContext, out payerUid);

                                if (vts == true)
                                {
                                    /* Fetch the PayerUid for the transaction set */

                                    /* This allows us to fetch all rules for the Payer in one statment. */

                                    if (ETSPayerUid != payerUid)
                                    {
                                        /* Looks like we have a new payer.  :-(  Let's fethc the rules for this payer... */
                                        ETSPayerUid = payerUid;
                                        // Consecutive sets from the same payer reuse rl without
                                        // another fetch.
                                        rl = oc.FetchEntityList(
                                            "Rules_GetRulesByPayerUid",
                                            "@PayerUid", payerUid) as IEntityObjectList<ListPrmRule>;
                                    }

                                    // A null RuleStatus counts as 0.
                                    ERAStatus cStatus = (ERAStatus)(ts.IsDBNullValue("RuleStatus") ? 0 : ts.RuleStatus);

                                    // Sets already at HeaderProcessed or AllProcessed skip the
                                    // set-level rules but still go on to their claims.
                                    if (cStatus != ERAStatus.HeaderProcessed && cStatus != ERAStatus.AllProcessed)
                                    {
                                        var tApplyRuleStatus = ApplyRules(rl, ts, "ERATransactionSet", eraContext);
                                        // 0 stops without an error status: the set is saved with
                                        // RuleStatus 2 below and its claims are skipped.
                                        if (tApplyRuleStatus == 0)
                                        {
                                            vts = false;
                                        }
                                        else if (tApplyRuleStatus < 0)
                                        {
                                            // The -1 makes the save branch below discard every
                                            // other change to the set.
                                            ts.RuleStatus = -1;
                                            vts = false;
                                        }
                                    }
                                }
                                // A valid set is saved with RuleStatus 99 before its claims run;
                                // the finally block later rewrites it to 2 through its own
                                // context.
                                if (vts == true)
                                {
                                    ts.RuleStatus = 99;
                                    oc.SaveChanges();
                                }
                                else
                                {
                                    // -1 comes from validation or from a failing set-level rule.
                                    // RejectChanges discards everything pending in oc, including
                                    // that -1, so the status is set again and saved alone.
                                    if ((ts.IsDBNullValue("RuleStatus") ? 0 : ts.RuleStatus) == -1)
                                    {
                                        oc.RejectChanges();
                                        ts.RuleStatus = -1;
                                        oc.SaveChanges();
                                    }
                                    else
                                    {
                                        ts.RuleStatus = 2;
                                        oc.SaveChanges();
                                    }
                                }
                                // Errors from validation and set-level rules are saved here
                                // whatever the outcome.
                                eraContext.ERAErrorContext.SaveChanges();

                                if (vts == true)
                                {

                                    IEntityObjectList<ERAHeader> ehl = ts.ERAHeaderERATransactionSet.GetReadOnlyList();

                                    int headerCount = 0;
                                    // Progress counters restart for each valid set, and the total
                                    // is summed over all headers so cpiTotal is known before the
                                    // first claim.
                                    _cpiTotal = 0;
                                    _cpiIndex = 0;
                                    foreach (ERAHeader eh in ehl)
                                        _cpiTotal = _cpiTotal + eh.ERAClaimPaymentInfoERAHeader.Count;

                                    foreach (ERAHeader eh in ehl)
                                    {
                                        headerCount++;
                                        if (logger.IsDebugEnabled)
                                            logger.Debug("ERA Processing: BPR ReferenceID(" + ts.ReferenceID + ") Header Assigned ID(" + eh.AssignedNumber + ") Count(" + headerCount + " of " + ehl.Count + ")");

                                        // Ascending ERAOrder means earlier instances of a repeated
                                        // claim run first, which the later-order lookup in
                                        // CheckForMultipleClaims depends on.
                                        IEntityObjectList<ERAClaimPaymentInfo> cpil = eh.ERAClaimPaymentInfoERAHeader.GetSortedList("ERAOrder", SortDirection.Ascending);
                                        foreach (ERAClaimPaymentInfo cpi in cpil)
                                        {
                                            // Counted before the skip checks, so skipped claims
                                            // advance cpiIndex too.
                                            _cpiIndex++;
                                            // CLP must have a rule status of null, 0, -1, or 4 to process
                                            // 2 = already processed
                                            // 4 = error for claim
                                            eh.Context.ReloadObjectFromTable("ERAClaimPaymentInfo", cpi.ERAClaimPaymentInfoUid);

                                            // The reload above refreshes RuleStatus from the
                                            // table, since claim results are saved through ocClaim
                                            // and other contexts, not oc. Example: status 2 is
                                            // skipped; null, 0, -1 and 4 go on.
                                            if (cpi.RuleStatusNull != null && cpi.RuleStatusNull != 0 && cpi.RuleStatusNull != -1 && cpi.RuleStatusNull != 4)
                                                continue;

                                            // When a _CLP_ReprocessSettings expression is present,
                                            // only claims for which it evaluates true are
                                            // processed. The key is not cleared per claim, so one
                                            // value applies to every later claim in the run.
                                            if (eraContext.flag.ContainsKey("_CLP_ReprocessSettings") &&
                                                !new cyviRix.Framework.eRARules.Conditions.Expression().EvaluateEx(cpi, (string)eraContext.flag["_CLP_ReprocessSettings"]))
                                                continue;

                                            // Per-claim flags are cleared before any claim-level
                                            // rule runs, so status, note and forward settings from
                                            // the previous claim do not carry over. Every consumer
                                            // reads the empty strings as "not set", and
                                            // getForwardStatus reads them as 0.
                                            eraContext.flag["_CLP_SetSuperbillStatus_"] = "";
                                            eraContext.flag["_CLP_SetSuperbillStatusNote"] = "";
                                            eraContext.flag["_CLP_ForwardLiability"] = "";

                                            // Stores _CLP_MultipleInstances for this claim before
                                            // any rule or status step reads it.
                                            CheckForMultipleClaims(cpil, cpi, eraContext);
                                            
                                            // Each claim gets its own context, so its changes are
                                            // saved or dropped without touching oc or other
                                            // claims.
                                            using (ObjectContext ocClaim = dbContext.GetObjectContext("ApplyERARules", true))
                                            {
                                                if (logger.IsDebugEnabled)
                                                    logger.Debug("ERA Processing: CLP ReferenceID(" + ts.ReferenceID + ") ClaimID(" +
                                                         cpi.ClaimSubmitterID + ") Status(" + (cpi.IsDBNullValue("RuleStatus") ? 0 : cpi.RuleStatus) +
                                                         ") Count(" + headerCount + " of " + ehl.Count + ")");

                                                // Preloads into ettError, not ocClaim; the claim's
                                                // submitter ID is used only in the log message.
                                                PreLoadERADataForCPI(ettError, ts.ERATransactionSetUid,
                                                    cpi.ERAClaimPaymentInfoUid, cpi.ClaimSubmitterID);

                                                ERAClaimPaymentInfoFactory cpiFac = new ERAClaimPaymentInfoFactory(ocClaim);
                                                ERAClaimPaymentInfo cpi2 = cpiFac.FindObject(cpi.ERAClaimPaymentInfoUid);
                                                // Starts at 0, so unless a failure sets -1, the
                                                // claim ends at 2 whether it is posted or stopped by
                                                // a rule.
                                                cpi2.RuleStatus = 0;

                                                // Check all super bill's Active Insurance Leability owner to detect incomplete rules of upposted superbill 
                                                bool bCPIPosted = true;

                                                int? originalLiabilityOwner = null;
                                                ListSuperbillStatus originalSBStatus = null;
                                                if (cpi2 != null && cpi2.Superbill != null)
                                                {
                                                    // The superbill is loaded in the error context, so
                                                    // this reference note is saved with the errors after
                                                    // the claim, even when the claim's own changes are
                                                    // dropped.
                                                    var sb2 = new SuperbillFactory(eraContext.ERAErrorContext).FindObject(cpi2.SuperbillUid);
                                                    if (sb2 != null)
                                                        sb2.AddSuperbillNote(ERAMsg.FormatMsg("ERA Reference - Check Number: {ERAHeader.BPR.ReferenceID} Check Issue: {DateTime(ERAHeader.BPR.CheckIssueDate, MM/dd/yyyy)}", cpi2), null, true);

                                                    // Captured before any rule runs, so the status code
                                                    // can transfer liability back to the owner the
                                                    // superbill had on arrival.
                                                    originalLiabilityOwner = sb2.ActiveInsuranceLiabilityOwner;
                                                    originalSBStatus = sb2.SuperbillStatus;
                                                }

                                                // Checked on the oc copy of the claim. With no
                                                // insurance matching the ERA payer, the claim gets
                                                // an error and RuleStatus -1, and no rules run.
                                                if (cpi.GetAccountInsuranceForPayer() == null) // Superbill does not have a matching insurance with the ERA Payer.  ERR...
                                                {
                                                    // Enter Error
                                                    ERAClaimPaymentInfoError cpiError = new ERAClaimPaymentInfoErrorFactory(eraContext.ERAErrorContext).CreateObject();
                                                    cpiError.ERAClaimPaymentInfoUid = cpi.ERAClaimPaymentInfoUid;
                                                    cpiError.ErrorText = string.Format("Claim cannot be processed.  Verify insurance and patient account information with current ERA.");
                                                    bCPIPosted = false;
                                                    cpi2.RuleStatus = -1;
                                                }

                                                // Result of each rule level: 0 stops the claim
                                                // quietly, and a negative value stops it and sets
                                                // RuleStatus -1.
                                                var applyRuleStatus = 0;
                                                if (bCPIPosted)
                                                {
                                                    applyRuleStatus = ApplyRules(rl, cpi2, "ERAClaimPaymentInfo", eraContext);
                                                    if (applyRuleStatus == 0)
                                                    {
                                                        bCPIPosted = false;
                                                    }
                                                    else if (applyRuleStatus < 0)
                                                    {
                                                        bCPIPosted = false;
                                                        cpi2.RuleStatus = -1;
                                                    }
                                                }

                                                if (bCPIPosted)
                                                {
                                                    //------------------------------------------------------
                                                    foreach (ERAServicePaymentInfo spi2 in cpi2.ERAServicePaymentInfoERAClaimPaymentInfo.GetReadOnlyList())
                                                    {
                                                        // Breaks from the SVC and Procedure checks leave the
                                                        // service-line loop. Breaks inside the CAS and AMT
                                                        // loops leave only those loops, so the remaining
                                                        // service lines are still visited with their rule
                                                        // calls skipped.
                                                        if (logger.IsDebugEnabled)
                                                            logger.Debug("ERA Processing: SVC ProcedureCode(" + spi2.ProcedureCode + " ) ServiceStartDate(" + spi2.ServiceStartDate + ")");

                                                        // An unmatched line is reported and skipped only
                                                        // while _SVC_AllowUnmatched_ reads "True"; with any
                                                        // other value it goes through the rules unmatched.
                                                        // This check ignores bCPIPosted, so unmatched lines
                                                        // visited after a stop still get errors.
                                                        if (spi2.SuperbillProcedure == null && GetContextKeyValue(eraContext, "_SVC_AllowUnmatched_", "True") == "True")
                                                        {
                                                            AddServicePaymentInfoError(spi2, ERAMsg.FormatMsg(@"Service Payment Information (SVC) cannot match an existing procedure code. Processing for this procedure ({ProcedureCode}), ServiceStartDate({ServiceStartDate}), Modifiers({ProcedureCodeModifier1},{ProcedureCodeModifier2},{ProcedureCodeModifier3},{ProcedureCodeModifier4}) will be skipped. ", spi2));
                                                        }
                                                        else if (bCPIPosted)
                                                        {
                                                            applyRuleStatus = ApplyRules(rl, spi2, "ERAServicePaymentInfo", eraContext);
                                                            if (applyRuleStatus == 0) { bCPIPosted = false; break; }
                                                            if (applyRuleStatus < 0)
                                                            {
                                                                bCPIPosted = false;
                                                                cpi2.RuleStatus = -1;
                                                                break;
                                                            }
                                                            // Adjustments (CAS) run only after the service
                                                            // line's own rules have passed.
                                                            foreach (ERAServiceAdjustment sa in spi2.ERAServiceAdjustmentERAServicePaymentInfo.GetReadOnlyList())
                                                            {
                                                                if (logger.IsDebugEnabled)
                                                                    logger.Debug("ERA Processing: CAS GroupCode(" + sa.GroupCode + " ) ReasonCode(" + sa.ReasonCode + " ) Amount(" + sa.Amount + ")");

                                                                if (bCPIPosted)
                                                                {
                                                                    applyRuleStatus = ApplyRules(rl, sa, "ERAServiceAdjustment", eraContext);
                                                                    if (applyRuleStatus == 0) { bCPIPosted = false; break; }
                                                                    if (applyRuleStatus < 0)
                                                                    {
                                                                        bCPIPosted = false;
                                                                        cpi2.RuleStatus = -1;
                                                                        break;
                                                                    }
                                                                }
                                                            } // ERAServiceAdjustments

                                                            foreach (ERAServiceAmount sa in spi2.ERAServiceAmountERAServicePaymentInfo.GetReadOnlyList())
                                                            {
                                                                if (logger.IsDebugEnabled)
                                                                    logger.Debug("ERA Processing: AMT QualifierCode(" + sa.QualifierCode + " ) Amount(" + sa.Amount + ")");

                                                                if (bCPIPosted)
                                                                {
                                                                    applyRuleStatus = ApplyRules(rl, sa, "ERAServiceAmount", eraContext);
                                                                    if (applyRuleStatus == 0) { bCPIPosted = false; break; }
                                                                    if (applyRuleStatus < 0)
                                                                    {
                                                                        bCPIPosted = false;
                                                                        cpi2.RuleStatus = -1;
                                                                        break;
                                                                    }
                                                                }
                                                            } // ERAServiceAmounts

                                                            if (bCPIPosted)
                                                            {
                                                                if (logger.IsDebugEnabled)
                                                                    logger.Debug("ERA Processing: SVC Complete ProcedureCode(" + spi2.ProcedureCode + ")");

                                                                // The same service line object is run again under
                                                                // the "Procedure" type, after all its adjustments
                                                                // and amounts.
                                                                applyRuleStatus = ApplyRules(rl, spi2, "Procedure", eraContext);
                                                                if (applyRuleStatus == 0) { bCPIPosted = false; break; }
                                                                if (applyRuleStatus < 0)
                                                                {
                                                                    bCPIPosted = false;
                                                                    cpi2.RuleStatus = -1;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    } // ERAServicePaymentInfo
                                                      //-------------------------------------------------    
                                                }
                                                if (bCPIPosted)
                                                {
                                                    // Claim_Complete rules see the claim after every
                                                    // service line has been handled.
                                                    applyRuleStatus = ApplyRules(rl, cpi2, "Claim_Complete", eraContext);
                                                    if (applyRuleStatus == 0)
                                                    {
                                                        bCPIPosted = false;
                                                    }
                                                    if (applyRuleStatus < 0)
                                                    {
                                                        bCPIPosted = false;
                                                        cpi2.RuleStatus = -1;
                                                    }
                                                }
                                                if (bCPIPosted) //Update Superbill Status
                                                {
                                                    // A false result is not an error: RuleStatus stays 0
                                                    // and the final else branch saves the claim as 2.
                                                    bCPIPosted = UpdateSuperbillStatus(cpi2, originalSBStatus, originalLiabilityOwner, eraContext);
                                                }

                                                if (bCPIPosted)
                                                {
                                                    // Only this save catches failures; the save in the
                                                    // final else branch lets an exception reach the
                                                    // set-level handler.
                                                    cpi2.RuleStatus = 2;
                                                    try
                                                    {
                                                        ocClaim.SaveChanges();
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // A fresh context records the failure. It marks the
                                                        // claim RuleStatus 4, which the claim loop accepts
                                                        // for reprocessing, and attaches the error to the
                                                        // claim, or to the transaction set when the claim is
                                                        // not found. The exception is not rethrown, so the
                                                        // next claim continues.
                                                        using (ObjectContext ocErrorSaving = dbContext.GetObjectContext("ApplyERARules Claim exception", true))
                                                        {
                                                            if (logger.IsErrorEnabled && ts != null) 
                                                                logger.Error("Exception occurred during transaction[" + ts.ReferenceID + "] TransactionSetUid[" + ts.ERATransactionSetUid.ToString() + "]");
                                                            
                                                            ERAClaimPaymentInfoFactory cpiFac2 = new ERAClaimPaymentInfoFactory(ocErrorSaving);
                                                            ERAClaimPaymentInfo cpi3 = null;
                                                            if (cpiFac2 != null)
                                                            {
                                                                cpi3 = cpiFac2.FindObject(cpi.ERAClaimPaymentInfoUid);
                                                                if (cpi3 != null)
                                                                {
                                                                    cpi3.RuleStatus = 4;
                                                                }
                                                            }

                                                            ERATransactionSet ts3 = null;
                                                            ERATransactionSetFactory tsFac2 = null;
                                                            // The transaction set is looked up only when the
                                                            // claim is not found; if neither is found, no error
                                                            // object is created, though the context is still
                                                            // saved.
                                                            if (cpi3 == null)
                                                            {
                                                                tsFac2 = new ERATransactionSetFactory(ocErrorSaving);
                                                                if (tsFac2 != null)
                                                                {
                                                                    ts3 = tsFac2.FindObject(ts.ERATransactionSetUid);
                                                                }
                                                            }

                                                            var errMsg = string.Format("ERA Claim processing was locked for superbill {0}.  Please try re-processing at a later time. This can be caused by multiple issues such as database deadlocks, timeouts, and errors." +
                                                                "Detailed information for locked claim is listed:  {1}", cpi.ClaimSubmitterID, ex.Message);

                                                            ERAException eraErr = null;
                                                            if (cpi3 != null)
                                                            {
                                                                eraErr = new ERAException(errMsg, null, cpi3);
                                                            }
                                                            else if (ts3 != null)
                                                            {
                                                                eraErr = new ERAException(errMsg, null, ts3);
                                                            }
                                                            if (eraErr != null)
                                                            {
                                                                eraErr.SaveErrorAsBusinessObject(ocErrorSaving);
                                                            }
                                                            ocErrorSaving.SaveChanges();
                                                        }
                                                    }
                                                }
                                                else if (cpi2.RuleStatus < 0)
                                                {
                                                    // Reached only after a failure set -1. Nothing in
                                                    // ocClaim is saved on this path, so every change the
                                                    // rules made for this claim is dropped, and -1 is
                                                    // written through a separate context instead.
                                                    cpi2.RejectChanges();
                                                    using (ObjectContext ocRuleStatus = dbContext.GetObjectContext("ApplyERARules - RuleStatus", true))
                                                    {
                                                        ERAClaimPaymentInfoFactory cpiFac2 = new ERAClaimPaymentInfoFactory(ocRuleStatus);
                                                        ERAClaimPaymentInfo cpi3 = cpiFac2.FindObject(cpi2.ERAClaimPaymentInfoUid);
                                                        if (cpi3 != null)
                                                            cpi3.RuleStatus = -1;
                                                        ocRuleStatus.SaveChanges();
                                                    }
                                                    // Changes only the in-memory copy, because ocClaim
                                                    // is not saved afterwards.
                                                    cpi2.RuleStatus = -1;
                                                }
                                                else
                                                {
                                                    // Reached when a rule stopped the claim or
                                                    // UpdateSuperbillStatus returned false. The claim's
                                                    // changes are still saved with RuleStatus 2, and a
                                                    // save failure here propagates to the set-level
                                                    // catch.
                                                    cpi2.RuleStatus = 2;
                                                    ocClaim.SaveChanges();
                                                }
                                            }
                                            // Saved after every claim, whatever its outcome, so
                                            // errors and the reference note persist even for
                                            // dropped claims.
                                            eraContext.ERAErrorContext.SaveChanges();
                                        } //CLP 
                                    } //foreach
                                } // Only process message if validation from starting rules succeeded
                            } // Try
                            catch (Exception ex)
                            {
                                // Any exception in a set, including one from a claim, discards
                                // oc's pending changes, records the error with the retry message,
                                // marks the set -1 and rethrows, which ends this run.
                                oc.RejectChanges();
                                if (logger.IsErrorEnabled && ts != null) 
                                    logger.Error("Exception occured during transaction[" + ts.ReferenceID + "] TransactionSetUid is: " + ts.ERATransactionSetUid.ToString());

                                new ERAException("Exception thrown: " + ex.Message + " " + retryMsg, null, ts).SaveErrorAsBusinessObject(eraContext.ERAErrorContext);
                                eraContext.ERAErrorContext.SaveChanges();
                                ts.RuleStatus = -1;
                                oc.SaveChanges();
                                throw;
                            }
                            finally
                            {
                                // Runs after success, a rule stop or the error path above. Any
                                // status other than -1, 3 or 4, such as 99 for a valid set, is
                                // rewritten to 2 through a separate context; a null status is left
                                // alone.
                                if (ts != null && ts.RuleStatusNull.HasValue)
                                {
                                    if (ts.RuleStatus != -1 && ts.RuleStatus != 3
                                        && ts.RuleStatus != 4)
                                        using (ObjectContext ocError = dbContext.GetObjectContext("ApplyERARulesErrors - RuleStatus", true))
                                        {
                                            ERATransactionSetFactory tsFac = new ERATransactionSetFactory(ocError);
                                            ERATransactionSet ts2 = tsFac.FindObject(ts.ERATransactionSetUid);
                                            if (ts2 != null)
                                            {
                                                ts2.RuleStatus = 2;
                                                ocError.SaveChanges();
                                            }
                                        }
                                }
                            }
                        }
                        // Resetting after each pass makes elapsed measure one pass at a time.
                        _stopWatch.Stop();
                        _stopWatch.Reset();
                        // Refetches without tsRetryGuid, so after a retry the loop continues with
                        // every pending set.
                        etsl = oc.FetchEntityListWithTimeout(
                            "Rules_GetERAMessagesToProcess",
                            Rules_GetERAMessagesToProcess_Timeout) as IEntityObjectList<ERATransactionSet>;
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception becomes InnerException of the wrapper, which is what
                // StartJob tests for OutOfMemoryException.
                cyviRix.Framework.Util.Logging.LogException(logger, "ApplyERARules exception: ", ex);
                throw new DeveloperException("ERARulesController Do not log.", ex);
            }
            finally
            {
                if (logger.IsInfoEnabled)
                    logger.Info("Finished ApplyERARules Job");
            }
        }

        #region ITaskActivityMonitor Members

        /// <summary>
        /// Monitor view of the current pass's set list; null before the first fetch.
        /// </summary>
        public IEntityObjectList<ERATransactionSet> TransactionSetList
        {
            get { return etsl; }
        }

        /// <summary>
        /// Still returns the last set processed after a run ends, since currentts is never cleared.
        /// </summary>
        public ERATransactionSet CurrentTransactionSet
        {
            get { return currentts; }
        }

        /// <summary>
        /// 1-based position of the set in progress within TransactionSetList.
        /// </summary>
        public int Index
        {
            get { return tsIndex; }
        }
        #endregion

        #region IEraRulesActivityMonitor Members

        /// <summary>
        /// Always returns the constant "Era.xml".
        /// </summary>
        public string Url
        {
            get { return "Era.xml"; }
        }

        /// <summary>
        /// Claims reached in the current set, counting skipped ones.
        /// </summary>
        public int cpiIndex
        {
            get { return _cpiIndex; }
        }

        /// <summary>
        /// Claim total for the current set, computed before its first claim is processed.
        /// </summary>
        public int cpiTotal
        {
            get { return _cpiTotal; }
        }

        /// <summary>
        /// Zero until the first run creates the stopwatch. After that it is the elapsed time of the
        /// pass in progress, or zero between passes after the reset.
        /// </summary>
        public TimeSpan elapsed
        {
            get 
            {
                if (_stopWatch != null) return _stopWatch.Elapsed;
                return new TimeSpan();
            }
        }
        #endregion
    }
}
