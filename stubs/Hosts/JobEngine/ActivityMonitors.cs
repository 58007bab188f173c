// Stands in for the job engine host's contract: the progress a running rules job shows the engine's monitor,
// which reads these properties from another thread while StartJob runs.
using System;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace cyviRix.JobEngine.Jobs
{
	public interface ITaskActivityMonitor
	{
		IEntityObjectList<ERATransactionSet> TransactionSetList { get; }
		ERATransactionSet CurrentTransactionSet { get; }
		int Index { get; }
	}

	public interface IEraRulesActivityMonitor
	{
		string Url { get; }
		int cpiIndex { get; }
		int cpiTotal { get; }
		TimeSpan elapsed { get; }
	}
}
