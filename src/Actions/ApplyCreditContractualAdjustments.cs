/*
 * Runs the shared credit action with allAdjustments false, so service adjustments compare only
 * against the procedure's prior contractual adjustments.
 */
namespace cyviRix.Framework.eRARules.Actions
{
    internal class ApplyCreditContractualAdjustments : ApplyCreditInternal
    {
        public ApplyCreditContractualAdjustments()
            : base()
        {
            
        }

        public override bool Execute(object BusinessObject)
        {
            return Execute(BusinessObject, false);
        }
    }
}
