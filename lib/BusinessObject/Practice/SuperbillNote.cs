/*
 * Maps a superbill note with its text, the uid of its superbill and an IsSystem flag, all
 * settable.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A note on a superbill.</summary>
	public partial class SuperbillNote : EntityObject
	{
		/// <summary>
		/// Holds only the uid; the note has no related Superbill property.
		/// </summary>
		public Guid SuperbillUid { get => Get<Guid>(); set => Set(value); }
		public string Note { get => Get<string>(); set => Set(value); }
		public bool IsSystem { get => Get<bool>(); set => Set(value); }
	}

	public class SuperbillNoteFactory : ObjectFactory<SuperbillNote> { public SuperbillNoteFactory(ObjectContext context) : base(context) { } }
}
