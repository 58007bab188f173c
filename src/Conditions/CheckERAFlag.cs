/*
 * Tests a shared context flag: the "ERA Key" and "ERA Value" parameters are expanded against the
 * business object, and an equal stored string gives true.
 */
using System;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Conditions
{
	internal class CheckERAFlag : ConditionBase
	{

        public CheckERAFlag() : base(false) { }

		public override bool Evaluate(object BusinessObject)
		{
			if (!ValidateDataObject(BusinessObject))
				return false;

			string key = null;
            string val = null;

			try 
			{
				key = GetParameterValue("ERA Key");    
				// An empty key gives false before anything is formatted.
				if (key == "") return false;
				key = ERAMsg.FormatMsg(key, BusinessObject);				
				val = GetParameterValue("ERA Value");
				val = ERAMsg.FormatMsg(val, BusinessObject);				
				if (_eraContext.flag.ContainsKey(key))
				{
					if((string)_eraContext.flag[key] == val)
						return true;
				}
			}
			catch (Exception) 
			{
				throw new ERAException("Missing or invalid value for ERA Flag.");
			}
            return false;
		}

	}
}
