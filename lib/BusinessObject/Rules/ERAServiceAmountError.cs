/*
 * Holds one error text recorded against an ERAServiceAmount, created by
 * ERAException.SaveErrorAsBusinessObject from the failing object's class name.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An error rules processing recorded on a ERAServiceAmount.</summary>
	public partial class ERAServiceAmountError : EntityObject
	{
		/// <summary>
		/// Set by name from the failing object's own ERAServiceAmountUid property, so both names
		/// must match.
		/// </summary>
		public Guid ERAServiceAmountUid { get => Get<Guid>(); set => Set(value); }
		public string ErrorText { get => Get<string>(); set => Set(value); }
	}

	public class ERAServiceAmountErrorFactory : ObjectFactory<ERAServiceAmountError> { public ERAServiceAmountErrorFactory(ObjectContext context) : base(context) { } }
}
