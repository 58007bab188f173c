using System;
using System.IO;
using cyviRix.Framework.Context;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.eRARules.JobTask;
using cyviRix.Framework.eRARules.Processor;
using cyviRix.Framework.eRARules.Translator;
using cyviRix.FrameworkBO.Interfaces;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

string cs = Environment.GetEnvironmentVariable("ERA_DB") ?? "Host=localhost;Username=era;Password=era;Database=era";
switch (args.Length > 0 ? args[0] : "")
{
	case "translate": // translate FILE: the interface engine's translator step on an 835 file
		string parseError = null;
		Console.WriteLine(new ERATranslator().Encode(null, File.ReadAllText(args[1]), ref parseError).Output);
		return parseError == null ? 0 : 1;
	case "consume": // consume FILE: queue the 835 as the interface engine does, then consume it with the ERA definition
		using (ObjectContext ctx = new ObjectContext(cs))
		{
			HL7Message message = new HL7MessageFactory(ctx).CreateObject();
			message.RawMessage = File.ReadAllText(args[1]);
			MessagesToConsume queued = new MessagesToConsumeFactory(ctx).CreateObject();
			queued.HL7MessageUid = message.HL7MessageUid;
			ctx.SaveChanges();
			new ERAProcessorXYZ().ConsumeMessage(ctx, new MessageXmlDefinitionFactory(ctx).FindFirst("Name = {0}", "ERA"), queued);
			Console.WriteLine("HL7Message " + message.HL7MessageUid + " " + message.Status);
		}
		return 0;
	case "download": // download: the job engine's run of the ERA download job (eMedix portal, vault clearinghouses, FTP)
		using (ObjectContext ctx = new ObjectContext(cs))
		{
			JobHistory job = new JobHistoryFactory(ctx).CreateObject();
			try { new ERAMessageProcessor().StartJob(job, new DBContext(cs), ""); }
			catch (Exception ex) { job.JobInfo = "Failed: " + (ex.InnerException ?? ex).Message; }
			Console.WriteLine(job.JobInfo);
			return job.JobInfo != null && job.JobInfo.StartsWith("Failed: ") ? 1 : 0;
		}
	case "emedix": // emedix CLEARINGHOUSE_UID: the service-task host's run of the eMedix ERA download task
	case "emedix835": // emedix835 CLEARINGHOUSE_UID: the service-task host's run of the eMedix 835 import task
		IServiceTask task = args[0] == "emedix835" ? new Emedix835Processor() : new EmedixERAProcessor();
		task.Start(new object[] { Guid.Parse(args[1]) }, new IContext[] { new DBContext(cs) });
		Console.WriteLine(task.StatusPercentComplete + "% " + task.StatusMessage);
		return 0;
	case "rules": // rules: the job engine's run of the ERA rules job; the outcome is recorded on a JobHistory
		using (ObjectContext ctx = new ObjectContext(cs))
		{
			JobHistory job = new JobHistoryFactory(ctx).CreateObject();
			try { new eRARulesController().StartJob(job, new DBContext(cs), ""); job.JobInfo = "Completed"; }
			catch (Exception ex) { job.JobInfo = "Failed: " + (ex.InnerException ?? ex).Message; }
			ctx.SaveChanges();
			Console.WriteLine(job.JobInfo);
			return job.JobInfo == "Completed" ? 0 : 1;
		}
	case "batch": // batch TRANSACTION_SET_UID: the batch-process framework's run of the set's ERA batch process
		using (ObjectContext ctx = new ObjectContext(cs))
		{
			BatchProcess bp = new BatchProcessFactory(ctx).FindObject(Guid.Parse(args[1]));
			var type = new ListBatchProcessTypeFactory(ctx).FindObject(bp.BatchProcessTypeUid);
			object handler = Framework.Activation.TypeResolver.CreateInstance((string)type.GetProperty("HandlerTypeName"));
			((IGenerateBatchProcessDetailHandlers)handler).GenerateBatchProcessDetail(bp, Guid.Empty, System.Threading.CancellationToken.None);
			var handlers = (IBatchProcessHandlers)handler;
			handlers.SetStatusAfterDetailGeneration(bp);
			if (bp.AutoStartDetail)
			{
				foreach (BatchProcessDetail detail in new BatchProcessDetailFactory(ctx).Find("BatchProcessUid = {0}", bp.BatchProcessUid))
					Console.WriteLine("detail " + detail.BatchProcessDetailUid + ": " + handlers.GenerateDetailInfo(detail));
				handlers.CompletedDetailGeneration(bp);
			}
			ctx.SaveChanges();
			Console.WriteLine("batch " + bp.Name + " " + bp.Status);
		}
		return 0;
	default:
		Console.WriteLine("usage: Host <command> [args]");
		return 1;
}
