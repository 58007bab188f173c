/*
 * Maps an interchange envelope row: sender, receiver, timestamp, usage indicator and the raw text
 * of the whole message. Functional group rows link back to it through ERAInterchangeControlUid.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An 835 interchange (ISA envelope) with its raw text.</summary>
	public partial class ERAInterchangeControl : EntityObject
	{
		/// <summary>
		/// The key is read-only; every other column here is settable.
		/// </summary>
		public Guid ERAInterchangeControlUid => Get<Guid>();
		public string SenderID { get => Get<string>(); set => Set(value); }
		public string ReceiverID { get => Get<string>(); set => Set(value); }
		public DateTime DateTime { get => Get<DateTime>(); set => Set(value); }
		public string UsageIndicator { get => Get<string>(); set => Set(value); }
		/// <summary>
		/// Holds the whole interchange text, not just the envelope fields above.
		/// </summary>
		public string RawMessage { get => Get<string>(); set => Set(value); }
		public ObjectRelation<ERAFunctionalGroup> ERAFunctionalGroupERAInterchangeControl => GetRelation<ERAFunctionalGroup>("ERAInterchangeControlUid");
	}

	public class ERAInterchangeControlFactory : ObjectFactory<ERAInterchangeControl> { public ERAInterchangeControlFactory(ObjectContext context) : base(context) { } }
}
