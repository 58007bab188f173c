/*
 * Stores an AR batch through the Neo entity base: each property reads and writes the column of its
 * own name.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A batch that AR postings are made in.</summary>
	public partial class ARBatch : EntityObject
	{
		/// <summary>
		/// Read-only key; ledgers and deposits point at a batch by it.
		/// </summary>
		public Guid ARBatchUid => Get<Guid>();
		public string Name { get => Get<string>(); set => Set(value); }
		public bool Inactive { get => Get<bool>(); set => Set(value); }
		public string Notes { get => Get<string>(); set => Set(value); }
		public Guid OwnerUid { get => Get<Guid>(); set => Set(value); }
	}

	public class ARBatchFactory : ObjectFactory<ARBatch> { public ARBatchFactory(ObjectContext context) : base(context) { } }
}
