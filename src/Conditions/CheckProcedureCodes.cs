/*
 * Decides whether any service line carries one of the procedures listed by GUID in
 * "ProcedureCodes". A transaction set fans out over every header, claim and service line, and a
 * claim fans out over its service lines. Service adjustments and amounts climb to their service
 * line, so matching happens only in the service-line branch. Any other type throws ERAException.
 */
using System;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;


namespace cyviRix.Framework.eRARules.Conditions
{
	internal class CheckProcedureCodes : ConditionBase
	{
        public CheckProcedureCodes() : base(false) { }

		#region IConditionComposite Members

		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

            if (BusinessObject is ERATransactionSet)
            {
				foreach(ERAHeader hdr in ((ERATransactionSet) BusinessObject).ERAHeaderERATransactionSet.GetReadOnlyList())
					foreach (ERAClaimPaymentInfo cpi in hdr.ERAClaimPaymentInfoERAHeader.GetReadOnlyList())
						if (Evaluate(cpi))
							return true;

                return false;
            }

			if (BusinessObject is ERAClaimPaymentInfo) 
			{
				foreach (ERAServicePaymentInfo spi in ((ERAClaimPaymentInfo) BusinessObject).ERAServicePaymentInfoERAClaimPaymentInfo.GetReadOnlyList())
				{
					if (this.Evaluate(spi))
						return true;
				}					

				return false;
			}

			if (BusinessObject is ERAServicePaymentInfo)
			{
				ERAServicePaymentInfo spi = (ERAServicePaymentInfo) BusinessObject;
				// The parameter is read only once a service line is reached. A transaction set or
				// claim with no service lines returns false without reading it.
				string codes = this.GetParameterValue("ProcedureCodes");
				if (codes == null)
					throw new ERAException("Check Procedure Codes condition must have a valid procedure code.");

                ListProcedureFactory procedureFactory = new ListProcedureFactory(spi.Context);
				foreach (string codeGuidString in codes.Split(',')) 
				{
					Guid codeGuid = new Guid(codeGuidString);

                    ListProcedure procedure = procedureFactory.FindObject(codeGuid);
					// Only the stored code is trimmed: "99213 " matches a procedure whose Code is
					// "99213". Unknown GUIDs are passed over.
					if (procedure != null && procedure.Code == spi.ProcedureCode.Trim())
						return true;
				}


				return false;
			}

			if (BusinessObject is ERAServiceAdjustment)
            {
                ERAServiceAdjustment sa = (ERAServiceAdjustment)BusinessObject;
                return this.Evaluate(sa.ERAServicePaymentInfo);
            } 

			if (BusinessObject is ERAServiceAmount)
			{
                ERAServiceAmount sa = (ERAServiceAmount)BusinessObject;
                return this.Evaluate(sa.ERAServicePaymentInfo);
			}

			throw new ERAException("CheckProcedureCodes condition can only be evaluated against an ERA business object.");
		}
		#endregion
	}
}
