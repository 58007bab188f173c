using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>The balances of a superbill procedure (a view): of all liability owners, and of the insurances.</summary>
	[PrimaryKey("SuperbillProcedureUid")]
	public partial class AR_ViewSuperbillProcedureAggregate : EntityObject
	{
		public Guid SuperbillProcedureUid => Get<Guid>();
		public decimal LiabilityBalance => Get<decimal>();
		public decimal AssignedLiabilityBalance => Get<decimal>();
	}

	public class AR_ViewSuperbillProcedureAggregateFactory : ObjectFactory<AR_ViewSuperbillProcedureAggregate> { public AR_ViewSuperbillProcedureAggregateFactory(ObjectContext context) : base(context) { } }
}
