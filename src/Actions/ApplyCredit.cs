/*
 * Runs the shared credit action with allAdjustments true, so service adjustments count every prior
 * adjustment entry on the procedure.
 */
namespace cyviRix.Framework.eRARules.Actions
{
    internal class ApplyCredit : ApplyCreditInternal
    {
        public ApplyCredit()
            : base()
        {
        }

        public override bool Execute(object BusinessObject)
        {
            return Execute(BusinessObject, true);
        }
    }
}
