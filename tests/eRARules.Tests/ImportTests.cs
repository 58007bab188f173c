/*
 * Tests the 835 import in two stages: translating the raw text into parsed XML, and consuming that
 * message into ERA records mapped to the practice's superbills, procedures and payer. Translate
 * checks the message type and loads the translator's output, which is XML for good and bad input
 * alike. Consume and the vault facts each make their own database, store the input and run the
 * importer. They then read the results through a new context. Several facts change the sample text
 * with Replace to cover other inputs.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using cyviRix.Framework.Context;
using cyviRix.Framework.eRARules.Processor;
using cyviRix.Framework.eRARules.Translator;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Xunit;

namespace eRARules.Tests
{
	public class ImportTests
	{
		/// <summary>
		/// Read once from the test output's Data folder and never changed; facts pass changed
		/// copies made with Replace.
		/// </summary>
		static readonly string Sample = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "sample.835"));
		static readonly Guid Carrier = new Guid("d3000000-0000-0000-0000-000000000001");
		static Guid Uid(string prefix, int n) => new Guid(prefix + "000000-0000-0000-0000-00000000000" + n);

		/// <summary>
		/// parseError starts as null, stays null for a good message and is filled through ref when
		/// parsing fails. The output is loaded as XML in both cases.
		/// </summary>
		static XmlDocument Translate(string text, out string parseError)
		{
			parseError = null;
			var msg = new ERATranslator().Encode(null, text, ref parseError);
			Assert.Equal(("Receive", "ERA"), (msg.MessageEvent, msg.MessageType));
			var xml = new XmlDocument();
			xml.LoadXml(msg.Output);
			return xml;
		}

		/// <summary>Queues the 835 as the interface engine does and consumes it with the ERA definition.</summary>
		static ObjectContext Consume(string text)
		{
			// Makes a new database for each call, holding the practice data the import maps
			// against.
			string cs = TestDb.Create("practice.sql");
			using (var ctx = new ObjectContext(cs))
			{
				HL7Message message = new HL7MessageFactory(ctx).CreateObject();
				message.RawMessage = text;
				MessagesToConsume queued = new MessagesToConsumeFactory(ctx).CreateObject();
				queued.HL7MessageUid = message.HL7MessageUid;
				ctx.SaveChanges();
				new ERAProcessorXYZ().ConsumeMessage(ctx, new MessageXmlDefinitionFactory(ctx).FindFirst("Name = {0}", "ERA"), queued);
				// The status is read from the message object in this context, so ConsumeMessage
				// must update that object.
				Assert.Equal(HL7MessageStatus.Consumed, message.Status);
			}
			// The import context is disposed and a new context on the same database is returned;
			// the caller disposes it.
			return new ObjectContext(cs);
		}

		static IEntityObjectList<ERAClaimPaymentInfo> Claims(ObjectContext ctx)
		{
			var claims = new ERAClaimPaymentInfoFactory(ctx).FindAllObjects();
			// Sorted by ERAOrder, so index 0 is SB1001 and index 1 is SB1002, as in the sample.
			claims.Sort("ERAOrder");
			return claims;
		}

		[Fact]
		public void TranslateGivesTheParsedMessage()
		{
			XmlDocument xml = Translate(Sample, out string parseError);
			Assert.Null(parseError);
			// V reads one value by an XPath relative to the header loop.
			string V(string xpath) => xml.SelectSingleNode("/ISA/loopGS/loopHeader/" + xpath).InnerText;
			Assert.Equal("ACMEHP", xml.DocumentElement.GetAttribute("SenderID"));
			Assert.Equal(("CHK1001", "ACME HEALTH PLAN", "12345", "0001"), (V("TRN/TRN.2"), V("loop1000A/N1/N1.2"), V("loop1000A/REF/REF.2"), V("SE/SE.2")));
			Assert.Equal(2, xml.SelectNodes("//loop2000/loop2100").Count);
			Assert.Equal(2, xml.SelectNodes("//loop2100[CLP/CLP.1='SB1001']/loop2110").Count);
			// The second service line of the first claim is 85025, and the first line's second CAS
			// group is PR.
			Assert.Equal(("85025", "PR"), (V("loop2000/loop2100[1]/loop2110[2]/SVC/SVC.1/SVC.1.2"), V("loop2000/loop2100[1]/loop2110[1]/CAS[2]/CAS.1")));
			Assert.Equal(("SB1002", "ROE", "10"), (V("loop2000/loop2100[2]/CLP/CLP.1"), V("loop2000/loop2100[2]/NM1/NM1.3"), V("loop2000/loop2100[2]/CAS/CAS.3")));
		}

		[Fact]
		public void TranslateOfABadMessageGivesTheErrorXml()
		{
			// Keeps only the start of the sample and appends an 837 group, which the ERA parser
			// rejects at its second segment, BHT.
			string msg837 = Sample.Substring(0, 106) + "GS*HC*ACMEHP*SUNRISECLINIC*20261105*1200*101*X*005010X222A1~ST*837*0001~BHT*0019*00*1*20261105*1200*CH~SE*3*0001~GE*1*101~IEA*1*000000101~";
			XmlDocument xml = Translate(msg837, out string parseError);
			Assert.StartsWith("Parser error at segment number (2):BHT", parseError);
			// With this argument order, the check is that the error XML's message contains
			// parseError.
			Assert.Contains(parseError, xml.SelectSingleNode("/Error/Message").InnerText);
		}

		[Fact]
		public void TranslateAddsAMissingLX()
		{
			// Both claims are still found after the LX segment is removed.
			XmlDocument xml = Translate(Sample.Replace("LX*1~", ""), out string parseError);
			Assert.Null(parseError);
			Assert.Equal(2, xml.SelectNodes("//loop2000/loop2100").Count);
		}

		[Fact]
		public void ConsumeStoresTheERAAndMapsItToThePractice()
		{
			// SB1002's claim-level CAS with all six adjustments
			using ObjectContext ctx = Consume(Sample.Replace("CAS*PR*2*10~", "CAS*PR*2*10**1*1**3*1**4*1**5*1**6*1~"));
			// The replaced CAS gives reason and amount pairs with empty quantities: 2 of 10, then
			// 1, 3, 4, 5 and 6 of 1 each. Right after import the set's RuleStatus is 3.
			ERATransactionSet ts = new ERATransactionSetFactory(ctx).FindAllObjects().Single();
			Assert.Equal(("CHK1001", "12345", "ACME HEALTH PLAN", 220m, 3), (ts.ReferenceID, ts.PayerID, ts.PayerName, ts.TotalMonetaryAmount, ts.RuleStatus));
			Assert.Equal("SPRINGFIELD", ts.PayerAddress.GetProperty("City"));
			ERATransactionSetDeposit deposit = ts.ERATransactionSetDepositERATransactionSet.Single();
			// The check total of 220 goes to one deposit row, for carrier d3..1.
			Assert.Equal((Carrier, 220m), (deposit.PayerUid, deposit.MonetaryAmount));

			var claims = Claims(ctx);
			// Claims are mapped to superbills d8..1 and d8..2 and their patients, with payments of
			// 120 and 100.
			Assert.Equal(new[] { ("SB1001", 120m, Uid("d8", 1), Uid("d1", 1)), ("SB1002", 100m, Uid("d8", 2), Uid("d1", 2)) },
				claims.Select(c => (c.ClaimSubmitterID, c.ClaimPaymentAmount, c.SuperbillUid, c.PatientUid)));
			Assert.Equal(new[] { ("99213", 150m, Uid("da", 1)), ("85025", 60m, Uid("da", 2)), ("99213", 150m, Uid("da", 3)) },
				claims.SelectMany(c => c.ERAServicePaymentInfoERAClaimPaymentInfo.GetReadOnlyList())
					.Select(l => (l.ProcedureCode, l.BilledAmount, l.SuperbillProcedureUid)).OrderBy(l => l.SuperbillProcedureUid));

			ERAServicePaymentInfo visit = new ERAServicePaymentInfoFactory(ctx).FindFirst("SuperbillProcedureUid = {0}", Uid("da", 1));
			Assert.Equal(new DateTime(2026, 11, 2), (DateTime)visit.ServiceStartDate);
			// Ordered by group, CO-45 comes first, and its group and reason code keys are
			// resolved.
			var adjustments = visit.ERAServiceAdjustmentERAServicePaymentInfo.GetReadOnlyList().OrderBy(a => a.GroupCode).ToList();
			Assert.Equal(new[] { ("CO", "45", 50m), ("PR", "2", 20m) }, adjustments.Select(a => (a.GroupCode, a.ReasonCode, a.Amount)));
			Assert.Equal((SystemGuid.ERA_GroupCode_CO, SystemGuid.ERA_ReasonCode_45), (adjustments[0].GroupCodeERACodeUid, adjustments[0].ReasonCodeERACodeUid));
			ERAServiceAmount allowed = visit.ERAServiceAmountERAServicePaymentInfo.Single();
			Assert.Equal(("B6", 100m, "B6"), (allowed.QualifierCode, allowed.Amount, allowed.QualiferCodeERACode.Code));
			Assert.Equal("N130", visit.ERAHealthCareRemarkCodeERAServicePaymentInfo.Single().IndustryCode);
			// Sorted by reason code as strings, the six claim-level adjustments read 1 to 6, with
			// 10 for reason 2.
			Assert.Equal(new[] { ("1", 1m), ("2", 10m), ("3", 1m), ("4", 1m), ("5", 1m), ("6", 1m) },
				claims[1].ERAClaimAdjustmentERAClaimPaymentInfo.GetReadOnlyList().Select(a => ((string)a.GetProperty("ReasonCode"), a.Amount)).OrderBy(a => a.Item1));
		}

		[Fact]
		public void AClaimThatMatchesNoSuperbillStaysUnmapped()
		{
			using ObjectContext ctx = Consume(Sample.Replace("SB1002", "SB9999"));
			// The changed claim is second by ERAOrder. Since no superbill SB9999 exists, its
			// superbill and its line's procedure stay Guid.Empty.
			ERAClaimPaymentInfo claim = Claims(ctx)[1];
			Assert.Equal(Guid.Empty, claim.SuperbillUid);
			Assert.Equal(Guid.Empty, claim.ERAServicePaymentInfoERAClaimPaymentInfo.Single().SuperbillProcedureUid);
		}

		[Fact]
		public void VaultImportCreatesTheBatchProcessWithADetailPerClaimSubmitter()
		{
			string cs = TestDb.Create("practice.sql");
			Guid tdUid;
			using (var ctx = new ObjectContext(cs))
			{
				TransmissionData td = new TransmissionDataFactory(ctx).CreateObject();
				// Both claims carry SB1001, so the batch should get one detail for the shared
				// submitter ID.
				td.DataContent = Sample.Replace("SB1002", "SB1001");
				ctx.SaveChanges();
				tdUid = td.TransmissionDataUid;
			}
			Assert.True(new ERADralanoVaultProcessor().ImportERAFile(new DBContext(cs), tdUid.ToString(), Guid.Empty, false));

			using var c = new ObjectContext(cs);
			Assert.True(new TransmissionDataFactory(c).FindObject(tdUid).MessageProcessed);
			ERATransactionSet ts = new ERATransactionSetFactory(c).FindAllObjects().Single();
			// The batch process shares the transaction set's key, is named for the check number
			// and is left Incomplete.
			BatchProcess bp = new BatchProcessFactory(c).FindObject(ts.ERATransactionSetUid);
			Assert.Equal(("CHK1001", BatchProcess.Statuss.Incomplete, new Guid("10000101-0000-0000-0000-000000000004")), (bp.Name, bp.Status, bp.BatchProcessTypeUid));
			Assert.NotEqual(default, bp.CreatedDateTime);
			var claims = Claims(c);
			BatchProcessDetail detail = new BatchProcessDetailFactory(c).Find("BatchProcessUid = {0}", bp.BatchProcessUid).Single();
			// The single detail is keyed by the first claim's key, and its XML lists both claims
			// under one Superbill element.
			Assert.Equal(claims[0].ERAClaimPaymentInfoUid, detail.BatchProcessDetailUid);
			Assert.Equal($"<Superbill ID=\"SB1001\"><ERAClaimPaymentInfo Uid=\"{claims[0].ERAClaimPaymentInfoUid}\" /><ERAClaimPaymentInfo Uid=\"{claims[1].ERAClaimPaymentInfoUid}\" /></Superbill>",
				detail.IntermediateXml);
		}

		[Fact]
		public void VaultImportOfABadFileMarksItInError()
		{
			string cs = TestDb.Create();
			using var ctx = new ObjectContext(cs);
			TransmissionData td = new TransmissionDataFactory(ctx).CreateObject();
			td.DataContent = "not an 835";
			ctx.SaveChanges();
			Assert.False(new ERADralanoVaultProcessor().ImportERAFile(new DBContext(cs), td.TransmissionDataUid.ToString(), Guid.Empty, false));
			// The importer was given only a DBContext, so td is reloaded from the table before its
			// flags are read.
			ctx.ReloadObjectFromTable("TransmissionData", td.TransmissionDataUid);
			Assert.Equal((true, false), (td.IsError, td.MessageProcessed));
		}
	}
}
