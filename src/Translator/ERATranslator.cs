/*
 * Adapts ERA text to the interface translator contract. Encode parses the incoming text into XML
 * through ERAParser and tags it as a received ERA message. Decode returns the stored raw message
 * unchanged, and GenerateAck returns null, so no acknowledgement is produced.
 */
using System;
using cyviRix.Prm.BusinessObject;
using ApplicationServer.Interfaces;

namespace cyviRix.Framework.eRARules.Translator
{
  public class ERATranslator : IInterfaceTranslator
  {
    public ERATranslator()
    {
    }

    /// <summary>
    /// Output always holds XML text. On a parse failure that text is an Error document, and
    /// parseError holds the exception message.
    /// </summary>
    public IInterfaceTranslator_TranslatorMessage Encode(HL7Partner partner, string input, ref string parseError)
    {
        IInterfaceTranslator_TranslatorMessage msg = new IInterfaceTranslator_TranslatorMessage();
        msg.Input = input;
        msg.Output = this.ParseMessage(partner, msg.Input, ref parseError);
        msg.MessageEvent = "Receive";
        msg.MessageType = "ERA";
        return msg;
    }

    public string Decode(MessageTransmission messageTransmission, MessagesToSend message, int messageControlId)
    {
        return message.RawMessage;
    }

    public string GenerateAck(string input, bool error, string errorMessage, byte[] header, byte[] footer)
    {
        return null;
    }

    /// <summary>
    /// Any exception from the parser is caught. Its message is placed inside a CDATA section, so
    /// the result stays well-formed XML whatever the message contains, unless it contains "]]&gt;".
    /// </summary>
    private string ParseMessage(HL7Partner partner, string message, ref string parseError)
    {
       
        try
        {
            Parser.ERAParser eraParser = new Parser.ERAParser(message);
            return eraParser.ParseMessage().OuterXml;
        }
        catch (Exception e)
        {
            parseError = e.Message;
            return @"<Error><Message><![CDATA[Error occured during parsing message : " + e.Message + "]]></Message></Error>";
        }
    }
  }
}
