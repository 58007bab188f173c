/*
 * Exposes payment types only as entities keyed by PaymentTypeUid; Deposit refers to one by that
 * uid.
 */
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A payment type (check ...).</summary>
	[PrimaryKey("PaymentTypeUid")]
	public partial class ListPaymentType : EntityObject
	{
	}

	public class ListPaymentTypeFactory : ObjectFactory<ListPaymentType> { public ListPaymentTypeFactory(ObjectContext context) : base(context) { } }
}
