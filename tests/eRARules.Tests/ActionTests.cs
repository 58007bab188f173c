/*
 * Tests the rule actions end to end on a database created for each test instance. The constructor
 * imports the sample 835 through the message queue, then opens the context ctx that every helper
 * and fact shares. The helpers find the imported set, claims, service lines, adjustments and
 * amounts. Run applies a rule, looked up by name, to one of those objects and returns its result.
 * Most facts run the Deposit rule and save first, because payment actions need a deposit. They
 * then run more rules, save, and check balances, deposits, ledgers and flags.
 */
using System;
using System.IO;
using System.Linq;
using cyviRix.Framework.Context;
using cyviRix.Framework.eRARules.JobTask;
using cyviRix.Framework.eRARules.Processor;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;
using Neo.Core;
using Neo.Framework;
using Xunit;

namespace eRARules.Tests
{
	/// <summary>Each action run by its rule (Data/actions.sql) through ListPrmRule.ApplyRule on the imported sample 835.
	/// SB1001 bills 99213 (da..1, 150: paid 80, CO-45 50, PR-2 20, B6 100) and 85025 (da..2, 60: paid 40, CO-45 20, B6 40);
	/// SB1002 bills 99213 (da..3, 150: paid 110, CO-45 40) with a claim-level PR-2 of 10. The check is 220.</summary>
	public class ActionTests
	{
		/// <summary>
		/// Builds a key such as da000000-0000-0000-0000-000000000001 from a two-character hex
		/// prefix and a number. n must be 0 to 9: a larger number makes the last group longer than
		/// twelve hex digits, and the Guid constructor throws FormatException.
		/// </summary>
		static Guid Uid(string prefix, int n) => new Guid(prefix + "000000-0000-0000-0000-00000000000" + n);
		/// <summary>
		/// Runs for every test instance, and xUnit makes a new instance for each fact, so each fact
		/// gets the connection string from its own TestDb.Create call.
		/// </summary>
		readonly string cs = TestDb.Create("practice.sql", "actions.sql");
		readonly ObjectContext ctx;

