/*
 * Appends a note to the superbill (or superbills) that an ERA business object leads to. Execute
 * first validates the object and reads the "SuperbillNote" parameter, then formats it with
 * ERAMsg.FormatMsg against that object. It then branches on the object's runtime type. A
 * transaction set notes every mapped superbill under each of its headers. A claim, service
 * payment, service adjustment or service amount climbs its parent links to the one claim's
 * superbill. Any other type raises ERAException.
 */
using System;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;
using Neo.Core;

namespace cyviRix.Framework.eRARules.Actions
{
    class AddSuperbillNote : ActionBase
    {

        public AddSuperbillNote()
            : base(false)
        {
        }

        public override bool Execute(object BusinessObject)
        {
            // If validation fails, the method returns false before any parameter is read or any
            // exception is raised.
            if (!this.ValidateDataObject(BusinessObject))
            {
                return false;
            }
            string theNote = null;
            // A lookup that throws is rethrown as the same ERAException that a null value
            // produces, so callers see one error for both cases.
            try
            {
                theNote = this.GetParameterValue("SuperbillNote");
            }
            catch (Exception)
            {
                throw new ERAException("Missing or invalid parameter SuperbillNote in action AddSuperbillNote.");
            }

            if (theNote == null)
            {
                throw new ERAException("Missing or invalid parameter SuperbillNote in action AddSuperbillNote.");
            }
            // The note is formatted once, before branching, so every superbill in the
            // transaction-set case receives identical text.
            theNote = ERAMsg.FormatMsg(theNote, BusinessObject);

            // Unlike the single-object branches below, this branch silently skips claims with no
            // superbill. A set with no headers or no claims still returns true having added
            // nothing.
            if (BusinessObject is ERATransactionSet)
            {
                ERATransactionSet era = (ERATransactionSet)BusinessObject;
                ERAClaimPaymentInfoFactory fact = new ERAClaimPaymentInfoFactory(era.Context);
                foreach (ERAHeader hdr in era.ERAHeaderERATransactionSet.GetReadOnlyList())
                {

                    // Claims are found by querying on each header's ERAHeaderUid; a null result is
                    // treated as no claims.
                    IEntityObjectList<ERAClaimPaymentInfo> claims = fact.Find("ERAHeaderUid = {0}", hdr.ERAHeaderUid);
                    if (claims != null)
                    {
                        foreach (ERAClaimPaymentInfo cpi in claims)
                        {
                            if (cpi.Superbill != null)
                            {
                                cpi.Superbill.AddSuperbillNote(theNote);
                            }
                        }
                    }
                }
                return true;
            }
            if (BusinessObject is ERAClaimPaymentInfo)
            {
                ERAClaimPaymentInfo cpi = (ERAClaimPaymentInfo)BusinessObject;
                if (cpi.Superbill == null)
                {
                    throw new ERAException("ERAClaimPaymentInfo has not been mapped to a Superbill.");
                }
                cpi.Superbill.AddSuperbillNote(theNote);
                return true;
            } 
            if (BusinessObject is ERAServicePaymentInfo)
            {
                ERAServicePaymentInfo spi = (ERAServicePaymentInfo)BusinessObject;
                // The null-conditional chain gives the same exception whether the parent claim is
                // missing or its superbill is unmapped.
                if (spi.ERAClaimPaymentInfo?.Superbill == null)
                {
                    throw new ERAException("ERAClaimPaymentInfo has not been mapped to a Superbill.");
                }
                spi.ERAClaimPaymentInfo.Superbill.AddSuperbillNote(theNote);
                return true;
            } 
            if (BusinessObject is ERAServiceAdjustment)
            {
                ERAServiceAdjustment saj = (ERAServiceAdjustment)BusinessObject;
                // The two-level null-conditional chain means a missing service payment, a missing
                // claim or an unmapped superbill all raise the same ERAException.
                if (saj.ERAServicePaymentInfo?.ERAClaimPaymentInfo?.Superbill == null)
                {
                    throw new ERAException("ERAClaimPaymentInfo has not been mapped to a Superbill.");
                }
                saj.ERAServicePaymentInfo.ERAClaimPaymentInfo.Superbill.AddSuperbillNote(theNote);
                return true;
            }
            if (BusinessObject is ERAServiceAmount)
            {
                ERAServiceAmount sam = (ERAServiceAmount)BusinessObject;
                if (sam.ERAServicePaymentInfo?.ERAClaimPaymentInfo?.Superbill == null)
                {
                    throw new ERAException("ERAClaimPaymentInfo has not been mapped to a Superbill.");
                }
                sam.ERAServicePaymentInfo.ERAClaimPaymentInfo.Superbill.AddSuperbillNote(theNote);
                return true;
            }

            throw new ERAException(@"AddSuperbillNote action can only act on a Superbill, Procedure, Transaction, or Service Amount business object.");
        }
    }
}
