using System;
using System.Collections.Generic;
using System.Linq;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A claim: the procedures of a visit, billed to the insurances of an account period. Its balances are sums of
	/// its procedures' ledger details, those added in this context included.</summary>
	public partial class Superbill : EntityObject
	{
		public Guid SuperbillUid => Get<Guid>();
		public Guid PatientUid => Get<Guid>();
		public string ExternalID => Get<string>();
		public DateTime ServiceDateStart => Get<DateTime>();
		public Guid SuperbillStatusUid { get => Get<Guid>(); set => Set(value); }
		public int CurrentCarrierOverride { get => Get<int>(); set => Set(value); }
		public ListSuperbillStatus SuperbillStatus => GetRelated<ListSuperbillStatus>("SuperbillStatusUid");
		public AccountPeriod CurrentAccountPeriod => GetRelated<AccountPeriod>("AccountPeriodUid");
		public SuperbillAggregate SuperbillAggregateSuperbill => GetRelated<SuperbillAggregate>("SuperbillUid");
		public ObjectRelation<SuperbillProcedure> SuperbillProcedureSuperbill => GetRelation<SuperbillProcedure>("SuperbillUid");

		IEnumerable<AR_LedgerDetail> Details() => SuperbillProcedureSuperbill.SelectMany(p => p.AR_LedgerDetailSuperbillProcedure);
		public decimal InsuranceBalance => Details().Where(d => d.LiabilityOwner > 0).Sum(d => d.Amount);
		public decimal PatientBalance => Details().Where(d => d.LiabilityOwner == 0).Sum(d => d.Amount);
		/// <summary>Charges less payments and adjustments; below zero means overpaid.</summary>
		public decimal BalanceAll => Details().Sum(d => d.Amount);
		/// <summary>The first insurance (by display order) holding an open balance, else 0 (the patient).</summary>
		public int? ActiveInsuranceLiabilityOwner =>
			Details().GroupBy(d => d.LiabilityOwner).Where(g => g.Key > 0 && g.Sum(d => d.Amount) != 0).Min(g => (int?)g.Key) ?? 0;
		/// <summary>True while none of the superbill's charges is posted to the ledger.</summary>
		public bool IsBatchUpdateable() => !Details().Any();

		/// <summary>The latest fee-schedule period of the current insurance plan that starts by the service date.</summary>
		public FeeSchedulePeriod AmountAllowedSchedulePeriod => new FeeSchedulePeriodFactory(Context).Find("InsurancePlanUid = {0} AND StartDate <= {1}",
			SuperbillAggregateSuperbill?.CurrentInsurancePlanUid, ServiceDateStart).OrderByDescending(p => p.StartDate).FirstOrDefault();

		/// <summary>Moves liabilityOwner on to the next insurance while a balance is left, else to the patient (0), and returns the
		/// status that goes with that: Pending Insurance, Pending Patient Payment, Complete or Overpaid.</summary>
		public ListSuperbillStatus CalculateNextSuperbillStatus(ref int? liabilityOwner)
		{
			decimal balance = BalanceAll;
			int owner = liabilityOwner ?? 0;
			AccountInsurance next = balance > 0 && owner > 0 ? CurrentAccountPeriod?.GetOrderedInsuranceList().FirstOrDefault(i => i.DisplayOrder > owner) : null;
			liabilityOwner = next?.DisplayOrder ?? 0;
			return new ListSuperbillStatusFactory(Context).FindObject(next != null ? SystemGuid.ListSuperbillStatus_Pending_Insurance
				: balance > 0 ? SystemGuid.ListSuperbillStatus_Pending_Patient_Payment
				: balance < 0 ? SystemGuid.ListSuperbillStatus_Overpaid : SystemGuid.ListSuperbillStatus_Complete);
		}

		/// <summary>Adds a note to the superbill, in the superbill's context; the note type is not kept.</summary>
		public void AddSuperbillNote(string note, Guid? noteTypeUid = null, bool isSystem = false)
		{
			SuperbillNote n = new SuperbillNoteFactory(Context).CreateObject();
			n.SuperbillUid = SuperbillUid;
			n.Note = note;
			n.IsSystem = isSystem;
		}

		public SuperbillClaimError AddMessageClaimError(string message)
		{
			SuperbillClaimError e = new SuperbillClaimErrorFactory(Context).CreateObject();
			e.SuperbillUid = SuperbillUid;
			e.Message = message;
			return e;
		}

		public void AddClaimError(Guid payerUid, string message) => AddMessageClaimError(message).PayerUid = payerUid;
	}

	public class SuperbillFactory : ObjectFactory<Superbill> { public SuperbillFactory(ObjectContext context) : base(context) { } }
}
