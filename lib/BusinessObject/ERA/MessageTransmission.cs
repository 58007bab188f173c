using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A transmission channel of the interface engine.</summary>
	public partial class MessageTransmission : EntityObject { }
}
