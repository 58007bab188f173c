using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A claim error recorded on a superbill, for a payer or a deposit.</summary>
	public partial class SuperbillClaimError : EntityObject
	{
		public Guid SuperbillUid { get => Get<Guid>(); set => Set(value); }
		public Guid PayerUid { get => Get<Guid>(); set => Set(value); }
		public Deposit Deposit { get => GetRelated<Deposit>("DepositUid"); set => SetRelated("DepositUid", value); }
		public string Message { get => Get<string>(); set => Set(value); }
	}

	public class SuperbillClaimErrorFactory : ObjectFactory<SuperbillClaimError> { public SuperbillClaimErrorFactory(ObjectContext context) : base(context) { } }
}
