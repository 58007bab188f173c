/*
 * Builds a bit mask of forward-liability options from the action's parameters. It stores the mask
 * as a decimal string under "_CLP_ForwardLiability" in the shared eRA context flags, together with
 * the raw ProhibitWhenUserDefined value.
 */
#region using

using cyviRix.Prm.BusinessObject.Exceptions;
using System;

#endregion

namespace cyviRix.Framework.eRARules.Actions
{
	/// <summary>
	/// IERAAction ForwardLiability implementation
	/// </summary>
	class ForwardLiability:ActionBase
	{
		public ForwardLiability():base(false)
		{		
		}

		public override bool Execute(object BusinessObject)
		{
			//Start forward liability processing.  Set flag in eRAContext.  This action can be placed
			//at 835 or Service Level.
			int fl = 1;

			try
			{
				String bl = GetParameterValue("OnLastSplit");
				if (!string.IsNullOrEmpty(bl) && bl.ToLower() == "true")
				{
					fl |= 2;
				}

				String ucf = GetParameterValue("CheckForComplete");
				if (!string.IsNullOrEmpty(ucf) && ucf.ToLower() == "true")
				{
					fl |= 4;
				}

				String hap = GetParameterValue("HandledAllProcs");
				if (!string.IsNullOrEmpty(hap) && hap.ToLower() == "true")
					fl |= 8;

				_eraContext.flag["ProhibitWhenUserDefined"] = GetParameterValue("ProhibitWhenUserDefined");
			}
			catch(Exception)
			{
                throw new ERAException("Missing or invalid parameter in action ForwardLiability.");
			}

			// The mask is written only after every parameter read succeeds, because any exception
			// inside the try block is rethrown as an ERAException first.
			_eraContext.flag["_CLP_ForwardLiability"] = fl.ToString();
			return true;
		}
	}
}
