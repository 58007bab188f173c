using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A transmission channel of the interface engine.</summary>
	public partial class MessageTransmission : EntityObject { }

	public class MessageTransmissionFactory : ObjectFactory<MessageTransmission> { public MessageTransmissionFactory(ObjectContext context) : base(context) { } }
}
