// Stands in for the interface engine host's contract: the message a translator hands back.
namespace ApplicationServer.Interfaces
{
	public class IInterfaceTranslator_TranslatorMessage
	{
		public string Input { get; set; }
		public string Output { get; set; }
		public string MessageEvent { get; set; }
		public string MessageType { get; set; }
	}
}
