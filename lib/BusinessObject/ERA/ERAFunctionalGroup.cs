/*
 * Stores a functional group (GS) of an ERA interchange: its sender and receiver codes, date and
 * time, and control number, under the interchange's uid, with its transaction sets reachable by
 * relation.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A functional group (GS) of an interchange.</summary>
	public partial class ERAFunctionalGroup : EntityObject
	{
		public Guid ERAFunctionalGroupUid => Get<Guid>();
		public Guid ERAInterchangeControlUid { get => Get<Guid>(); set => Set(value); }
		public string SenderCode { get => Get<string>(); set => Set(value); }
		public string ReceiverCode { get => Get<string>(); set => Set(value); }
		public DateTime DateTime { get => Get<DateTime>(); set => Set(value); }
		public int ControlNumber { get => Get<int>(); set => Set(value); }
		/// <summary>
		/// Transaction sets whose ERAFunctionalGroupUid column equals this group's key.
		/// </summary>
		public ObjectRelation<ERATransactionSet> ERATransactionSetERAFunctionalGroup => GetRelation<ERATransactionSet>("ERAFunctionalGroupUid");
	}

	public class ERAFunctionalGroupFactory : ObjectFactory<ERAFunctionalGroup> { public ERAFunctionalGroupFactory(ObjectContext context) : base(context) { } }
}
