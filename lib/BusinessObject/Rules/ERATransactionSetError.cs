/*
 * Holds one error text recorded against an ERATransactionSet, created by
 * ERAException.SaveErrorAsBusinessObject in the context it is given.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An error rules processing recorded on a ERATransactionSet.</summary>
	public partial class ERATransactionSetError : EntityObject
	{
		/// <summary>
		/// Copied by name from the set's ERATransactionSetUid; renaming either side breaks that
		/// lookup.
		/// </summary>
		public Guid ERATransactionSetUid { get => Get<Guid>(); set => Set(value); }
		public string ErrorText { get => Get<string>(); set => Set(value); }
	}

	public class ERATransactionSetErrorFactory : ObjectFactory<ERATransactionSetError> { public ERATransactionSetErrorFactory(ObjectContext context) : base(context) { } }
}
