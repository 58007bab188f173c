// Stands in for the interface engine host's contract: a translator between a partner's wire format
// and the engine's XML.
using cyviRix.Prm.BusinessObject;

namespace ApplicationServer.Interfaces
{
	public interface IInterfaceTranslator
	{
		IInterfaceTranslator_TranslatorMessage Encode(HL7Partner partner, string input, ref string parseError);
		string Decode(MessageTransmission messageTransmission, MessagesToSend message, int messageControlId);
		string GenerateAck(string input, bool error, string errorMessage, byte[] header, byte[] footer);
	}
}
