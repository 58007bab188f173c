/*
 * Maps a received interface message: its raw text, an XML form and a status of Received or
 * Consumed.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A message received by the interface engine.</summary>
	public partial class HL7Message : EntityObject
	{
		public Guid HL7MessageUid => Get<Guid>();
		public string RawMessage { get => Get<string>(); set => Set(value); }
		public string XmlMessage { get => Get<string>(); set => Set(value); }
		/// <summary>
		/// Stored through the HL7MessageStatus enum, where by declaration order Received is 0 and
		/// Consumed is 1.
		/// </summary>
		public HL7MessageStatus Status { get => Get<HL7MessageStatus>(); set => Set(value); }
	}

	public class HL7MessageFactory : ObjectFactory<HL7Message> { public HL7MessageFactory(ObjectContext context) : base(context) { } }
}
