/*
 * Tests each rule condition by building a one-off rule around it and applying that rule to one
 * object of the imported sample 835. Holds adds the rule, its one condition with parameters
 * written as XML, and a StopAction to ctx without saving them, then negates ApplyRule's result.
 * Every fact shares the ERAContext era on ctx, so flags a fact sets are seen by its conditions.
 * Changes a fact makes in memory to the sample objects are also seen by the conditions it applies
 * afterwards.
 */
using System;
using System.Linq;
using System.Security;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Exceptions;
using Neo.Core;
using Xunit;

namespace eRARules.Tests
{
	/// <summary>Every condition (J8) run by a rule through ListPrmRule.ApplyRule on the imported sample 835: the rule has the
	/// condition with its parameter XML and a StopAction, so ApplyRule gives false exactly when the condition holds.</summary>
	public class ConditionTests
	{
		readonly string cs = TestDb.Create("practice.sql", "rules.sql");
		readonly ObjectContext ctx;
		readonly ERAContext era;
		/// <summary>
		/// A new random GUID string, used as a code or payer that matches nothing in the data.
		/// </summary>
		readonly string other = Guid.NewGuid().ToString();

		public ConditionTests()
		{
			// Import runs before ctx is opened, so ctx reads the stored ERA.
			// PayerFlagAndDepositConditions calls Import again to add a second set.
			RulesTests.Import(cs);
			ctx = new ObjectContext(cs);
			era = new ERAContext(ctx);
		}

		/// <summary>
		/// Returns the key as a string because it goes into parameter XML; Line parses it back. n
		/// must be a single digit.
		/// </summary>
		static string Uid(string prefix, int n) => prefix + "000000-0000-0000-0000-00000000000" + n;
		/// <summary>
		/// Uses First rather than Single because a second Import adds another transaction set. The
		/// query sets no order, so which set comes first is not fixed.
		/// </summary>
		ERATransactionSet Set => new ERATransactionSetFactory(ctx).FindAllObjects().First();
		ERAClaimPaymentInfo Claim(int n) => new ERAClaimPaymentInfoFactory(ctx).FindFirst("ClaimSubmitterID = {0}", "SB100" + n);
		ERAServicePaymentInfo Line(int n) => new ERAServicePaymentInfoFactory(ctx).FindFirst("SuperbillProcedureUid = {0}", Guid.Parse(Uid("da", n)));
		ERAServiceAdjustment Cas(int n, string group) => Line(n).ERAServiceAdjustmentERAServicePaymentInfo.FindFirst("GroupCode = {0}", group);
		/// <summary>
		/// Indexing throws when the line has no service amounts.
		/// </summary>
		ERAServiceAmount Amt(int n) => Line(n).ERAServiceAmountERAServicePaymentInfo.GetReadOnlyList()[0];
		string Code(string type, string code) => new ListERACodeFactory(ctx).FindFirst("Type = {0} AND Code = {1}", type, code).ERACodeUid.ToString();

		/// <summary>
		/// Parameters come as name, value pairs. For example, Holds(x, "CheckPLB", "ERAPLBCode",
		/// "a,b") gives &lt;Parameters&gt;&lt;Parameter Name="ERAPLBCode"
		/// Value="a,b"/&gt;&lt;/Parameters&gt;. An unpaired trailing name is dropped by the integer
		/// halving, and no pairs give an empty &lt;Parameters&gt;&lt;/Parameters&gt;.
		/// </summary>
		bool Holds(object bo, string condition, params string[] p)
		{
			Guid id = Guid.NewGuid();
			// Each call adds another rule under a fresh key to ctx, and neither the rule nor its
			// condition and action is saved.
			var rule = new ListPrmRuleFactory(ctx).CreateObject(id);
			var c = new ListPrmConditionFactory(ctx).CreateObject();
			c.SetProperty("ListPrmRuleUid", id);
			c.SetProperty("TypeName", "cyviRix.Framework.eRARules.Conditions." + condition);
			c.SetProperty("XmlParameters", "<Parameters>" + string.Concat(Enumerable.Range(0, p.Length / 2)
				.Select(i => $"<Parameter Name=\"{p[2 * i]}\" Value=\"{SecurityElement.Escape(p[2 * i + 1])}\"/>")) + "</Parameters>");
			var a = new ListPrmActionFactory(ctx).CreateObject();
			a.SetProperty("ListPrmRuleUid", id);
			a.SetProperty("TypeName", "cyviRix.Framework.eRARules.Actions.StopAction");
			return !rule.ApplyRule(bo, era);
		}

