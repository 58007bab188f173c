using System;
using Neo.Core;
using cyviRix.Prm.BusinessObject;
using System.Xml;
using cyviRix.Framework.InterfaceEngine;

namespace cyviRix.Framework.eRARules.Processor
{
    public class ERAProcessorXYZ : ERABaseProcessor, IInterfaceProcessor
    {        
        public ERAProcessorXYZ()
        {

        }

        public void ConsumeMessage(ObjectContext objectContext, MessageXmlDefinition messageXmlDefintion, cyviRix.Prm.BusinessObject.MessagesToConsume message)
        {
            if (logger.IsInfoEnabled)
                logger.Info("ERA Message Processing: Starting Consume Messages Job");

            //Getting the the Parser for the message type
            Parser.ERAParser era_Parser = new Parser.ERAParser(message.HL7Message.RawMessage);

            XmlDocument mappingTable = new XmlDocument();
            mappingTable.LoadXml(messageXmlDefintion.FieldMappingTable);  //Getting the mapping table

            // The body runs at least once, so a message always yields one batch; it repeats while
            // the parser reports another ISA envelope, each pass parsing, mapping and saving its
            // own batch.
            do
            {
                //The Parser is called and we get an alaized XmlDocument
                XmlDocument messageXml = era_Parser.ParseMessage();

                //The analysed XML messages is saved in the database with the raw message
                message.HL7Message.XmlMessage = messageXml.OuterXml;

                if (logger.IsInfoEnabled)
                    logger.Info("ERA Message Processing: Mapping XML to database");

                // Given to the mapping step as the RuleStatus of the sets it stores (3, on hold).
                int eraStatus = 3;

                //The message is processed and saved
                Guid interchangeControlUid = MapXmlDatabase(objectContext, mappingTable, messageXml, message.HL7Message.RawMessage, eraStatus);

                if (logger.IsInfoEnabled)
                    logger.Info("ERA Message Processing: Mapping ERA to financial data");

                MapEIGToPRMEntities(objectContext, interchangeControlUid);

                // The message is reloaded through this object context by its uid so the status
                // change is tracked and written by the following save; if no row is found, the
                // status is left unchanged.
                HL7Message _HL7Message = new HL7MessageFactory(objectContext).FindUnique("HL7MessageUid = {0}", message.HL7Message.HL7MessageUid);
                if (_HL7Message != null)
                    _HL7Message.Status = HL7MessageStatus.Consumed;

                if (logger.IsInfoEnabled)
                    logger.Info("ERA Message Processing: SaveChanges");
                // Each batch is committed here before the loop checks for the next one, so a
                // failure in a later batch leaves earlier batches already saved.
                objectContext.SaveChanges(true, 30);

                if (logger.IsInfoEnabled)
                    logger.Info("ERA Message Processing: Completed Consume Messages Job");
            } while (era_Parser.HasISA());

        }

        public string GenerateMessage(ObjectContext objectContext, MessageXmlDefinition messageXmlDefintion, Guid uid, string objectType, string actionType, string context, Guid HL7ActionTypeObjectUid)
        {
            // Outgoing messages are not produced by this processor.
            return null;
        }

        public bool HandleErrors
        {
            get { return true; }
        }
    }
}
