/*
 * Imports the sample 835 into a fresh database in each test's constructor, runs the rules job or
 * the batch process, then reads back the rule statuses, errors, notes and superbill fields that
 * were saved. xUnit creates a new instance for each test, so the field initializer gives every
 * test its own database. Assertions read through a new ObjectContext, which shows the saved data
 * rather than objects cached in ctx.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using cyviRix.Framework.Context;
using cyviRix.Framework.eRARules.JobTask;
using cyviRix.Framework.eRARules.Processor;
using cyviRix.FrameworkBO.Interfaces;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Xunit;

namespace eRARules.Tests
{
	/// <summary>The rules job (J3) and the ERA batch process (J4) on the sample 835 imported from the vault, with the payer's
	/// rules of Data/rules.sql: deposit, forward each claim, and an error for SB1002's line at the Procedure level (J3 only).</summary>
	public class RulesTests
	{
		/// <summary>
		/// Field initializers run before the constructor body, so the database exists before Import
		/// uses it.
		/// </summary>
		readonly string cs = TestDb.Create("practice.sql", "rules.sql");
		readonly ObjectContext ctx;

		public RulesTests()
		{
			Import(cs);
			// Created after Import, so ctx is opened on a database that already holds the imported
			// transaction set.
			ctx = new ObjectContext(cs);
		}

		internal static void Import(string cs)
		{
			using var c = new ObjectContext(cs);
			TransmissionData td = new TransmissionDataFactory(c).CreateObject();
			td.DataContent = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "sample.835"));
			// Saved before ImportERAFile, which reads the row by its uid through its own
			// DBContext.
			c.SaveChanges();
			Assert.True(new ERADralanoVaultProcessor().ImportERAFile(new DBContext(cs), td.TransmissionDataUid.ToString(), Guid.Empty, false));
		}

		/// <summary>
		/// Single throws unless exactly one transaction set exists, so every caller also checks
		/// that the import made one set.
		/// </summary>
		static ERATransactionSet Set(ObjectContext c) => new ERATransactionSetFactory(c).FindAllObjects().Single();
		/// <summary>
		/// Sorting by ClaimSubmitterID keeps array positions stable, so { 2, -1 } ties each status
		/// to a fixed claim.
		/// </summary>
		static int[] ClaimStatuses(ObjectContext c) => new ERAClaimPaymentInfoFactory(c).FindAllObjects().OrderBy(x => x.ClaimSubmitterID).Select(x => x.RuleStatus).ToArray();
		/// <summary>
		/// Sorted by ExternalID so that tuples compare against superbills by position.
		/// </summary>
		static Superbill[] Superbills(ObjectContext c) => new SuperbillFactory(c).FindAllObjects().OrderBy(s => s.ExternalID).ToArray();

		[Fact]
		public void RulesJobForwardsTheClaimsAndRecordsTheRuleThatThrows()
		{
			var job = new eRARulesController();
			job.StartJob(null, new DBContext(cs), null);
			// One transaction set done, two of two claim payments reached, and the set list
			// emptied once the run ends.
			Assert.Equal((1, 2, 2, 0), (job.Index, job.cpiIndex, job.cpiTotal, job.TransactionSetList.Count));

			using var c = new ObjectContext(cs);
			Assert.Equal(2, Set(c).RuleStatus);
			Assert.Equal(new[] { 2, -1 }, ClaimStatuses(c));
			Assert.Equal("Rule Review: Line 99213 of SB1002 needs review", new ERAServicePaymentInfoErrorFactory(c).FindAllObjects().Single().ErrorText);
			Assert.Equal(new[] { (2, 2), (1, 0) }, Superbills(c).Select(s => (s.ActiveInsuranceLiabilityOwner.Value, s.CurrentCarrierOverride)));
		}

		void RunBatch()
		{
			// The batch process is found by the transaction set's uid, so the import must create
			// it under that same key.
			BatchProcess bp = new BatchProcessFactory(ctx).FindObject(Set(ctx).ERATransactionSetUid);
			// The handler class is created from the HandlerTypeName string of the batch process
			// type, so Type.GetType must be able to resolve that name here.
			object handler = Activator.CreateInstance(Type.GetType((string)new ListBatchProcessTypeFactory(ctx).FindObject(bp.BatchProcessTypeUid).GetProperty("HandlerTypeName")));
			var handlers = (IBatchProcessHandlers)handler;
			((IGenerateBatchProcessDetailHandlers)handler).GenerateBatchProcessDetail(bp, Guid.Empty, CancellationToken.None);
			Assert.Equal(BatchProcess.Statuss.OnHold, bp.Status);
			handlers.SetStatusAfterDetailGeneration(bp);
			Assert.All(new BatchProcessDetailFactory(ctx).Find("BatchProcessUid = {0}", bp.BatchProcessUid), d => Assert.True(handlers.GenerateDetailInfo(d)));
			handlers.CompletedDetailGeneration(bp);
			ctx.SaveChanges();
		}

		[Fact]
		public void BatchProcessRunsTheHeaderRulesThenEachDetail()
		{
			RunBatch();
			using var c = new ObjectContext(cs);
			Assert.Equal(2, Set(c).RuleStatus);
			Assert.Equal(new[] { 2, 2 }, ClaimStatuses(c));
			Assert.Equal(new[] { (SystemGuid.ListSuperbillStatus_Pending_Insurance, 2), (SystemGuid.ListSuperbillStatus_Pending_Patient_Payment, 0) },
				Superbills(c).Select(s => (s.SuperbillStatusUid, s.ActiveInsuranceLiabilityOwner.Value)));
			Assert.Contains("ERA CHK1001 changed status from Pending Insurance to Pending Patient Payment", new SuperbillNoteFactory(c).FindAllObjects().Select(n => n.Note));
		}

		[Fact]
		public void BatchProcessKeepsAClaimInErrorAndSkipsTheHeaderRulesOfAProcessedSet()
		{
			// the Review rule at the service line level, which the batch process runs: SB1002's claim ends in error
			new ListPrmRuleFactory(ctx).FindObject(new Guid("e2000000-0000-0000-0000-000000000003")).SetProperty("PrmRuleLevelUid", new Guid("10000201-0000-0000-0000-000000000003"));
			ctx.SaveChanges();
			RunBatch();
			Assert.Equal(new[] { 2, -1 }, ClaimStatuses(new ObjectContext(cs)));
			// a second run does not apply the header's rules again: one note of the check on each superbill
			RunBatch();
			Assert.Equal(2, new SuperbillNoteFactory(new ObjectContext(cs)).Find("Note = {0}", "Check CHK1001").Count);
		}

		[Theory]
		[InlineData(false, "No deposit has been mapped.  Check for valid superbills for this ERA Reference ID (CHK1001).")]
		[InlineData(true, "ERA Payer ID (ACME HEALTH PLAN) has not been mapped to any Insurance Payer's ERA Payer ID or has been mapped to multiple Rule Groups.")]
		public void RulesJobMarksASetThatFailsValidationInError(bool hasDeposit, string error)
		{
			// With a deposit, clearing the carrier's rule group triggers the mapping error;
			// without one, deleting the deposit triggers the deposit error.
			if (hasDeposit) new InsuranceCarrierFactory(ctx).FindObject(new Guid("d3000000-0000-0000-0000-000000000001")).SetProperty("PrmRuleGroupUid", null);
			else Set(ctx).ERATransactionSetDepositERATransactionSet.Single().Delete();
			ctx.SaveChanges();
			new eRARulesController().StartJob(null, new DBContext(cs), null);

			using var c = new ObjectContext(cs);
			// The whole set ends at -1 with exactly one set-level error row.
			Assert.Equal(-1, Set(c).RuleStatus);
			Assert.Equal(error, new ERATransactionSetErrorFactory(c).FindAllObjects().Single().ErrorText);
		}
	}
}