		[Fact]
		public void AdjustmentAndAmountCodeConditions()
		{
			string co = Code("group", "CO"), pr = Code("group", "PR"), r2 = Code("reason", "2");
			Assert.True(Holds(Set, "CheckGroupCodes", "ERAGroupCode", co));
			Assert.False(Holds(Line(2), "CheckGroupCodes", "ERAGroupCode", pr));
			Assert.True(Holds(Cas(1, "PR"), "CheckReasonCodes", "ERAReasonCode", r2));
			Assert.False(Holds(Claim(1), "CheckReasonCodes", "ERAReasonCode", r2));
			Assert.True(Holds(Line(3), "CheckClaimGroupCode", "ERAGroupCode", pr));
			Assert.False(Holds(Claim(1), "CheckClaimGroupCode", "ERAGroupCode", pr));
			Assert.True(Holds(Set, "CheckClaimReasonCode", "ERAReasonCode", r2));
			Assert.False(Holds(Cas(1, "CO"), "CheckClaimReasonCode", "ERAReasonCode", r2));
			Assert.True(Holds(Amt(1), "AmountQualifierCodes", "ERAServiceAmountQualifier", Code("service amount qualifer", "B6")));
			Assert.False(Holds(Amt(1), "AmountQualifierCodes", "ERAServiceAmountQualifier", other));
		}

		[Fact]
		public void StatusRemarkProcedureAndPLBCodeConditions()
		{
			string n130 = Code("remark", "N130"), status1 = Uid("e5", 1);
			// status1 is a status code key that matches both through claim 2's adjustment and
			// through claim 2 itself.
			Assert.True(Holds(Cas(2, "CO"), "ClaimStatusCodes", "ERA835ClaimStatusCode", status1));
			Assert.False(Holds(Claim(2), "ClaimStatusCodes", "ERA835ClaimStatusCode", other));
			Assert.True(Holds(Claim(2), "ERA835ClaimStatusCodes", "ERA835ClaimStatusCode", status1));
			Assert.False(Holds(Line(1), "ERA835ClaimStatusCodes", "ERA835ClaimStatusCode", other));
			Assert.True(Holds(Claim(1), "LQRemarkCodes", "ERARemarkCode", n130));
			Assert.False(Holds(Line(2), "LQRemarkCodes", "ERARemarkCode", n130));
			Assert.True(Holds(Line(1), "RemarkCodes", "ERARemarkCode", n130));
			Assert.False(Holds(Claim(2), "RemarkCodes", "ERARemarkCode", n130));
			Assert.False(Holds(Amt(3), "MOARemarkCodes", "ERARemarkCode", n130));
			Claim(2).SetProperty("MOARemarkCode2", "N130");
			Assert.True(Holds(Amt(3), "MOARemarkCodes", "ERARemarkCode", n130));
			// Procedure d9..2 is billed only on claim 1.
			Assert.True(Holds(Claim(1), "CheckProcedureCodes", "ProcedureCodes", Uid("d9", 2)));
			Assert.False(Holds(Claim(2), "CheckProcedureCodes", "ProcedureCodes", Uid("d9", 2)));

			// A new WO code and a PLB adjustment on the set with reason WO, both unsaved. The
			// condition holds when the second code of the comma-separated list matches, even
			// though the first matches nothing.
			ListERACode wo = new ListERACodeFactory(ctx).CreateObject();
			wo.Code = "WO";
			ERAProviderAdjustment plb = new ERAProviderAdjustmentFactory(ctx).CreateObject();
			plb.ERATransactionSetUid = Set.ERATransactionSetUid;
			plb.SetProperty("ReasonCode1", "WO");
			Assert.True(Holds(Claim(1), "CheckPLB", "ERAPLBCode", other + "," + wo.ERACodeUid));
			Assert.False(Holds(Set, "CheckPLB", "ERAPLBCode", other));
			// Without an ERAPLBCode parameter the condition throws rather than failing.
			Assert.Equal("Check PLB must have a PLB code.", Assert.Throws<ERAException>(() => Holds(Set, "CheckPLB")).Message);
		}

