using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>Computed values of a superbill (a view): the plan of the insurance it is billed to.</summary>
	[PrimaryKey("SuperbillUid")]
	public partial class SuperbillAggregate : EntityObject
	{
		public Guid CurrentInsurancePlanUid => Get<Guid>();
	}

	public class SuperbillAggregateFactory : ObjectFactory<SuperbillAggregate> { public SuperbillAggregateFactory(ObjectContext context) : base(context) { } }
}
