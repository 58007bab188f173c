// Stands in for the job engine host's contract: the base of a scheduled job. The engine creates the job
// (public parameterless constructor), calls StartJob on a worker thread and records the outcome on the JobHistory.
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Util;
using cyviRix.Prm.BusinessObject;
using log4net;

namespace cyviRix.JobEngine.Jobs
{
	public abstract class JobBase
	{
		protected static ILog logger = Logging.MyLogger;
		protected string _statusMsg;
		protected int _percentCompleted;

		public abstract void StartJob(JobHistory eo, IDBContext dbContext, string sParams);
	}
}
