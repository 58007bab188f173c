/*
 * Records a requested superbill status change for ERA claims in the shared context flags instead
 * of changing the superbill here. A transaction set is processed claim by claim, and service
 * lines, adjustments and service amounts climb to their parent claim. For a claim, the
 * SuperbillStatusUid parameter is parsed and the claim's superbill and claim transaction are
 * required. A status-change note is then stored, and the new status is checked against the
 * superbill's posted state.
 */
using System;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Actions
{
    class SetSuperbillStatus : ActionBase
    {
        public SetSuperbillStatus() : base(false) { }

        public override bool Execute(object BusinessObject)
        {
            if (!ValidateDataObject(BusinessObject))
                return false;

            if (BusinessObject is ERATransactionSet)
            {
                foreach (ERAHeader header in ((ERATransactionSet)BusinessObject).ERAHeaderERATransactionSet.GetReadOnlyList())
                {
                    var claims = header.ERAClaimPaymentInfoERAHeader.GetReadOnlyList();
                    if (claims != null)
                    {
                        // Each claim writes the same two flag keys, so after the loop they hold
                        // the last claim's values; the first claim that returns false stops the
                        // loop with false.
                        foreach (ERAClaimPaymentInfo cpi in claims)
                        {
                            // Do this since it no longer matters how many parents there are now.
                            if (!Execute(cpi))
                                return false;
                        }
                    }
                }
                return true;
            }
            else if (BusinessObject is ERAClaimPaymentInfo)
            {
                String sb_status_uid = null;
                Guid status_uid = Guid.Empty;

                try
                {
                    sb_status_uid = GetParameterValue("SuperbillStatusUid");
                }
                catch (System.Exception)
                {
                    throw new ERAException("Missing or invalid parameter SuperbillStatusUid in action SetSuperbillStatus.");
                }

                // A null or malformed value fails in the Guid constructor and is reported as an
                // invalid parameter.
                try
                {
                    status_uid = new Guid(sb_status_uid);
                }
                catch(System.Exception)
                {
                    throw new ERAException("Invalid parameter SuperbillStatusUid.");
                }


                ERAClaimPaymentInfo claim = (ERAClaimPaymentInfo)BusinessObject;
                if (claim.Superbill == null)
                    throw new ERAException("ERAClaimPaymentInfo has not been mapped to a Superbill.");

                // GetClaimTransaction must return a transaction for the claim; a null result
                // aborts before any flag is written.
                if (claim.GetClaimTransaction() == null)
                    throw new ERAException("Unable to create a transaction for this claim.");

                // An unknown status UID is not an error: the note then shows the raw UID, and both
                // posted-state checks are skipped.
                ListSuperbillStatus newstatus = new ListSuperbillStatusFactory(claim.Context).FindObject(status_uid);

                Superbill superbill = claim.Superbill;
                _eraContext.flag["_CLP_SetSuperbillStatus_"] = status_uid.ToString();
                // With reference ID R1, current status A and new status B, the note reads ERA R1
                // changed status from A to B.
                _eraContext.flag["_CLP_SetSuperbillStatusNote"] = String.Format("ERA {0} changed status from {1} to {2}",
                                                                                    claim.ERAHeader.ERATransactionSet.ReferenceID,
                                                                                    superbill.SuperbillStatus.Name,
                                                                                    newstatus == null ? status_uid.ToString() : newstatus.Name);

                // These checks test the new status, and they run after the flags have already
                // been set.
                if (!superbill.IsBatchUpdateable() && newstatus != null && !newstatus.AllowPosted)
                    throw new ERAException("A posted superbill cannot be set to a status of " + newstatus.Name + ".");

                // IsBatchUpdateable true is treated as unposted and false as posted, so only one
                // of AllowUnposted or AllowPosted is checked.
                if (superbill.IsBatchUpdateable() && newstatus != null && !newstatus.AllowUnposted)
                    throw new ERAException("An unposted superbill cannot be set to a status of " + newstatus.Name + ".");

                return true;
            }
            else if (BusinessObject is ERAServicePaymentInfo)
            {
                ERAServicePaymentInfo service = (ERAServicePaymentInfo)BusinessObject;
                // A child object without a parent returns false; otherwise validation is repeated
                // at each level up to the claim.
                if (service.ERAClaimPaymentInfo == null)
                    return false;
                return Execute(service.ERAClaimPaymentInfo);
            }
            else if (BusinessObject is ERAServiceAdjustment)
            {
                ERAServiceAdjustment adjustment = (ERAServiceAdjustment)BusinessObject;
                if (adjustment.ERAServicePaymentInfo == null)
                    return false;

                return Execute(adjustment.ERAServicePaymentInfo);
            }
            else if (BusinessObject is ERAServiceAmount)
            {
                ERAServiceAmount amount = (ERAServiceAmount)BusinessObject;
                if (amount.ERAServicePaymentInfo == null)
                    return false;

                return Execute(amount.ERAServicePaymentInfo);
            }

            throw new ERAException("SetSuperbillStatus action can only act on a Transaction, Superbill, Procedure, or Procedure business object.");
        }
    }
}
