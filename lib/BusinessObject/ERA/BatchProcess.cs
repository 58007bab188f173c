/*
 * Stores a batch of the batch-process framework: its type picks the handler class, which the
 * Host's batch command creates by name, and Status and AutoStartDetail steer what runs after the
 * details are made.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A batch of the batch-process framework; for an ERA its uid is the transaction set's.</summary>
	public partial class BatchProcess : EntityObject
	{
		public enum Statuss { Incomplete, PendingDetailCompletion, OnHold }

		public Guid BatchProcessUid => Get<Guid>();
		public Guid BatchProcessTypeUid { get => Get<Guid>(); set => Set(value); }
		public string Name { get => Get<string>(); set => Set(value); }
		public Statuss Status { get => Get<Statuss>(); set => Set(value); }
		public bool Archive { get => Get<bool>(); set => Set(value); }
		/// <summary>
		/// When true, the Host lists each detail's info and then marks detail generation completed.
		/// </summary>
		public bool AutoStartDetail { get => Get<bool>(); set => Set(value); }
		public DateTime CreatedDateTime { get => Get<DateTime>(); set => Set(value); }
		public string IntermediateXml { get => Get<string>(); set => Set(value); }
	}

	public class BatchProcessFactory : ObjectFactory<BatchProcess> { public BatchProcessFactory(ObjectContext context) : base(context) { } }
}
