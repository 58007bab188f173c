using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>The interface engine's queue entry of a message to send.</summary>
	public partial class MessagesToSend : EntityObject
	{
		public string RawMessage => Get<string>();
	}
}
