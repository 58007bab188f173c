/*
 * Maps one transaction set of a functional group: check data, payer and payee addresses, a rule
 * status, and its headers and deposit splits. The address properties create a missing Address on
 * first read, so even a read can add objects to the context.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An 835 transaction set (ST..SE): one check or EFT of one payer.</summary>
	public partial class ERATransactionSet : EntityObject
	{
		public Guid ERATransactionSetUid => Get<Guid>();
		public Guid ERAFunctionalGroupUid { get => Get<Guid>(); set => Set(value); }
		public int RuleStatus { get => Get<int>(); set => Set(value); }
		/// <summary>
		/// Reads the same RuleStatus column as int?, which lets callers see a status that was never
		/// set.
		/// </summary>
		public int? RuleStatusNull => Get<int?>("RuleStatus");
		public string ReferenceID => Get<string>();
		public DateTime CheckIssueDate => Get<DateTime>();
		public string PayerID => Get<string>();
		public string PayerName => Get<string>();
		public decimal TotalMonetaryAmount => Get<decimal>();
		public DateTime LastModifiedDate => Get<DateTime>();
		public Address PayerAddress => GetAddress("PayerAddressUid");
		public Address PayeeAddress => GetAddress("PayeeAddressUid");
		public ObjectRelation<ERAHeader> ERAHeaderERATransactionSet => GetRelation<ERAHeader>("ERATransactionSetUid");
		/// <summary>
		/// The deposit splits of this set, each row holding the part paid by one payer.
		/// </summary>
		public ObjectRelation<ERATransactionSetDeposit> ERATransactionSetDepositERATransactionSet => GetRelation<ERATransactionSetDeposit>("ERATransactionSetUid");

		/// <summary>The address the foreign key points at; a new one when there is none yet.</summary>
		Address GetAddress(string foreignKey)
		{
			// If no Address is related, a new one is created in this context and linked through
			// the foreign key. So PayerAddress and PayeeAddress never return null, but a first
			// read on a set without an address adds that new object.
			Address address = GetRelated<Address>(foreignKey);
			if (address == null)
				SetRelated(foreignKey, address = new AddressFactory(Context).CreateObject());
			return address;
		}
	}

	public class ERATransactionSetFactory : ObjectFactory<ERATransactionSet> { public ERATransactionSetFactory(ObjectContext context) : base(context) { } }
}
