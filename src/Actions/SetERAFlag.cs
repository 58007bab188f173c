/*
 * Stores a key and a value, both formatted against the current object, in the shared ERA context
 * flag dictionary. An empty formatted key returns false without storing anything. Any exception
 * while reading or formatting becomes an ERAException, and a key that already exists is
 * overwritten.
 */
using System;
using cyviRix.Prm.BusinessObject.Exceptions;

namespace cyviRix.Framework.eRARules.Actions
{
    class SetERAFlag : ActionBase
    {
        public SetERAFlag() : base(false) { }

        public override bool Execute(object BusinessObject)
        {
            if (!ValidateDataObject(BusinessObject))
                return false;

            String Key = null;
            String Value = null;

            try
            {
                Key = GetParameterValue("ERA Key");
                Key = ERAMsg.FormatMsg(Key, BusinessObject);
                if (Key == "")
                    return false;

                Value = GetParameterValue("ERA Value");
                Value = ERAMsg.FormatMsg(Value, BusinessObject);
                _eraContext.flag[Key] = Value;
            }
            catch (System.Exception)
            {
                throw new ERAException("Missing or invalid parameter for action SetERA flag.");
            }

            return true;
        }
    }
}
