/*
 * Maps a fee-schedule period and finds a procedure's fee within it.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A fee-schedule period of an insurance plan, from StartDate on.</summary>
	public partial class FeeSchedulePeriod : EntityObject
	{
		public DateTime StartDate => Get<DateTime>();
		/// <summary>
		/// Searches only this period's FeeScheduleFee rows for the first one with a matching
		/// ProcedureUid. It returns FindFirst's result directly, so the caller must handle a miss.
		/// </summary>
		public FeeScheduleFee GetProcedureFeeScheduleFee(Guid procedureUid) => GetRelation<FeeScheduleFee>("FeeSchedulePeriodUid").FindFirst("ProcedureUid = {0}", procedureUid);
	}

	public class FeeSchedulePeriodFactory : ObjectFactory<FeeSchedulePeriod> { public FeeSchedulePeriodFactory(ObjectContext context) : base(context) { } }
}
