/*
 * Holds one error text recorded against an ERAClaimPaymentInfo;
 * ERAException.SaveErrorAsBusinessObject finds this class by the name "ERAClaimPaymentInfo" +
 * "Error" in this namespace.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An error rules processing recorded on a ERAClaimPaymentInfo.</summary>
	public partial class ERAClaimPaymentInfoError : EntityObject
	{
		/// <summary>
		/// The class name, namespace and both property names must stay as they are, because the row
		/// is found and filled by those names.
		/// </summary>
		public Guid ERAClaimPaymentInfoUid { get => Get<Guid>(); set => Set(value); }
		public string ErrorText { get => Get<string>(); set => Set(value); }
	}

	public class ERAClaimPaymentInfoErrorFactory : ObjectFactory<ERAClaimPaymentInfoError> { public ERAClaimPaymentInfoErrorFactory(ObjectContext context) : base(context) { } }
}
