#region using


#endregion

namespace cyviRix.Framework.eRARules.Actions
{
    /// <summary>
    /// IERAAction ForwardLiabilityAllowComplete implementation
    /// </summary>
    class ForwardLiabilityAllowComplete : ActionBase
    {
        public ForwardLiabilityAllowComplete()
            : base(false)
        {
        }

        /// <summary>
        /// Same flag as ForwardLiability with CheckForComplete set: 5 is bits 1 and 4, without
        /// OnLastSplit.
        /// </summary>
        public override bool Execute(object BusinessObject)
        {
            //Start forward liability processing.  Set flag in eRAContext.  This action can be placed
            //at 835 or Service Level.
            int fl = 5;

            _eraContext.flag["_CLP_ForwardLiability"] = fl.ToString();
            return true;
        }
    }
}
