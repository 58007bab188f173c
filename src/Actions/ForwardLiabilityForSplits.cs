#region using


#endregion

namespace cyviRix.Framework.eRARules.Actions
{
	class ForwardLiabilityForSplits:ActionBase
	{
		public ForwardLiabilityForSplits()
			: base(false)
		{
		}

		/// <summary>
		/// Same flag as ForwardLiability with OnLastSplit set: 3 is bits 1 and 2.
		/// </summary>
		public override bool Execute(object BusinessObject)
		{
			//Start forward liability processing.  Set flag in eRAContext.  This action can be placed
			//at 835 or Service Level.
			int fl = 3;

			_eraContext.flag["_CLP_ForwardLiability"] = fl.ToString();
			return true;
		}
	}
}
