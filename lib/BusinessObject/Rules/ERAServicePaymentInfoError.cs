/*
 * Holds one error text recorded against an ERAServicePaymentInfo;
 * ERAException.SaveErrorAsBusinessObject creates it only when the failing rule object is an
 * ERAServicePaymentInfo.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An error rules processing recorded on a ERAServicePaymentInfo.</summary>
	public partial class ERAServicePaymentInfoError : EntityObject
	{
		public Guid ERAServicePaymentInfoUid { get => Get<Guid>(); set => Set(value); }
		/// <summary>
		/// Holds the bare message, or e.g. "Rule X: msg" when the rule name is known.
		/// </summary>
		public string ErrorText { get => Get<string>(); set => Set(value); }
	}

	public class ERAServicePaymentInfoErrorFactory : ObjectFactory<ERAServicePaymentInfoError> { public ERAServicePaymentInfoErrorFactory(ObjectContext context) : base(context) { } }
}