		/// <summary>
		/// The message and its queue row are saved before ConsumeMessage, so the raw 835 the queued
		/// row points to is in the database. The import context is then disposed and ctx is opened
		/// anew, so the facts start from what the import stored.
		/// </summary>
		public ActionTests()
		{
			using (var c = new ObjectContext(cs))
			{
				HL7Message message = new HL7MessageFactory(c).CreateObject();
				message.RawMessage = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "sample.835"));
				MessagesToConsume queued = new MessagesToConsumeFactory(c).CreateObject();
				queued.HL7MessageUid = message.HL7MessageUid;
				c.SaveChanges();
				new ERAProcessorXYZ().ConsumeMessage(c, new MessageXmlDefinitionFactory(c).FindFirst("Name = {0}", "ERA"), queued);
			}
			ctx = new ObjectContext(cs);
		}

		/// <summary>
		/// Single throws unless the database holds exactly one transaction set.
		/// </summary>
		ERATransactionSet Set => new ERATransactionSetFactory(ctx).FindAllObjects().Single();
		ERAClaimPaymentInfo Claim(int n) => new ERAClaimPaymentInfoFactory(ctx).FindFirst("ClaimSubmitterID = {0}", "SB100" + n);
		/// <summary>
		/// Lines are found by the superbill procedure they were mapped to at import, so Line(3) is
		/// SB1002's only line.
		/// </summary>
		ERAServicePaymentInfo Line(int n) => new ERAServicePaymentInfoFactory(ctx).FindFirst("SuperbillProcedureUid = {0}", Uid("da", n));
		/// <summary>
		/// In the sample each line has one CO adjustment, its CO-45.
		/// </summary>
		ERAServiceAdjustment Cas(int n) => Line(n).ERAServiceAdjustmentERAServicePaymentInfo.FindFirst("GroupCode = {0}", "CO");
		ERAServiceAmount B6(int n) => Line(n).ERAServiceAmountERAServicePaymentInfo.FindFirst("QualifierCode = {0}", "B6");
		/// <summary>
		/// When no era is passed, every call builds a new ERAContext on a sibling context, so flags
		/// from one run are not kept for the next. Facts that need to read flags pass their own
		/// context. The Stop rule shows that ApplyRule can return false rather than throw.
		/// </summary>
		bool Run(string rule, object bo, ERAContext era = null) =>
			new ListPrmRuleFactory(ctx).FindFirst("Name = {0}", rule).ApplyRule(bo, era ?? new ERAContext(ctx.CreateSiblingContext()));
		/// <summary>
		/// Every fact saves before it reads a balance.
		/// </summary>
		decimal Balance(int n) => new AR_ViewSuperbillProcedureAggregateFactory(ctx).FindFirst("SuperbillProcedureUid = {0}", Uid("da", n)).LiabilityBalance;
		static decimal Unapplied(Deposit d) => -d.AR_LedgerDetailDeposit.Sum(l => l.Amount);

		/// <summary>
		/// values must alternate a string property name and its value: a non-string name fails the
		/// cast, and a name without a value runs past the array. The row is created only in ctx;
		/// the caller saves it.
		/// </summary>
		void Row<T>(Guid uid, params object[] values) where T : EntityObject
		{
			T row = new ObjectFactory<T>(ctx).CreateObject(uid);
			for (int i = 0; i < values.Length; i += 2)
				row.SetProperty((string)values[i], values[i + 1]);
		}

		/// <summary>
		/// Pay fails with an ERAException until a deposit exists (see
		/// ControlActionsAndMissingSetup), so facts that post payments call this first. The deposit
		/// is saved before the later rules run.
		/// </summary>
		void Deposit()
		{
			Assert.True(Run("Deposit", Set));
			ctx.SaveChanges();
		}

		[Fact]
		public void DepositsPostTheirPaymentAndANonCashPaymentDrawsOnTheAdjustmentDeposit()
		{
			Deposit();
			// A second Deposit run also succeeds. The two deposits checked further on show that it
			// made no second check deposit.
			Assert.True(Run("Deposit", Set));
			// SB1001's second insurance is another payer with a deposit on the set: the claim still goes to the first, Acme
			Row<InsurancePlan>(Uid("d4", 9), "InsuranceCarrierUid", Uid("d3", 9));
			Row<PersonInsurancePlan>(Uid("d5", 9), "PersonUid", Uid("d1", 1), "InsurancePlanUid", Uid("d4", 9));
			Row<AccountInsurance>(Uid("d7", 9), "AccountPeriodUid", Uid("d6", 1), "PersonInsurancePlanUid", Uid("d5", 9), "DisplayOrder", 2);
			// The new payer's deposit row points at the set's current deposit, so the set now has
			// two payers.
			Row<ERATransactionSetDeposit>(Guid.NewGuid(), "ERATransactionSetUid", Set.ERATransactionSetUid, "PayerUid", Uid("d3", 9), "DepositUid", Set.GetProperty("DepositUid"));
			ctx.SaveChanges();
			// AdjDeposit makes a deposit of 110, equal to the sample's CO-45 amounts 50 + 20 + 40,
			// under payment type a4..2.
			Assert.True(Run("AdjDeposit", Set));
			ctx.SaveChanges();
			// Ordering by amount puts the 220 check deposit first and the 110 adjustment deposit
			// second. Comparing with a two-element array also proves there is no third deposit.
			var deposits = new DepositFactory(ctx).FindAllObjects().OrderByDescending(d => d.Amount).ToList();
			Assert.Equal(new[] { (220m, SystemGuid.PaymentTypeCheckUid), (110m, Uid("a4", 2)) }, deposits.Select(d => (d.Amount, d.PaymentTypeUid)));
			// Both deposits name the first payer, d3..1, even though the set now has a second
			// payer. Both sit in a batch named for today, with a deposit date 20 days later.
			Assert.All(deposits, d => Assert.Equal(("CHK1001", Uid("d3", 1), DateTime.Today.ToString("yyyyMMdd") + "ERA", DateTime.Today.AddDays(20)),
				(d.ReferenceNumber, d.WhoPaidInsuranceCarrierUid, d.ARBatch.Name, (DateTime)d.DepositDate)));
			Assert.Equal(new[] { -220m, -110m }, deposits.Select(d => d.AR_LedgerDetailDeposit.FindFirst("IsCredit = {0}", true).Amount));
			Assert.Equal(deposits[0].DepositUid, Set.GetProperty("DepositUid"));

			Assert.True(Run("NonCash", Line(1)));
			ctx.SaveChanges();
			Assert.Equal((100m, 220m, 60m), (Balance(1), Unapplied(deposits[0]), Unapplied(deposits[1])));
			AR_Transaction t = Claim(1).Transaction;
			// The claim's transaction is referenced by check number plus claim ID and is credited
			// to liability against the adjustment deposit. Its ledger carries the CO-45 reason.
			Assert.Equal(("CHK1001-SB1001", deposits[1].DepositUid, 1), (t.ReferenceNumber, t.DepositUid, t.creditToLiability));
			AR_Ledger ledger = new AR_LedgerDetailFactory(ctx).FindObject(Line(1).LedgerDetailUid).Ledger;
			Assert.Equal((t.TransactionUid, SystemGuid.ERA_ReasonCode_45, "CO-45"), (ledger.TransactionUid, ledger.ReasonERACodeUid, ledger.CodeNote));

			// the check's deposit voided (with its payment ledger) is made again
			deposits[0].SetProperty("Void", true);
			// The void flag and the voiding ledger are left unsaved when the Deposit rule runs.
			// Afterwards the set's link for the first payer points at a deposit other than the
			// voided one.
			Row<AR_Ledger>(Guid.NewGuid(), "VoidLedgerUid", deposits[0].AR_LedgerDetailDeposit.FindFirst("IsCredit = {0}", true).LedgerUid);
			Assert.True(Run("Deposit", Set));
			Assert.NotEqual(deposits[0].DepositUid, Set.ERATransactionSetDepositERATransactionSet.FindFirst("PayerUid = {0}", Uid("d3", 1)).DepositUid);
		}

		[Fact]
		public void ARulesRunPostsTheERAAndForwardsWhatIsLeftToThePatient()
		{
			// The import leaves RuleStatus at 3 (see ImportTests). Here the set is saved at 0
			// before the job, and reads 2 afterwards.
			Set.RuleStatus = 0;
			ctx.SaveChanges();
			// The job gets only a DBContext on the same database, so its results are read through
			// the new context c, not ctx.
			new eRARulesController().StartJob(null, new DBContext(cs), null);
			var c = new ObjectContext(cs);
			Assert.Equal(2, new ERATransactionSetFactory(c).FindAllObjects().Single().RuleStatus);
			Assert.Equal(0m, Unapplied(new DepositFactory(c).FindAllObjects().Single()));
			var superbills = new SuperbillFactory(c).FindAllObjects().OrderBy(s => s.ExternalID);
			// Each superbill ends as pending patient payment, with the patient share left and
			// nothing left for insurance. For SB1001 that share is the line-level PR-2 of 20; for
			// SB1002 it is the claim-level PR-2 of 10.
			Assert.Equal(new[] { (SystemGuid.ListSuperbillStatus_Pending_Patient_Payment, 20m, 0m), (SystemGuid.ListSuperbillStatus_Pending_Patient_Payment, 10m, 0m) },
				superbills.Select(s => (s.SuperbillStatusUid, s.PatientBalance, s.InsuranceBalance)));
			Assert.Contains("ERA CHK1001 changed status from Pending Insurance to Pending Patient Payment", new SuperbillNoteFactory(c).FindAllObjects().Select(n => n.Note));
		}

		[Fact]
		public void PaymentsAndAdjustmentsLowerTheProcedureBalances()
		{
			Deposit();
			Assert.True(Run("SimplePay", Line(1)));
			Assert.True(Run("Contractual", Cas(1)));
			Assert.True(Run("ContractualOnly", B6(1)));
			Assert.True(Run("ContractualOnly", B6(2)));
			Assert.True(Run("Pay", Line(2)));
			ctx.SaveChanges();
			// 150 - 80 - 50 (billed less allowed 100; the B6 contractual adds nothing more) and 60 - 20 - 40
			Assert.Equal((20m, 0m), (Balance(1), Balance(2)));
			// 220 - 80 - 40 = 100 of the check stays unapplied, so the contractual adjustments
			// took nothing from it.
			Assert.Equal(100m, Unapplied(new DepositFactory(ctx).FindAllObjects().Single()));
			AR_RelLedgerDetailModifier allowed = new AR_LedgerDetailFactory(ctx).FindObject(Uid("dc", 1)).AR_RelLedgerDetailModifierLedgerDetail;
			Assert.Equal((100m, 100m), (allowed.OriginalAmountAllowed, allowed.ActualAmountAllowed));
			Assert.Equal(3, new AR_LedgerFactory(ctx).Find("EntryType = {0} AND GroupERACodeUid = {1}", AR_Ledger.EntryTypes.Adjustment, SystemGuid.ERA_GroupCode_CO).Count);
		}

		[Fact]
		public void ClaimLevelCreditsSpreadTheRestOfTheClaimPaymentByInsuranceBalance()
		{
			Deposit();
			Assert.True(Run("Pay", Line(1)));
			// the rest of the claim's 120 (40) over the balances left, 70 and 60
			Assert.True(Run("ClaimCredit", Cas(2)));
			// ClaimCreditSB posts SB1002's claim payment of 100 against its one procedure.
			Assert.True(Run("ClaimCreditSB", Claim(2)));
			// the claim-level PR-2 of 10 credits -10
			Assert.True(Run("ClaimCreditByCode", Claim(2)));
			ctx.SaveChanges();
			Assert.Equal((150m - 80 - 21.54m, 60m - 18.46m, 150m - 100 + 10), (Balance(1), Balance(2), Balance(3)));
			Assert.Equal(Uid("da", 2), new AR_LedgerDetailFactory(ctx).FindObject(Line(2).LedgerDetailUid).SuperbillProcedureUid);
		}

		[Fact]
		public void COBActionsCopyTheAdjustmentsOfTheClaimAndTheLine()
		{
			Deposit();
			Assert.True(Run("COBLine", Cas(1)));
			Assert.True(Run("COBClaim", Claim(2)));
			ctx.SaveChanges();
			COBClaimDetail detail = new COBClaimDetailFactory(ctx).FindFirst("SuperbillUid = {0}", Uid("d8", 1));
			Assert.Equal(("PCN1001", (short)1), (detail.ICN, detail.InsuranceOrder));
			COBLineAdjustments line = new COBLineAdjustmentsFactory(ctx).FindAllObjects().Single();
			Assert.Equal((-50m, 1m, detail.COBClaimDetailUid, Uid("da", 1), Claim(1).TransactionUid), (line.Amount, line.Quantity, line.COBClaimDetailUid, line.SuperbillProcedureUid, line.TransactionUid));
			COBClaimAdjustments claim = new COBClaimAdjustmentsFactory(ctx).FindAllObjects().Single();
			Assert.Equal((10m, Uid("f1", 1)), (claim.Amount, claim.GroupCodeERACodeUid));
			// COBClaim also made a detail for superbill d8..2, and its first MOA remark code is
			// stored as null.
			Assert.True(new COBClaimDetailFactory(ctx).FindFirst("SuperbillUid = {0}", Uid("d8", 2)).IsDBNullValue("MOARemarkCode1Uid"));
		}

		[Fact]
		public void AllowedAmountsGoToTheFeeScheduleAndTheCharge()
		{
			// an amount that is not B6 sets no allowed amount
			B6(2).SetProperty("QualiferCodeERACodeUid", SystemGuid.ERA_GroupCode_CO);
			// This run's result is not asserted. The single fee row and the null allowed amount on
			// dc..2 below show that it wrote nothing.
			Run("ProcAllowed", B6(2));
			// Allowed writes the B6 amount of 100 to the fee schedule, and ProcAllowed writes it
			// to ledger detail dc..1.
			Assert.True(Run("Allowed", B6(1)));
			Assert.True(Run("ProcAllowed", B6(1)));
			ctx.SaveChanges();
			Assert.Equal(100m, new ObjectFactory<FeeScheduleFee>(ctx).FindAllObjects().Single().Fee);
			Assert.Equal((100m, null), (new AR_LedgerDetailFactory(ctx).FindObject(Uid("dc", 1)).AmountAllowedNull, new AR_LedgerDetailFactory(ctx).FindObject(Uid("dc", 2)).AmountAllowedNull));
		}

		[Fact]
		public void StatusActionsSetTheFlagsAndReviewChangesTheStatusThenStops()
		{
			// One ERAContext is shared by these runs, so each action's flags can be read after it
			// runs.
			var era = new ERAContext(ctx.CreateSiblingContext());
			Assert.True(Run("Status", Line(1), era));
			Assert.Equal((SystemGuid.ListSuperbillStatus_ERA_Claim_Rejected.ToString(), "ERA CHK1001 changed status from Pending Insurance to ERA Claim Rejected"),
				(era.flag["_CLP_SetSuperbillStatus_"], era.flag["_CLP_SetSuperbillStatusNote"]));
			// The forward rules run in turn, and the flag is read right after each one, giving 13,
			// 3 and 5. A run that returned false would put null in its place.
			Assert.Equal(new[] { "13", "3", "5" }, new[] { "Forward", "ForwardSplits", "ForwardComplete" }.Select(r => Run(r, Claim(1), era) ? (string)era.flag["_CLP_ForwardLiability"] : null));
			// Review throws its message, but its status change and note are in ERAErrorContext.
			// That context is saved here and then read through a new context.
			Assert.Equal("Review SB1001", Assert.Throws<ERAException>(() => Run("Review", Claim(1), era)).Message);
			era.ERAErrorContext.SaveChanges();
			var c = new ObjectContext(cs);
			Assert.Equal(SystemGuid.ListSuperbillStatus_Insurance_Action, new SuperbillFactory(c).FindObject(Uid("d8", 1)).SuperbillStatusUid);
			// The note is marked as a system note and is the only superbill note.
			Assert.Equal(("Review SB1001", true), new SuperbillNoteFactory(c).FindAllObjects().Select(n => (n.Note, n.IsSystem)).Single());
		}

		[Fact]
		public void NoteAndMessageActionsWriteToTheSuperbillTheTransactionAndTheERA()
		{
			Deposit();
			Assert.True(Run("Note", Set));
			Assert.True(Run("DepositNote", Line(1)));
			Assert.True(Run("ClaimError", Claim(1)));
			Assert.True(Run("SendError", Claim(1)));
			Assert.True(Run("RemitMsg", Line(1)));
			ctx.SaveChanges();
			// Distinct collapses the superbill notes, so every note written carries the same payer
			// text.
			Assert.Equal(new[] { "Paid by ACME HEALTH PLAN" }, new SuperbillNoteFactory(ctx).FindAllObjects().Select(n => n.Note).Distinct());
			Assert.Equal("\n\nClaim SB1001", Claim(1).Transaction.Notes);
			Guid deposit = new DepositFactory(ctx).FindAllObjects().Single().DepositUid;
			// A missing deposit is compared as Guid.Empty through ?. and ??. One error names the
			// deposit and no payer; the other names payer d3..1 and no deposit.
			Assert.Equal(new[] { ("Call the payer", Guid.Empty, deposit), ("Check claim SB1001", Uid("d3", 1), Guid.Empty) },
				new SuperbillClaimErrorFactory(ctx).FindAllObjects().Select(e => (e.Message, e.PayerUid, e.Deposit?.DepositUid ?? Guid.Empty)).OrderBy(e => e.Message));
			Assert.Equal("Line 99213", new ERAServicePaymentInfoErrorFactory(ctx).FindAllObjects().Single().ErrorText);
		}

		[Fact]
		public void ControlActionsAndMissingSetup()
		{
			// Unlike Run's default, this ERAContext wraps ctx itself, and the flag set by the Flag
			// rule is read back from it.
			var era = new ERAContext(ctx);
			Assert.True(Run("Flag", Set, era));
			Assert.Equal("False", era.flag["_SVC_AllowUnmatched_"]);
			// The Stop rule makes ApplyRule return false rather than throw.
			Assert.False(Run("Stop", Set));
			Assert.Equal("Claim SB1001 needs review", Assert.Throws<ERAException>(() => Run("Error", Claim(1))).Message);
			Assert.Equal("Missing or invalid parameter TransactionType in action ApplyCredit.", Assert.Throws<ERAException>(() => Run("NoType", Line(1))).Message);
			// Pay runs here before any Deposit run, so the set has no deposit yet.
			Assert.Equal("No Deposit record has been created yet for the ERATransactionSet.", Assert.Throws<ERAException>(() => Run("Pay", Line(1))).Message);
			// A new service line that is linked to no superbill procedure cannot be paid at the
			// allowed amount.
			Assert.Equal("Service Payment Information( not associated with a superbill procedure.",
				Assert.Throws<ERAException>(() => Run("PayAllowed", new ERAServicePaymentInfoFactory(ctx).CreateObject())).Message);
			// Both statuses are saved as not allowed on posted superbills before Status and Review
			// run against them.
			foreach (Guid status in new[] { SystemGuid.ListSuperbillStatus_ERA_Claim_Rejected, SystemGuid.ListSuperbillStatus_Insurance_Action })
				new ListSuperbillStatusFactory(ctx).FindObject(status).SetProperty("AllowPosted", false);
			ctx.SaveChanges();
			Assert.Equal("A posted superbill cannot be set to a status of ERA Claim Rejected.", Assert.Throws<ERAException>(() => Run("Status", Line(1))).Message);
			Assert.Equal("A posted superbill cannot be set to a status of Insurance Action.", Assert.Throws<ERAException>(() => Run("Review", Claim(1))).Message);
		}
	}
}
