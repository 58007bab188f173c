// Stands in for the batch-process framework's contract: the handler of a batch-process type. The framework
// creates it by the type name on ListBatchProcessType and drives it: GenerateBatchProcessDetail,
// SetStatusAfterDetailGeneration, GenerateDetailInfo for each detail, CompletedDetailGeneration.
using System;
using System.Threading;
using cyviRix.Prm.BusinessObject;

namespace cyviRix.FrameworkBO.Interfaces
{
	public interface IBatchProcessPreviewSummaryResult { }

	public interface IGenerateBatchProcessDetailHandlers
	{
		void GenerateBatchProcessDetail(BatchProcess batchProcess, Guid userUid, CancellationToken ct);
		IBatchProcessPreviewSummaryResult PreviewGenerateSummary(ListBatchProcessType batchProcessType, string parametersAsXml, Guid userUid, CancellationToken ct);
	}

	public interface IBatchProcessHandlers
	{
		void CompletedDetailGeneration(BatchProcess batchProcess);
		void DeleteBatchProcessTypeSpecificData(BatchProcess batchProcess);
		void SetStatusAfterDetailGeneration(BatchProcess batchProcess);
		bool GenerateDetailInfo(BatchProcessDetail batchProcessDetail);
		void GenerateSummaryInfo(BatchProcess batchProcess);
	}
}
