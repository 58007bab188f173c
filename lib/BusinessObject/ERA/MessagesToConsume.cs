/*
 * Maps a queue row that points at an HL7Message by HL7MessageUid; the HL7Message property loads
 * that message through the same key.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>The interface engine's queue entry of a received message.</summary>
	public partial class MessagesToConsume : EntityObject
	{
		/// <summary>
		/// Settable, so a new queue entry can be tied to a message.
		/// </summary>
		public Guid HL7MessageUid { get => Get<Guid>(); set => Set(value); }
		public HL7Message HL7Message => GetRelated<HL7Message>("HL7MessageUid");
	}

	public class MessagesToConsumeFactory : ObjectFactory<MessagesToConsume> { public MessagesToConsumeFactory(ObjectContext context) : base(context) { } }
}
