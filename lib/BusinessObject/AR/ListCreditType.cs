using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A credit type (insurance payment, contractual adjustment, transfer ...) and its transaction type.</summary>
	[PrimaryKey("CreditTypeUid")]
	public partial class ListCreditType : EntityObject
	{
		public Guid TransactionTypeUid => Get<Guid>();
	}

	public class ListCreditTypeFactory : ObjectFactory<ListCreditType> { public ListCreditTypeFactory(ObjectContext context) : base(context) { } }
}
