/*
 * Raises an ERAException whose text is the ErrorText parameter with placeholders filled in from
 * the business object.
 */
using System;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Actions
{
    internal class ErrorAction : ActionBase
    {
        public ErrorAction()
            : base(true)
        {
        }

        /// <summary>
        /// Never returns true: it returns false when validation fails and otherwise always throws.
        /// </summary>
        public override bool Execute(object BusinessObject)
        {
            if(!ValidateDataObject(BusinessObject))
            {
                return false;
            }

			String msg = this.GetParameterValue("ErrorText");
			if (msg != null)
			{
				msg = ERAMsg.FormatMsg(msg, BusinessObject);
			}
            throw new ERAException(msg == null ? "Missing parameter ErrorText in ErrorAction." : msg);
        }
    }
}
