/*
 * Checks whether a transaction set's provider-level adjustments carry any of the ERA codes listed
 * in "ERAPLBCode". Claims, service lines, service adjustments and service amounts climb through
 * their parents to the transaction set. A claim with no header gives false, and any other type,
 * including ERAHeader, throws ERAException. The transaction set branch loads its adjustments once.
 * It then tries each code GUID against each adjustment through CheckPLBCode and stops at the first
 * hit.
 */
using System;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;


namespace cyviRix.Framework.eRARules.Conditions
{
	internal class CheckPLB : ConditionBase
	{
        public CheckPLB() : base(false) { }

		/// <summary>
		/// Resolves the GUID to a ListERACode and compares its Code with ReasonCode1 through
		/// ReasonCode6 in turn. An unknown GUID, or a code found in no slot, gives false, and empty
		/// slots never match.
		/// </summary>
		protected bool CheckPLBCode(ERAProviderAdjustment plb, Guid codeGuid)
		{
            ListERACode erac = new ListERACodeFactory(plb.Context).FindObject(codeGuid);
			if (erac == null)
				return false;

			string reasoncode = plb.ReasonCode1;
			if (!string.IsNullOrEmpty(reasoncode) && reasoncode == erac.Code) 
				return true;

			reasoncode = plb.ReasonCode2;
			if (!string.IsNullOrEmpty(reasoncode) && reasoncode == erac.Code) 
				return true;

			reasoncode = plb.ReasonCode3;
			if (!string.IsNullOrEmpty(reasoncode) && reasoncode == erac.Code) 
				return true;

			reasoncode = plb.ReasonCode4;
			if (!string.IsNullOrEmpty(reasoncode) && reasoncode == erac.Code) 
				return true;

			reasoncode = plb.ReasonCode5;
			if (!string.IsNullOrEmpty(reasoncode) && reasoncode == erac.Code) 
				return true;

			reasoncode = plb.ReasonCode6;
			if (!string.IsNullOrEmpty(reasoncode) && reasoncode == erac.Code) 
				return true;

			return false;
		}

		#region IConditionComposite Members

		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			if(BusinessObject is ERAClaimPaymentInfo)
			{
				ERAHeader h = ((ERAClaimPaymentInfo)BusinessObject).ERAHeader;
				if (h == null)
					return false;

				return Evaluate(h.ERATransactionSet);
			}

			if (BusinessObject is ERAServicePaymentInfo)
				{
				ERAServicePaymentInfo spi = (ERAServicePaymentInfo) BusinessObject;
					return this.Evaluate(spi.ERAClaimPaymentInfo);
				}

			if (BusinessObject is ERAServiceAdjustment)
				{
				ERAServiceAdjustment sa = (ERAServiceAdjustment) BusinessObject;
					return this.Evaluate(sa.ERAServicePaymentInfo);
				}

			if (BusinessObject is ERAServiceAmount)
			{
                ERAServiceAmount amount = (ERAServiceAmount)BusinessObject;
				return this.Evaluate(amount.ERAServicePaymentInfo);
			}

			ERATransactionSet ts = null;
			if (BusinessObject is ERATransactionSet) 
			{
				ts = (ERATransactionSet) BusinessObject;
			}

			if (ts == null) 
				throw new ERAException("CheckPLB condition can only be evaluated against an ERA business object.");

			// "ERAPLBCode" holds comma-separated GUIDs, e.g. "g1,g2". A null value throws; empty
			// entries are skipped.
			string codes = this.GetParameterValue("ERAPLBCode");

			if (codes == null)
				throw new ERAException("Check PLB must have a PLB code.");

            Neo.Core.IEntityObjectList<ERAProviderAdjustment> plbs = new ERAProviderAdjustmentFactory(ts.Context).Find("ERATransactionSetUid = {0}", ts.ERATransactionSetUid);
			// With no stored adjustments for this transaction set the result is false, and the
			// GUID text is never parsed.
			if (plbs.Count <= 0)
				return false;

			// The order is code first, then adjustment. With "g1,g2" and three adjustments, g1 is
			// tried against all three before g2 is parsed.
			foreach (string codeGuidString in codes.Split(',', StringSplitOptions.RemoveEmptyEntries)) 
			{
				// Text that is not a GUID makes the Guid constructor throw FormatException, which
				// is not wrapped in ERAException.
				Guid codeGuid = new Guid(codeGuidString);
				if (codeGuid != Guid.Empty) 
				{
					foreach (ERAProviderAdjustment plb in plbs) 
					{
						if (CheckPLBCode(plb, codeGuid))
							return true;
					}
				}
			}

			return false;
		}
		#endregion
	}
}
