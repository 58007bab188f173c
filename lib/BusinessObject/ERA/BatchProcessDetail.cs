using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>One unit of work of a batch; for an ERA, the claims of one claim submitter id.</summary>
	public partial class BatchProcessDetail : EntityObject
	{
		public Guid BatchProcessDetailUid => Get<Guid>();
		public Guid BatchProcessUid { get => Get<Guid>(); set => Set(value); }
		public BatchProcess BatchProcess => GetRelated<BatchProcess>("BatchProcessUid");
		public Guid Uid { get => Get<Guid>(); set => Set(value); }
		public string IntermediateXml { get => Get<string>(); set => Set(value); }
		public string Error { get => Get<string>(); set => Set(value); }
	}

	public class BatchProcessDetailFactory : ObjectFactory<BatchProcessDetail> { public BatchProcessDetailFactory(ObjectContext context) : base(context) { } }
}
