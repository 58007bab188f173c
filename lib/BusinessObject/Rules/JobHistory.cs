using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>One run of a scheduled job; JobInfo collects what the job reports.</summary>
	public partial class JobHistory : EntityObject
	{
		public string JobInfo { get => Get<string>(); set => Set(value); }
	}

	public class JobHistoryFactory : ObjectFactory<JobHistory> { public JobHistoryFactory(ObjectContext context) : base(context) { } }
}
