using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>The interface engine's queue entry of a message to send.</summary>
	public partial class MessagesToSend : EntityObject
	{
		public string RawMessage { get => Get<string>(); set => Set(value); }
	}

	public class MessagesToSendFactory : ObjectFactory<MessagesToSend> { public MessagesToSendFactory(ObjectContext context) : base(context) { } }
}