		[Fact]
		public void AmountConditions()
		{
			Assert.True(Holds(Claim(1), "VerifySuperbillMonetaryAmount"));
			Assert.False(Holds(Cas(3, "CO"), "VerifySuperbillMonetaryAmount"));
			// A new, empty adjustment counts as a zero payment; claim 1, paid 120, does not.
			Assert.True(Holds(new ERAServiceAdjustmentFactory(ctx).CreateObject(), "IsZeroPayment"));
			Assert.False(Holds(Claim(1), "IsZeroPayment"));
			Assert.False(Holds(Line(2), "ZeroPayment"));
			Line(2).SetProperty("ProviderPaidAmount", -5m);
			Assert.True(Holds(Line(2), "ZeroPayment"));
			Assert.True(Holds(Set, "HasSVCInfo"));
			Assert.False(Holds(new ERAClaimPaymentInfoFactory(ctx).CreateObject(), "HasSVCInfo"));
			// The amounts compare equal only once ledger detail dc..1's actual allowed amount
			// matches the B6 amount of 100. They differ again once the amount's qualifier is
			// changed from B6 to the CO group code.
			Assert.False(Holds(Amt(1), "CompareAllowedAmounts"));
			new AR_LedgerDetailFactory(ctx).FindObject(Guid.Parse(Uid("dc", 1))).ActualAmountAllowedNull = 100;
			Assert.True(Holds(Amt(1), "CompareAllowedAmounts"));
			Amt(1).SetProperty("QualiferCodeERACodeUid", Guid.Parse(Code("group", "CO")));
			Assert.False(Holds(Amt(1), "CompareAllowedAmounts"));
			Assert.True(Holds(Line(1), "PrimaryTransaction"));
			Claim(1).SetProperty("ClaimStatusCode", "2");
			Assert.False(Holds(Line(1), "PrimaryTransaction"));
		}

		[Fact]
		public void PayerFlagAndDepositConditions()
		{
			Assert.True(Holds(Cas(1, "CO"), "CheckPayers", "Payer", Uid("d3", 1)));
			Assert.False(Holds(Set, "CheckPayers", "Payer", other));
			era.flag["Reviewed"] = "SB1001";
			// {ClaimSubmitterID} in the value is filled from the object the rule runs on, so the
			// flag Reviewed = SB1001 matches claim 1 but not claim 2.
			Assert.True(Holds(Claim(1), "CheckERAFlag", "ERA Key", "Reviewed", "ERA Value", "{ClaimSubmitterID}"));
			Assert.False(Holds(Claim(2), "CheckERAFlag", "ERA Key", "Reviewed", "ERA Value", "{ClaimSubmitterID}"));

			// Read once, because Set may return the other set after the second Import.
			ERATransactionSet set = Set;
			Assert.False(Holds(Line(1), "DepositsApplied"));
			// DepositsApplied holds once the set's only deposit link names a deposit, here a new
			// unsaved one.
			set.ERATransactionSetDepositERATransactionSet.Single().DepositUid = new DepositFactory(ctx).CreateObject().DepositUid;
			Assert.True(Holds(Line(1), "DepositsApplied"));

			// The facts below show ERAApplied holding only after the other imported set with the
			// same reference ID gets a deposit.
			Assert.False(Holds(set, "ERAApplied", "ReferenceID", "True"));
			RulesTests.Import(cs);
			// Writes a random DepositUid to the first deposit link the filter finds, through a
			// context of its own that is saved and disposed.
			void Deposited(string filter)
			{
				using var c = new ObjectContext(cs);
				new ERATransactionSetDepositFactory(c).FindFirst(filter, set.ERATransactionSetUid).DepositUid = Guid.NewGuid();
				c.SaveChanges();
			}
			// only the set itself deposited: the matching set is not applied
			Deposited("ERATransactionSetUid = {0}");
			Assert.False(Holds(set, "ERAApplied", "ReferenceID", "True"));
			Deposited("ERATransactionSetUid != {0}");
			// PayerName adds a payer name match, which the re-imported set also meets.
			Assert.True(Holds(set, "ERAApplied", "ReferenceID", "True", "PayerName", "true"));
		}

		[Fact]
		public void ExpressionCondition()
		{
			// Claim 1 has status 1 and pays 120. Claim 2 pays 100, which is not more than 100, so
			// the && fails.
			Assert.True(Holds(Claim(1), "Expression", "Expression", "ClaimStatusCode == \"1\" && ClaimPaymentAmount > 100"));
			Assert.False(Holds(Claim(2), "Expression", "Expression", "ClaimStatusCode == \"1\" && ClaimPaymentAmount > 100"));
			// An unknown field in the expression is reported as an ERAException that carries the
			// parse error.
			Assert.StartsWith("Evaluate condition has parse exception of ", Assert.Throws<ERAException>(() => Holds(Claim(1), "Expression", "Expression", "NoSuch > 1")).Message);
		}
	}
}
