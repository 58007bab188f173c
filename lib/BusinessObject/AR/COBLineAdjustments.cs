/*
 * Stores one service-line coordination-of-benefits adjustment: the procedure it is on, the
 * deposit, the claim-level COBClaimDetail row, the group and reason codes, credit type, quantity
 * and amount, plus the AR transaction and notes.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A service-line adjustment copied from an ERA for coordination of benefits.</summary>
	public partial class COBLineAdjustments : EntityObject
	{
		/// <summary>
		/// This related procedure and SuperbillProcedureUid below use one column, so setting either
		/// changes what the other returns.
		/// </summary>
		public SuperbillProcedure SuperbillProcedure { get => GetRelated<SuperbillProcedure>("SuperbillProcedureUid"); set => SetRelated("SuperbillProcedureUid", value); }
		public Guid SuperbillProcedureUid { get => Get<Guid>(); set => Set(value); }
		public Guid DepositUid { get => Get<Guid>(); set => Set(value); }
		public Guid COBClaimDetailUid { get => Get<Guid>(); set => Set(value); }
		public Guid GroupCodeERACodeUid { get => Get<Guid>(); set => Set(value); }
		public Guid ReasonCodeERACodeUid { get => Get<Guid>(); set => Set(value); }
		public Guid CreditTypeUid { get => Get<Guid>(); set => Set(value); }
		public decimal Quantity { get => Get<decimal>(); set => Set(value); }
		public decimal Amount { get => Get<decimal>(); set => Set(value); }
		/// <summary>
		/// The AR transaction the adjustment belongs to, by uid only; no related object is exposed
		/// here.
		/// </summary>
		public Guid TransactionUid { get => Get<Guid>(); set => Set(value); }
		public string Notes { get => Get<string>(); set => Set(value); }
		public string StatementNote { get => Get<string>(); set => Set(value); }
	}

	public class COBLineAdjustmentsFactory : ObjectFactory<COBLineAdjustments> { public COBLineAdjustmentsFactory(ObjectContext context) : base(context) { } }
}
