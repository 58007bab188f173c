using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>Computed values of a superbill (a view): the plan of the insurance it is billed to.</summary>
	[PrimaryKey("SuperbillUid")]
	public partial class SuperbillAggregate : EntityObject
	{
		public Guid CurrentInsurancePlanUid => Get<Guid>();
	}
}
