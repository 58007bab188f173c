using System;
using System.Xml;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace cyviRix.Framework.eRARules.Processor
{
	/// <summary>
	/// Imports a downloaded 835 (a TransmissionData row) into the ERA tables like ERAProcessorXYZ, and also
	/// creates the BatchProcess of each transaction set and the BatchProcessDetail of each claim submitter id.
	/// </summary>
	public class ERADralanoVaultProcessor : ERABaseProcessor
	{
		public ERADralanoVaultProcessor()
		{
			AllowBatchProcess = true;
		}

		public string FileName { get; set; }
		public string FileID { get; set; }

		/// <summary>
		/// Parses and maps the file held in the TransmissionData row, marks the row processed (or in error) and
		/// tells whether the import worked. The transaction sets start on hold (3): the batch process applies
		/// their rules. The clearinghouse and the last argument are not used.
		/// </summary>
		public bool ImportERAFile(DBContext dbContext, string transmissionDataUid, Guid clearingHouseUid, bool deleteAfterImport)
		{
			using (ObjectContext context = dbContext.GetObjectContext("ImportERAFile", true))
			{
				TransmissionData td = new TransmissionDataFactory(context).FindObject(new Guid(transmissionDataUid));
				if (td == null)
					return false;
				try
				{
					XmlDocument mappingTable = new XmlDocument();
					mappingTable.LoadXml(new MessageXmlDefinitionFactory(context).FindFirst("Name = {0}", "ERA").FieldMappingTable);
					XmlDocument messageXml = new Parser.ERAParser(td.DataContent).ParseMessage();
					MapEIGToPRMEntities(context, MapXmlDatabase(context, mappingTable, messageXml, td.DataContent, 3));
					td.MessageProcessed = true;
				}
				catch (Exception ex)
				{
					logger.Error("ERA import of " + FileName + " (" + FileID + ") failed", ex);
					td.IsError = true;
				}
				context.SaveChanges();
				return !td.IsError;
			}
		}
	}
}
