/*
 * Turns matching claim adjustments in an ERA transaction set into postdated deposits, one per
 * payer. Execute first reads its rule parameters with fallbacks. It then walks every header,
 * claim, service line and adjustment, summing amounts whose group code and reason code are both
 * listed in the parameters. Each claim's sum is credited to the first superbill insurance carrier
 * that already has a deposit row on this transaction set. The per-payer totals become new
 * ERATransactionSetDeposit and Deposit pairs, filed under one AR batch that is found by name or
 * created, and each check is synced to the ledger.
 */
using System;
using System.Collections.Generic;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Qualifiers;

namespace cyviRix.Framework.eRARules.Actions
{
    class MakeDepositForAdjustment : ActionBase
    {
        public MakeDepositForAdjustment() : base(false) { }

        public override bool Execute(object BusinessObject)
        {
            if (logger.IsDebugEnabled)
                logger.Debug("MakeDepositForAdjustment:  Execute");

            if (!ValidateDataObject(BusinessObject))
                return false;

            if (logger.IsDebugEnabled)
                logger.Debug("MakeDepositForAdjustment:  ValidateDataObject[true]");

            ERATransactionSet era = (ERATransactionSet)BusinessObject;
            String _Key;

            String reference_number;
            // An empty or missing ReferenceNumber falls back to the reference ID template; the
            // formatted result becomes the reference number of every check created below.
            _Key = GetParameterValue("ReferenceNumber");
            if (_Key == null || _Key.Length == 0)
                _Key = "{ReferenceID}";
            reference_number = ERAMsg.FormatMsg(_Key, BusinessObject);

            short postdate_days;
            // TryParse fails on a missing or non-numeric value and leaves 20, so with no parameter
            // a check made today is dated 20 days ahead; a negative value backdates it.
            if (!Int16.TryParse(GetParameterValue("PostdateDays"), out postdate_days))
                postdate_days = 20;

            String name;
            _Key = GetParameterValue("ERABatchName");
            if (_Key == null || _Key.Length == 0)
                _Key = "{DateTime(CurrentDate, yyyyMMdd)}ERA";
            name = ERAMsg.FormatMsg(_Key, BusinessObject);

            bool unique = false;
            _Key = GetParameterValue("ERABatchUnique");
            // Only the exact lowercase string true turns this switch on, and the same holds for
            // UseAmountAllowed; True or yes leave them off.
            if (_Key != null && _Key == "true")
                unique = true;

            String notes = null;
            _Key = GetParameterValue("ERABatchNotes");
            // Notes are formatted whenever the parameter exists, even if it is empty; otherwise
            // the batch notes stay null.
            if (_Key != null)
                notes = ERAMsg.FormatMsg(_Key, BusinessObject);

            Guid payment_type;
            _Key = GetParameterValue("PaymentType");
            // A missing PaymentType means a check. A present value must be Guid-formatted or the
            // Guid constructor throws, and a well-formed Guid that matches no payment type also
            // falls back to check.
            if (_Key == null)
                payment_type = SystemGuid.PaymentTypeCheckUid;
            else
                payment_type = new Guid(_Key);
            if (new ListPaymentTypeFactory(era.Context).FindObject(payment_type) == null)
                payment_type = SystemGuid.PaymentTypeCheckUid;

            bool amount_allowed = false;
            _Key = GetParameterValue("UseAmountAllowed");
            if (_Key != null && _Key == "true")
                amount_allowed = true;

            Dictionary<Guid, decimal> ERAPayers = new Dictionary<Guid, decimal>();

            ViewSuperbillInsuranceFactory ins_fac = new ViewSuperbillInsuranceFactory(era.Context);

            // Payers come only from deposit rows already on this transaction set; a claim whose
            // superbill carriers have no such row is not counted.
            IEntityObjectList<ERATransactionSetDeposit> CurrentPayers = era.ERATransactionSetDepositERATransactionSet.GetReadOnlyList();

            foreach (ERAHeader header in era.ERAHeaderERATransactionSet.GetReadOnlyList())
            {
                foreach (ERAClaimPaymentInfo claim in header.ERAClaimPaymentInfoERAHeader.GetReadOnlyList())
                {
                    // ClaimAmount and updated are reset for each claim, and a claim without a
                    // mapped superbill is skipped entirely.
                    decimal ClaimAmount = 0;
                    bool updated = false;
                    Superbill claim_superbill = claim.Superbill;
                    if (claim_superbill != null)
                    {
                        foreach (ERAServicePaymentInfo service in claim.ERAServicePaymentInfoERAClaimPaymentInfo)
                        {
                            foreach (ERAServiceAdjustment adjustment in service.ERAServiceAdjustmentERAServicePaymentInfo)
                            {
                                if (ContainsGuidParameter(adjustment.GroupCodeERACodeUid, "ERAGroupCode") && ContainsGuidParameter(adjustment.ReasonCodeERACodeUid, "ERAReasonCode"))
                                {
                                    updated = true;
                                    // With UseAmountAllowed, the procedure's total allowed amount
                                    // (0 when unset) is added once per matching adjustment, so a
                                    // service with two matching adjustments and an allowed total
                                    // of 50 contributes 100. Otherwise each adjustment's own
                                    // amount is added.
                                    if (amount_allowed)
                                    {
                                        if (service.SuperbillProcedure != null)
                                            ClaimAmount += service.SuperbillProcedure.TotalAllowedNull.GetValueOrDefault(0);
                                    }
                                    else
                                        ClaimAmount += adjustment.Amount;
                                }
                            }
                        }
                        // Inclusion depends on updated, not on a nonzero sum, so a claim whose
                        // matching adjustments total 0 still creates or keeps a payer entry.
                        if (updated)
                        {
                            Guid? payer_uid = null;
                            IEnumerable<ViewSuperbillInsurance> Insurances = ins_fac.Find("SuperbillUid = {0}", claim_superbill.SuperbillUid);
                            // Insurances are tried in the order Find returns them, and the first
                            // carrier that matches an existing deposit payer wins; both breaks
                            // stop at that match.
                            foreach (ViewSuperbillInsurance ins in Insurances)
                            {
                                foreach (ERATransactionSetDeposit CurrentPayer in CurrentPayers)
                                {
                                    if (ins.CorporationUid == CurrentPayer.PayerUid)
                                    {
                                        payer_uid = CurrentPayer.PayerUid;
                                        break;
                                    }
                                }
                                if (payer_uid.HasValue)
                                    break;
                            }

                            if (payer_uid.HasValue)
                            {
                                // Totals accumulate per payer: claims of 30 and 45 for the same
                                // payer give one deposit of 75.
                                if (ERAPayers.ContainsKey(payer_uid.Value))
                                    ERAPayers[payer_uid.Value] += ClaimAmount;
                                else
                                    ERAPayers.Add(payer_uid.Value, ClaimAmount);
                            }
                        }
                    }
                }
            }

            if (logger.IsDebugEnabled)
                logger.Debug(String.Format("MakeDepositForAdjustment:  ERAPayers.Count[{0}]", ERAPayers.Count));

            // When no payer matched, nothing is created and the action still reports success.
            if (ERAPayers.Count == 0)
                return true;

            ARBatchFactory ARBfac = new ARBatchFactory(era.Context);
            DynamicQualifier qualifier = new DynamicQualifier();
            qualifier.AppendConditionLike("Name", name, false, true);
            FetchSpecification spec = new FetchSpecification(ARBfac.EntityMap);
            spec.Qualifier = qualifier.Qualifer;
            // All batches whose Name matches the formatted batch name through the LIKE condition
            // are fetched; their count drives both reuse and the new batch's name suffix.
            IEntityObjectList<ARBatch> ARBatchZeros = ARBfac.Find(spec);

            Guid DefaultOwner = Guid.Empty;
            IEntityObjectList<PracticeSettings> practice_settings = new PracticeSettingsFactory(era.Context).FindAllObjects();
            // The owner comes from the first practice settings row only and is applied only to a
            // newly created batch.
            if (practice_settings != null && practice_settings.Count > 0)
                DefaultOwner = practice_settings[0].DefaultSystemARBatchOwnerUid;

            ARBatch ARB_Zero;
            // A new batch is made when uniqueness is requested or nothing matches; with 2 matches
            // and name X, the new batch is named X(3). Otherwise the existing match that sorts
            // first by name is reused.
            if (unique || ARBatchZeros.Count == 0)
            {
                if (ARBatchZeros.Count > 0)
                    name += String.Format("({0})", ARBatchZeros.Count + 1);

                ARB_Zero = ARBfac.CreateObject();
                ARB_Zero.Name = name;
                ARB_Zero.Inactive = false;
                ARB_Zero.Notes = notes;

                if (DefaultOwner != Guid.Empty)
                    ARB_Zero.OwnerUid = DefaultOwner;
            }
            else
            {
                ARBatchZeros.Sort("Name", SortDirection.Ascending);
                ARB_Zero = ARBatchZeros[0];
            }

            ERATransactionSetDepositFactory fac = new ERATransactionSetDepositFactory(era.Context);
            DepositFactory CheckFac = new DepositFactory(era.Context);
            // One deposit link and one check are created per payer, and every check shares the
            // same reference number, date, payment type and batch.
            foreach (Guid payer_key in ERAPayers.Keys)
            {
                if (logger.IsDebugEnabled)
                    logger.Debug(String.Format("MakeDepositForAdjustment:  Deposit[{0}]", reference_number));

                ERATransactionSetDeposit depo = fac.CreateObject();
                depo.ERATransactionSetUid = era.ERATransactionSetUid;
                depo.PayerUid = payer_key;
                depo.MonetaryAmount = ERAPayers[payer_key];

                // Need to create a check for this number of bounce;
                Deposit newCheck = CheckFac.CreateObject();
                newCheck.Amount = depo.MonetaryAmount;
                newCheck.ReferenceNumber = reference_number;
                newCheck.WhoPaidInsuranceCarrierUid = depo.PayerUid;
                newCheck.DepositDate = DateTime.Today.AddDays(postdate_days);
                newCheck.PaymentTypeUid = payment_type;
                newCheck.ARBatchUid = ARB_Zero.ARBatchUid;

                // Setting the ERA deposit row's DepositUid to the new check's UID ties the payer
                // total to the check that is posted to the ledger.
                depo.DepositUid = newCheck.DepositUid;

                AR_Ledger.SyncPayment(newCheck, false);
            }

            return true;
        }
    }
}
