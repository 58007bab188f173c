using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>The part of a transaction set's total paid by one payer, and the deposit it is posted to.</summary>
	public partial class ERATransactionSetDeposit : EntityObject
	{
		public Guid ERATransactionSetUid { get => Get<Guid>(); set => Set(value); }
		public Guid DepositUid { get => Get<Guid>(); set => Set(value); }
		public Guid PayerUid { get => Get<Guid>(); set => Set(value); }
		public decimal MonetaryAmount { get => Get<decimal>(); set => Set(value); }
	}

	public class ERATransactionSetDepositFactory : ObjectFactory<ERATransactionSetDeposit> { public ERATransactionSetDepositFactory(ObjectContext context) : base(context) { } }
}
