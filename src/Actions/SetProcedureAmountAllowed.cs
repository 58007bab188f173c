
/*
 * Wraps a fresh SetAmountAllowed: Init derives the amount, which is written onto the primary
 * charge's allowed amount; any failure returns false.
 */
namespace cyviRix.Framework.eRARules.Actions
{
    class SetProcedureAmountAllowed : ActionBase
    {
        public SetProcedureAmountAllowed() : base(false) { }

        public override bool Execute(object BusinessObject)
        {
            SetAmountAllowed set_allowed = new SetAmountAllowed();
            if (!set_allowed.Init(BusinessObject))
                return false;

            if (set_allowed.SetProcedureAmountAllowed())
                return true;

            return false;
        }
    }
}
