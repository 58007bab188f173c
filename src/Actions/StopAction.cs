
/*
 * Runs the object check, ignores its result and always returns false.
 */
namespace cyviRix.Framework.eRARules.Actions
{
    class StopAction : ActionBase
    {
        public StopAction() : base(true) { }

        public override bool Execute(object BusinessObject)
        {
            ValidateDataObject(BusinessObject);
            return false;
        }
    }
}
