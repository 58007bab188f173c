/*
 * Maps an ERA header row. It belongs to one transaction set through ERATransactionSetUid and owns
 * the claim payment rows whose ERAHeaderUid points back at it.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A header number (loop 2000, LX) of a transaction set.</summary>
	public partial class ERAHeader : EntityObject
	{
		public Guid ERAHeaderUid => Get<Guid>();
		public Guid ERATransactionSetUid { get => Get<Guid>(); set => Set(value); }
		public ERATransactionSet ERATransactionSet => GetRelated<ERATransactionSet>("ERATransactionSetUid");
		public string AssignedNumber => Get<string>();
		/// <summary>
		/// Read through the related transaction set rather than stored here, so it is null when
		/// that relation finds no set.
		/// </summary>
		public string ReferenceID => ERATransactionSet?.ReferenceID;
		public ObjectRelation<ERAClaimPaymentInfo> ERAClaimPaymentInfoERAHeader => GetRelation<ERAClaimPaymentInfo>("ERAHeaderUid");
	}

	public class ERAHeaderFactory : ObjectFactory<ERAHeader> { public ERAHeaderFactory(ObjectContext context) : base(context) { } }
}
