/*
 * Holds one error text recorded against an ERAServiceAdjustment;
 * ERAException.SaveErrorAsBusinessObject builds the type name from the object's class name plus
 * "Error" and creates it reflectively.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An error rules processing recorded on a ERAServiceAdjustment.</summary>
	public partial class ERAServiceAdjustmentError : EntityObject
	{
		public Guid ERAServiceAdjustmentUid { get => Get<Guid>(); set => Set(value); }
		/// <summary>
		/// Holds the exception message, prefixed "Rule &lt;name&gt;: " when UpdateContext recorded
		/// the failing rule.
		/// </summary>
		public string ErrorText { get => Get<string>(); set => Set(value); }
	}

	public class ERAServiceAdjustmentErrorFactory : ObjectFactory<ERAServiceAdjustmentError> { public ERAServiceAdjustmentErrorFactory(ObjectContext context) : base(context) { } }
}
