/*
 * Reads a parsed remittance XML tree and turns it into database rows, then links those rows to
 * existing patients, superbills, insurances and superbill procedures. MapXmlDatabase walks
 * interchange, loopGS, loopHeader, loop2000, loop2100 and loop2110 nodes, creating one object per
 * level and filling fields from HL7FieldMapping entries in a separate mapping document.
 * MapEIGToPRMEntities, MapETSToPRMEntities and MapCPIToPRMEntities reload those rows in sibling
 * object contexts and match each claim and service line to practice records. ERAPayers is the
 * shared state of that second phase: FindInsuranceCarriers fills it per transaction set,
 * MapClaimAmount credits each claim to a payer, and MapInsuranceCarriers turns the totals into
 * deposit rows before it is cleared. The ERAOrder field is likewise shared between MapLoopHeader,
 * MapLoop2000 and the order given to each claim.
 */
using System;

namespace cyviRix.Framework.eRARules.Processor
{
	/// <summary>
	/// ERAPayers is keyed by the carrier's CorporationUid as the two FindInsuranceCarriers methods
	/// fill it; MapETSToPRMEntities replaces it with a new dictionary per transaction set and sets
	/// it to null afterwards, and MapClaimAmount reads it without a null check, so it must be
	/// filled before any claim is mapped.
	/// </summary>
	public class ERABaseProcessor
	{

		//Payer Dictionary, for mapping ERA.
		public System.Collections.Generic.Dictionary<System.Guid, ERAPayer> ERAPayers;
		/// <summary>
		/// One payer's running totals for a single transaction set: Amount sums the non-negative
		/// claim payments credited to it by MapClaimAmount, and MapInsuranceCarriers uses Amount
		/// and claimCount to decide which payers get deposit rows and how much.
		/// </summary>
		public class ERAPayer
		{
			public decimal Amount;
			/// <summary>
			/// Payers whose rule group differs from that of the payer with the most claims are
			/// folded into that payer by MapInsuranceCarriers, their Amount added to its own.
			/// </summary>
			public System.Guid ruleGroupUid;
			public int claimCount; // number of ERACalims associated to the Carrier/Payer
			/// <summary>
			/// claimCount keeps its default of zero here; the Find methods still set it to zero
			/// right after adding an entry.
			/// </summary>
			public ERAPayer(decimal amt, System.Guid rg)
			{
				this.Amount = amt;
				this.ruleGroupUid = rg;
			}
		}
		/// <summary>
		/// In a prse-mapping execution scenario, stores the count of the ERAClaimPaymentInfo record being processed
		/// </summary>
		private int ERAOrder;
		/// <summary>
		/// Boolean value determinig if BatchProcess Framework will be used.
		/// </summary>
		protected bool AllowBatchProcess;

		protected readonly static log4net.ILog logger = cyviRix.Framework.Util.Logging.MyLogger;

		public ERABaseProcessor()
		{

		}


		#region XML Mapping methods
		/// <summary>
		/// Expects the root element to carry SenderID, ReceiverID, DateTime and UsageIndicator
		/// attributes and loopGS children whose first child is the GS segment; the raw message text
		/// is stored on the interchange row. The returned uid is the interchange control uid, ready
		/// to pass straight to MapEIGToPRMEntities. Any parse or lookup failure throws out of the
		/// using block, so later functional groups are not created.
		/// </summary>
		protected System.Guid MapXmlDatabase(Neo.Core.ObjectContext ocParent, System.Xml.XmlDocument xmlERAMapping, System.Xml.XmlDocument xmlDoc, string eraContent, int eraStatus)
		{
			//this object context pattern is to allow the Interchange control to be mapped to the DB on it's own.
			using (Neo.Core.ObjectContext objectContext = ocParent.CreateSiblingContext())
			{

				//The InterchangeControlUid that will be returned to MapEIG/MapETS to shorcircuit that mess of going to the
				//DB to get ahold of it again.
				cyviRix.Prm.BusinessObject.ERAInterchangeControl eic = new cyviRix.Prm.BusinessObject.ERAInterchangeControlFactory(objectContext).CreateObject();
				eic.SenderID = xmlDoc.DocumentElement.GetAttribute("SenderID");
				eic.ReceiverID = xmlDoc.DocumentElement.GetAttribute("ReceiverID");
				// DateTime.Parse throws when the attribute is absent or not a date, which ends the
				// mapping before any functional group is created.
				eic.DateTime = System.DateTime.Parse(xmlDoc.DocumentElement.GetAttribute("DateTime"));
				eic.UsageIndicator = xmlDoc.DocumentElement.GetAttribute("UsageIndicator");
				eic.RawMessage = eraContent;

				cyviRix.Prm.BusinessObject.ERAFunctionalGroupFactory fgFactory = new cyviRix.Prm.BusinessObject.ERAFunctionalGroupFactory(objectContext);
				foreach (System.Xml.XmlNode loopGS in xmlDoc.DocumentElement.SelectNodes("loopGS"))
				{
					// The first child is taken as the GS segment and its GS.n children are read
					// directly, so a missing one throws a NullReferenceException.
					System.Xml.XmlNode functionalGroupData = loopGS.FirstChild;
					//ERAFunctionalGroup
					cyviRix.Prm.BusinessObject.ERAFunctionalGroup functionalGroup = fgFactory.CreateObject();
					functionalGroup.ERAInterchangeControlUid = eic.ERAInterchangeControlUid;
					functionalGroup.SenderCode = functionalGroupData.SelectSingleNode("GS.2").InnerText;
					functionalGroup.ReceiverCode = functionalGroupData.SelectSingleNode("GS.3").InnerText;
					string date = functionalGroupData.SelectSingleNode("GS.4").InnerText;
					string time = functionalGroupData.SelectSingleNode("GS.5").InnerText;
					// GS.4 is read as four year digits, two month digits and two day digits, GS.5
					// as two hour and two minute digits, and seconds are always zero; a time of
					// 1430 gives 14:30:00. Longer times are accepted because only the first four
					// characters are used, while shorter strings make Substring throw.
					functionalGroup.DateTime = new System.DateTime(
							System.Convert.ToInt32(date.Substring(0, 4)),
							System.Convert.ToInt32(date.Substring(4, 2)),
							System.Convert.ToInt32(date.Substring(6, 2)),
							System.Convert.ToInt32(time.Substring(0, 2)),
							System.Convert.ToInt32(time.Substring(2, 2)), 0);
					// Convert.ToInt32 throws on a non-numeric control number.
					functionalGroup.ControlNumber = System.Convert.ToInt32(functionalGroupData.SelectSingleNode("GS.6").InnerText);

					//ERATransactionSet
					foreach (System.Xml.XmlNode loopHeader in loopGS.SelectNodes("loopHeader"))
					{
						MapLoopHeader(objectContext, xmlERAMapping, loopHeader, functionalGroup.ERAFunctionalGroupUid, eraStatus);
					}
					// Saves once per functional group, after all its transaction sets and their
					// descendants exist, so an exception in a later group leaves earlier groups
					// already passed to SaveChanges.
					objectContext.SaveChanges();
				}
				return eic.ERAInterchangeControlUid;
			}
		}
		/// <summary>
		/// Converts a node's text according to the mapping's Formatting attribute. datetime takes
		/// the first eight characters as year, month and day and throws if the text is shorter;
		/// money and int use TryParse, so text that does not parse becomes zero instead of an error
		/// ("12.50" gives 12.50, "N/A" gives 0); any other or missing format returns the string
		/// unchanged.
		/// </summary>
		private object FormatData(string sValue, string sFormatType)
		{
			switch (sFormatType)
			{
				case "datetime":
					return new System.DateTime(System.Convert.ToInt32(sValue.Substring(0, 4)), System.Convert.ToInt32(sValue.Substring(4, 2)), System.Convert.ToInt32(sValue.Substring(6, 2)));
				case "money":
					decimal dOutput;
					decimal.TryParse(sValue, out dOutput);
					return dOutput;
				case "int":
					int iOutput;
					int.TryParse(sValue, out iOutput);
					return iOutput;
				default:
					return sValue;
			}
		}
		/// <summary>
		/// Resolves the business object type by partial name, creates it in the given context and
		/// sets the named foreign key property to the parent uid, which is how child rows such as
		/// ERAClaimAdjustment get linked to their claim or service line without typed code.
		/// </summary>
		private Neo.Core.IEntityObject CreateEntityObject(Neo.Core.ObjectContext objectContext, string sBusinessObjectName, string sParentGuidName, System.Guid ParentUid)
		{
			System.Type tBusinessObject = global::Framework.Activation.TypeResolver.GetTypeWithPartialName(sBusinessObjectName);
			Neo.Core.IEntityObject BusinessObject = objectContext.CreateObject(tBusinessObject, null);
			BusinessObject.SetProperty(sParentGuidName, ParentUid);
			return BusinessObject;
		}
		/// <summary>
		/// Each mapping's XPath attribute may list alternatives separated by " [or] " and, inside
		/// each alternative, per-repetition paths separated by " [;] ". Repetition iIndex uses the
		/// path at that position, or the last one when iIndex is past the end, and alternatives are
		/// tried in order until one selects a node. Example: "CAS.3 [;] CAS.6 [or] CAS.9" with
		/// iIndex 1 tries CAS.6, then CAS.9. Fields whose paths select nothing are skipped, so a
		/// partial segment still yields a partly filled object.
		/// </summary>
		private void MapDataToBusinessObject(System.Xml.XmlNode DataNode, System.Xml.XmlNodeList FieldMappingList, Neo.Core.IEntityObject BusinessObject, int iIndex)
		{
			//map all the fields for the particular object	
			foreach (System.Xml.XmlElement fieldMapping in FieldMappingList)
			{
				try
				{
					System.Xml.XmlNode node = null;
					// RemoveEmptyEntries drops blanks produced by leading, trailing or doubled
					// separators, so they never count as a path.
					string[] xPaths = fieldMapping.GetAttribute("XPath").Split(new string[] { " [or] " }, System.StringSplitOptions.RemoveEmptyEntries);
					foreach (string xPath in xPaths)
					{
						string[] xPathList = xPath.Split(new string[] { " [;] " }, System.StringSplitOptions.RemoveEmptyEntries);
						string xPathUsed = iIndex < xPathList.Length ? xPathList[iIndex] : xPathList[xPathList.Length - 1];
						node = DataNode.SelectSingleNode(xPathUsed);
						if (node == null) continue;
						else break;
					}

					if (node == null) continue;

					object oOutput = FormatData(node.InnerText, fieldMapping.GetAttribute("Formatting"));

					// A dotted name such as PayerAddress.City writes into the Address object held
					// by that property rather than onto the business object itself; only
					// PayerAddress and PayeeAddress are split this way, and any other name, dotted
					// or not, goes to SetProperty whole.
					string[] FieldName = fieldMapping.GetAttribute("FieldName").Split(new char[] { '.' });
					if (FieldName[0] == "PayerAddress" || FieldName[0] == "PayeeAddress")
					{
						// The address is read from the entity, not created; if the property is
						// null, the SetProperty call below throws and is reported through the
						// catch.
						cyviRix.Prm.BusinessObject.Address address = (cyviRix.Prm.BusinessObject.Address)BusinessObject.GetProperty(FieldName[0]);
						string field = fieldMapping.GetAttribute("FieldName").Split(new char[] { '.' })[1];
						address.SetProperty(field, oOutput);
					}
					else
					{
						BusinessObject.SetProperty(fieldMapping.GetAttribute("FieldName"), oOutput);
					}
				}
				catch (System.Exception ex)
				{
					// Any failure in a field, a bad datetime conversion included, is rethrown with
					// the mapping element's parent XML attached, which stops the whole mapping
					// rather than skipping the field.
					throw new System.Exception("BusinessObject mapping error for node " + fieldMapping.Name
						+ ": " + fieldMapping.ParentNode.OuterXml, ex);
				}
			}
		}
		/// <summary>
		/// Creates child objects for every node selected by sXPath under DataNode, using all
		/// HL7FieldMapping entries for sBusinessObjectName. The largest count of " [;] "-separated
		/// paths among those mappings sets how many objects each node yields. Example: one CAS node
		/// with mappings of 1 and 3 paths gives three ERAClaimAdjustment rows filled with indexes
		/// 0, 1 and 2, and the single-path field gets the same value in all three. Objects are
		/// created even when a repetition selects nothing, leaving them empty but for the parent
		/// key; with no mappings for the name nothing is created.
		/// </summary>
		private void MapDataByTypeName(Neo.Core.ObjectContext objectContext, string sBusinessObjectName, string sXPath, System.Xml.XmlNode DataNode, System.Xml.XmlDocument fieldMappingXml, string sParentGuidName, System.Guid ParentUid)
		{
			//get all the nodes based on the passed in xpath, per currently in loopHeader
			foreach (System.Xml.XmlNode node in DataNode.SelectNodes(sXPath))
			{
				//get all the mapping info for the businessobject
				System.Xml.XmlNodeList FieldMappingList = fieldMappingXml.SelectNodes("//HL7FieldMapping[@BusinessObject='" + sBusinessObjectName + "']");
				if (FieldMappingList.Count > 0)
				{
					var splitter = new string[] { " [;] " };
					int iMaxArray = 1;
					foreach (System.Xml.XmlElement fieldMapping in FieldMappingList)
					{
						// The number of repetition paths, separated by " [;] ", sets how many
						// objects are created.
						int iArrayNum = fieldMapping.GetAttribute("XPath").Split(splitter, System.StringSplitOptions.None).Length;
						iMaxArray = iMaxArray < iArrayNum ? iArrayNum : iMaxArray;
					}

					for (int i = 0; i < iMaxArray; i++)
					{
						Neo.Core.IEntityObject BusinessObject = CreateEntityObject(objectContext, sBusinessObjectName, sParentGuidName, ParentUid);
						MapDataToBusinessObject(node, FieldMappingList, BusinessObject, i);
						BusinessObject.Clean(true);
					}
				}
			}
		}
		public void MapLoopHeader(Neo.Core.ObjectContext objectContext, System.Xml.XmlDocument fieldMappingXml, System.Xml.XmlNode loopHeaderNode, System.Guid ERAFunctionalGroupUid, int eraStatus)
		{
			// ERAOrder restarts at zero for each transaction set and MapLoop2000 advances it once
			// per loop2100, so numbering runs across every loop2000 of this set: two loop2000
			// nodes with 2 and 3 claims give orders 0, 1 and then 2, 3, 4.
			ERAOrder = 0;
			//set up the Transaction Set and Map it
			cyviRix.Prm.BusinessObject.ERATransactionSet ERATransactionSet = new cyviRix.Prm.BusinessObject.ERATransactionSetFactory(objectContext).CreateObject();
			ERATransactionSet.ERAFunctionalGroupUid = ERAFunctionalGroupUid;
			ERATransactionSet.RuleStatus = eraStatus;
			// Single objects like this one are mapped with index 0, so only the first path of each
			// " [;] " list is used for them.
			System.Xml.XmlNodeList FieldMappingList_TS = fieldMappingXml.SelectNodes("//HL7FieldMapping[@BusinessObject='ERATransactionSet']");
			MapDataToBusinessObject(loopHeaderNode, FieldMappingList_TS, ERATransactionSet, 0);

			// Nothing in this class assigns AllowBatchProcess, so it stays false unless set
			// elsewhere; when true, this method adds one BatchProcess per transaction set and
			// MapLoop2100 adds batch details per claim submitter id.
			if (AllowBatchProcess)
			{
				// The batch process is created with the transaction set's uid, the same value
				// MapLoop2100 later stores in each detail's BatchProcessUid. Its Name comes from
				// ReferenceID, so the field mapping above must already have run.
				cyviRix.Prm.BusinessObject.BatchProcess sbBP = new cyviRix.Prm.BusinessObject.BatchProcessFactory(objectContext).CreateObject(ERATransactionSet.ERATransactionSetUid);
				sbBP.BatchProcessTypeUid = new System.Guid("10000101-0000-0000-0000-000000000004");
				sbBP.Name = ERATransactionSet.ReferenceID;
				sbBP.Status = cyviRix.Prm.BusinessObject.BatchProcess.Statuss.Incomplete;
				sbBP.Archive = false;
				sbBP.AutoStartDetail = true;
				sbBP.CreatedDateTime = ERATransactionSet.LastModifiedDate;
			}

			foreach (System.Xml.XmlNode loop2000 in loopHeaderNode.SelectNodes("loop2000"))
			{
				MapLoop2000(objectContext, fieldMappingXml, loop2000, ERATransactionSet.ERATransactionSetUid);
			}

			// PLB nodes are read directly under loopHeader, after all loop2000 content. Each
			// becomes a provider adjustment linked to this transaction set; one that is still not
			// IsComplete after mapping is deleted again, so a partial PLB segment leaves no row.
			var plbs = loopHeaderNode.SelectNodes("PLB");
			if (plbs.Count > 0)
			{
				var paFactory = new cyviRix.Prm.BusinessObject.ERAProviderAdjustmentFactory(objectContext);
				var fieldMappingList_PLB = fieldMappingXml.SelectNodes("//HL7FieldMapping[@BusinessObject='ERAProviderAdjustment']");
				foreach (System.Xml.XmlNode plb in plbs)
				{
					var pa = paFactory.CreateObject();
					pa.ERATransactionSetUid = ERATransactionSet.ERATransactionSetUid;
					MapDataToBusinessObject(plb, fieldMappingList_PLB, pa, 0);
					if (!pa.IsComplete)
						pa.Delete();
				}
			}
		}
		/// <summary>
		/// Creates one ERAHeader per loop2000 node; the post-increment below passes the current
		/// ERAOrder to the claim and then advances the shared counter for the next loop2100.
		/// </summary>
		private void MapLoop2000(Neo.Core.ObjectContext objectContext, System.Xml.XmlDocument fieldMappingXml, System.Xml.XmlNode loop2000Node, System.Guid ERATransactionSetUid)
		{
			//set up the Header and Map it		
			cyviRix.Prm.BusinessObject.ERAHeader ERAHeader = new cyviRix.Prm.BusinessObject.ERAHeaderFactory(objectContext).CreateObject();
			ERAHeader.ERATransactionSetUid = ERATransactionSetUid;
			System.Xml.XmlNodeList FieldMappingList_ERAHeader = fieldMappingXml.SelectNodes("//HL7FieldMapping[@BusinessObject='ERAHeader']");
			MapDataToBusinessObject(loop2000Node, FieldMappingList_ERAHeader, ERAHeader, 0);

			foreach (System.Xml.XmlNode loop2100 in loop2000Node.SelectNodes("loop2100"))
			{
				MapLoop2100(objectContext, fieldMappingXml, loop2100, ERAHeader.ERAHeaderUid, ERAOrder++);
			}
		}
		/// <summary>
		/// The ERAOrder parameter hides the field of the same name, so inside this method it is the
		/// order the caller already assigned. The claim is mapped before the batch step because
		/// that step searches by its ClaimSubmitterID, and the child rows (adjustments, amounts,
		/// entities, identifications, service lines) come last, all keyed by the new claim's uid.
		/// </summary>
		private void MapLoop2100(Neo.Core.ObjectContext objectContext, System.Xml.XmlDocument fieldMappingXml, System.Xml.XmlNode loop2100Node, System.Guid ERAHeaderUid, int ERAOrder)
		{
			var claimPaymentInfoFactory = new cyviRix.Prm.BusinessObject.ERAClaimPaymentInfoFactory(objectContext);
			cyviRix.Prm.BusinessObject.ERAClaimPaymentInfo ERAClaimPaymentInfo = claimPaymentInfoFactory.CreateObject();
			ERAClaimPaymentInfo.ERAHeaderUid = ERAHeaderUid;
			ERAClaimPaymentInfo.ERAOrder = ERAOrder;
			System.Xml.XmlNodeList FieldMappingList_ClaimPaymentInfo = fieldMappingXml.SelectNodes("//HL7FieldMapping[@BusinessObject='ERAClaimPaymentInfo']");
			MapDataToBusinessObject(loop2100Node, FieldMappingList_ClaimPaymentInfo, ERAClaimPaymentInfo, 0);

			if (AllowBatchProcess)
			{
				cyviRix.Prm.BusinessObject.ERAHeaderFactory eraHeaderFactory = new cyviRix.Prm.BusinessObject.ERAHeaderFactory(objectContext);
				// The header is fetched only to read its ERATransactionSetUid for the new detail's
				// BatchProcessUid.
				cyviRix.Prm.BusinessObject.ERAHeader sbERAHeader = eraHeaderFactory.FindObject(ERAHeaderUid);

				cyviRix.Prm.BusinessObject.BatchProcessDetailFactory sbPrdF = new cyviRix.Prm.BusinessObject.BatchProcessDetailFactory(objectContext);


				System.Xml.XmlDocument IntermediateXml = new System.Xml.XmlDocument();
				System.Xml.XmlNode SuperbillNode = null;
				cyviRix.Prm.BusinessObject.BatchProcessDetail sbPrd = null;

				// Claims in one header sharing a ClaimSubmitterID share one batch detail. When the
				// search returns more than one such claim, the earliest by ERAOrder that already
				// owns a detail is reused and its IntermediateXml reloaded; otherwise a new detail
				// starts a Superbill element whose ID is the submitter id. Example: three claims
				// with one submitter id give one detail whose Superbill holds three
				// ERAClaimPaymentInfo children, provided the search returns the earlier claims.
				Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ERAClaimPaymentInfo> cpis = claimPaymentInfoFactory.Find("ERAHeaderUid = {0} AND ClaimSubmitterID = {1}", ERAClaimPaymentInfo.ERAHeaderUid, ERAClaimPaymentInfo.ClaimSubmitterID);
				if (cpis.Count > 1)
				{
					cpis.Sort("ERAOrder", Neo.Core.SortDirection.Ascending);
					foreach (var cpi in cpis)
					{
						sbPrd = sbPrdF.FindObject(cpi.ERAClaimPaymentInfoUid);
						if (sbPrd != null)
						{
							IntermediateXml.LoadXml(sbPrd.IntermediateXml);
							SuperbillNode = IntermediateXml.FirstChild; //this should be the SuperBill node
							break;
						}
					}
				}
				if (sbPrd == null)
				{
					// The detail is created with the claim's uid and Uid is set to it as well, so
					// the FindObject lookup by claim uid above can find this detail when a later
					// claim with the same submitter id arrives.
					sbPrd = sbPrdF.CreateObject(ERAClaimPaymentInfo.ERAClaimPaymentInfoUid);
					sbPrd.BatchProcessUid = sbERAHeader.ERATransactionSetUid;
					sbPrd.Uid = ERAClaimPaymentInfo.ERAClaimPaymentInfoUid;

					SuperbillNode = IntermediateXml.CreateElement("Superbill");
					System.Xml.XmlAttribute attr = IntermediateXml.CreateAttribute("ID");
					attr.Value = ERAClaimPaymentInfo.ClaimSubmitterID;
					SuperbillNode.Attributes.Append(attr);
					IntermediateXml.AppendChild(SuperbillNode);
				}

				// Each claim adds its own child element with its uid, and the whole document is
				// written back to the detail every time, so the stored XML grows with each claim
				// in the group.
				System.Xml.XmlNode ERANode = IntermediateXml.CreateElement("ERAClaimPaymentInfo");
				System.Xml.XmlAttribute uid_ERA = IntermediateXml.CreateAttribute("Uid");
				uid_ERA.Value = ERAClaimPaymentInfo.ERAClaimPaymentInfoUid.ToString();
				ERANode.Attributes.Append(uid_ERA);

				if (SuperbillNode != null)
					SuperbillNode.AppendChild(ERANode);
				sbPrd.IntermediateXml = IntermediateXml.OuterXml;
			}

			//Navigate the File and Create the Other Business Objects, by business object name to get descendant nodes per the current ERAHeader node
			//there's no halting the progress if a required node is missing, it'll just create around it.		
			MapDataByTypeName(objectContext, "ERAClaimAdjustment", "CAS", loop2100Node, fieldMappingXml, "ERAClaimPaymentInfoUid", ERAClaimPaymentInfo.ERAClaimPaymentInfoUid);
			MapDataByTypeName(objectContext, "ERAClaimAmount", "AMT", loop2100Node, fieldMappingXml, "ERAClaimPaymentInfoUid", ERAClaimPaymentInfo.ERAClaimPaymentInfoUid);
			MapDataByTypeName(objectContext, "ERAClaimEntity", "NM1", loop2100Node, fieldMappingXml, "ERAClaimPaymentInfoUid", ERAClaimPaymentInfo.ERAClaimPaymentInfoUid);
			MapDataByTypeName(objectContext, "ERAClaimIdentification", "REF", loop2100Node, fieldMappingXml, "ERAClaimPaymentInfoUid", ERAClaimPaymentInfo.ERAClaimPaymentInfoUid);

			// Service lines are mapped after the claim-level children; each loop2110 node becomes
			// one service payment linked to this claim.
			foreach (System.Xml.XmlNode loop2110 in loop2100Node.SelectNodes("loop2110"))
			{
				MapLoop2110(objectContext, fieldMappingXml, loop2110, ERAClaimPaymentInfo.ERAClaimPaymentInfoUid);
			}
		}
		/// <summary>
		/// Creates one service payment for a loop2110 node plus its CAS, AMT, REF and LQ children,
		/// each child type keyed by the service payment uid; no deeper loops are walked.
		/// </summary>
		private void MapLoop2110(Neo.Core.ObjectContext objectContext, System.Xml.XmlDocument fieldMappingXml, System.Xml.XmlNode loop2110Node, System.Guid ERAClaimPaymentInfoUid)
		{
			//set up the ServicePaymentInfo and Map it
			cyviRix.Prm.BusinessObject.ERAServicePaymentInfo ERAServicePaymentInfo = new cyviRix.Prm.BusinessObject.ERAServicePaymentInfoFactory(objectContext).CreateObject();
			ERAServicePaymentInfo.ERAClaimPaymentInfoUid = ERAClaimPaymentInfoUid;
			System.Xml.XmlNodeList FieldMappingList_ServicePaymentInfo = fieldMappingXml.SelectNodes("//HL7FieldMapping[@BusinessObject='ERAServicePaymentInfo']");
			MapDataToBusinessObject(loop2110Node, FieldMappingList_ServicePaymentInfo, ERAServicePaymentInfo, 0);
			//Navigate the File and Create the Other Business Objects, by business object name to get descendant nodes per the current ERASerivePaymentInfo node
			//there's no halting the progress if a required node is missing, it'll just create around it.
			MapDataByTypeName(objectContext, "ERAServiceAdjustment", "CAS", loop2110Node, fieldMappingXml, "ERAServicePaymentInfoUid", ERAServicePaymentInfo.ERAServicePaymentInfoUid);
			MapDataByTypeName(objectContext, "ERAServiceAmount", "AMT", loop2110Node, fieldMappingXml, "ERAServicePaymentInfoUid", ERAServicePaymentInfo.ERAServicePaymentInfoUid);
			MapDataByTypeName(objectContext, "ERAServiceIdentification", "REF", loop2110Node, fieldMappingXml, "ERAServicePaymentInfoUid", ERAServicePaymentInfo.ERAServicePaymentInfoUid);
			MapDataByTypeName(objectContext, "ERAHealthCareRemarkCode", "LQ", loop2110Node, fieldMappingXml, "ERAServicePaymentInfoUid", ERAServicePaymentInfo.ERAServicePaymentInfoUid);

		}
		// Create procedures for CHC claims for subsequent days of patient hospitalization
		// if only first day of hospitalization (CHC has separate bill for each subsequent day) is billed to an insurance company.
		// After cobilling for this CHC charge is done on this failed claims, CHC fails to create procedures for subsequent days of patient
		// hospitalization. So the cases that corresponds to these procedures cannot be created, since the revenue type
		// of the failed procedures is CHC.
		private void MapCHCProcedures(cyviRix.Prm.BusinessObject.ERAClaimPaymentInfo cpi, int? liabilityOwner)
		{
			// Collects this claim's service lines still lacking a superbill procedure, looks up
			// the CHC insurance plan for the current plan of the claim superbill's aggregate, then
			// tries to map those lines onto each other superbill of the same patient and service
			// start date whose aggregate uses that CHC plan. Any missing link along the way (no
			// lines, no superbill, no aggregate, no CHC plan) ends it without change.
			if (cpi == null)
			{
				return;
			}
			Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ERAServicePaymentInfo> erapis = cpi.ERAServicePaymentInfoERAClaimPaymentInfo.GetReadOnlyList();
			if (erapis == null || erapis.Count == 0)
			{
				return;
			}
			Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ERAServicePaymentInfo> chcErapis = Neo.Core.ObjectContext.EntityMapFactory.CreateEntityList<cyviRix.Prm.BusinessObject.ERAServicePaymentInfo>();
			foreach (var erapi in erapis)
			{
				// MapCPIToPRMEntities calls this after its MapProcedure pass, so an empty
				// SuperbillProcedureUid here means no procedure on the claim's own superbill
				// matched.
				if (erapi.SuperbillProcedureUid == System.Guid.Empty)
				{
					chcErapis.Add(erapi);
				}
			}
			if (chcErapis.Count == 0)
			{
				return;
			}

			var sb = cpi.Superbill;
			if (sb == null)
			{
				return;
			}
			var sba = sb.SuperbillAggregateSuperbill;
			if (sba == null)
			{
				return;
			}
			cyviRix.Prm.BusinessObject.ChcInsurancePlan chcInsPlan =
				new cyviRix.Prm.BusinessObject.ChcInsurancePlanFactory(sba.Context).FindFirst("InsurancePlanUid = {0}", sba.CurrentInsurancePlanUid);
			if (chcInsPlan == null)
			{
				return;
			}

			Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.Superbill> sbs = new cyviRix.Prm.BusinessObject.SuperbillFactory(sb.Context)
				.Find("SuperbillUid != {0} AND PatientUid = {1} AND ServiceDateStart = {2}", sb.SuperbillUid, sb.PatientUid, sb.ServiceDateStart);
			if (sbs != null && sbs.Count > 0)
			{
				foreach (var s in sbs)
				{
					sba = s.SuperbillAggregateSuperbill;
					if (sba == null || sba.CurrentInsurancePlanUid != chcInsPlan.InsurancePlanUid)
					{
						continue;
					}
					foreach (var erapi in chcErapis)
					{
						// MapProcedure returns early once a line has a SuperbillProcedureUid, so a
						// line linked into one superbill is not relinked into a later one in this
						// loop.
						MapProcedure(erapi, liabilityOwner, s.SuperbillUid);
					}
				}
			}
		}

		/// <summary>
		/// Links one claim payment to practice records in its own sibling context: patient, then
		/// superbill (which also credits the payer in ERAPayers and yields the insurance display
		/// order), code lists for claim adjustments, procedures for each service line, CHC
		/// procedures, then code lists for service adjustments, amounts and remark codes. The
		/// display order from MapSuperbill is passed to procedure mapping as the liability owner
		/// for alias lookup. An unknown uid does nothing.
		/// </summary>
		private void MapCPIToPRMEntities(Neo.Core.ObjectContext ocParent, System.Guid cpiUid)
		{
			using (Neo.Core.ObjectContext objectContext = ocParent.CreateSiblingContext())
			{
				cyviRix.Prm.BusinessObject.ERAClaimPaymentInfo cpi = new cyviRix.Prm.BusinessObject.ERAClaimPaymentInfoFactory(objectContext).FindObject(cpiUid);
				if (cpi == null)
				{
					return;
				}

				System.Xml.XmlDocument xmlDoc = getCPIXML(cpi);

				// Taken once before procedure mapping and used read-only; the later code-mapping
				// loop walks the live relationship instead.
				Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ERAServicePaymentInfo> erapis = cpi.ERAServicePaymentInfoERAClaimPaymentInfo.GetReadOnlyList();

				MapPatient(cpi);
				// Must run before procedure mapping: it sets cpi.SuperbillUid, which MapProcedure
				// requires, and an empty uid that finds no single superbill stays empty, leaving
				// every service line unlinked.
				int? SuperbillDisplayOrder = MapSuperbill(cpi, xmlDoc);
				foreach (cyviRix.Prm.BusinessObject.ERAClaimAdjustment claimAdjustment
					in cpi.ERAClaimAdjustmentERAClaimPaymentInfo)
				{
					MapERACodes(claimAdjustment);
				}
				foreach (cyviRix.Prm.BusinessObject.ERAServicePaymentInfo servicePaymentInfo
					in erapis)
				{
					MapProcedure(servicePaymentInfo, SuperbillDisplayOrder, cpi.SuperbillUid);
				}
				MapCHCProcedures(cpi, SuperbillDisplayOrder);
				foreach (cyviRix.Prm.BusinessObject.ERAServicePaymentInfo servicePaymentInfo
					in cpi.ERAServicePaymentInfoERAClaimPaymentInfo)
				{
					foreach (cyviRix.Prm.BusinessObject.ERAServiceAdjustment serviceAdjustment
						in servicePaymentInfo.ERAServiceAdjustmentERAServicePaymentInfo)
					{
						MapERACodes(serviceAdjustment);
					}
					foreach (cyviRix.Prm.BusinessObject.ERAServiceAmount serviceAmount
						in servicePaymentInfo.ERAServiceAmountERAServicePaymentInfo)
					{
						MapERACodes(serviceAmount);
					}
					foreach (cyviRix.Prm.BusinessObject.ERAHealthCareRemarkCode healthCareRemarkCode
						in servicePaymentInfo.ERAHealthCareRemarkCodeERAServicePaymentInfo)
					{
						MapERACodes(healthCareRemarkCode);
					}
				}
				// ProcessStatus holds the XML document rather than a status value; getCPIXML reads
				// it back on the next run, so a SuperbillUid recorded now survives reruns.
				cpi.ProcessStatus = xmlDoc.OuterXml;
                objectContext.SaveChanges();
			}
		}
		/// <summary>
		/// Order matters: ERAPayers is rebuilt from the transaction set's payer ID and name before
		/// any claim is mapped, each claim then credits its payment to the matching payer through
		/// MapClaimAmount, and only after all claims does MapInsuranceCarriers turn the totals into
		/// deposit rows. An unknown transaction set returns before ERAPayers is touched. Each claim
		/// is mapped in its own sibling of this context, while the deposit rows are saved here.
		/// </summary>
		public void MapETSToPRMEntities(Neo.Core.ObjectContext ocParent, System.Guid tsUid)
		{
			if (logger.IsDebugEnabled) logger.Debug(string.Format("MapERAToPRMEntities (0) tsUid = {0}", tsUid));
			//using the sibling context is to make sure, that in the event this thing fails, that anything being written to the DB does 
			//so from it's own Transaction, and not as a member of the Parent (which would be the Interchange Control typically).

			//this object context pattern is to allow the Interchange control to be mapped to the DB on it's own.
			using (Neo.Core.ObjectContext objectContext = ocParent.CreateSiblingContext())
			{
				cyviRix.Prm.BusinessObject.ERATransactionSet ts = new cyviRix.Prm.BusinessObject.ERATransactionSetFactory(objectContext).FindObject(tsUid);
				if (ts == null)
				{
					return;
				}

				if (logger.IsDebugEnabled) logger.Debug("MapERAToPRMEntities (1)");
				//for finding the Insurance Carrier
				this.ERAPayers = new System.Collections.Generic.Dictionary<System.Guid, ERAPayer>();
				FindInsuranceCarriers(ts);

				//Map the Mapped Objects
				foreach (cyviRix.Prm.BusinessObject.ERAHeader h in ts.ERAHeaderERATransactionSet)
				{
					if (logger.IsDebugEnabled) logger.Debug(string.Format("MapERAToPRMEntities (2) h.AssignedNumber = {0}", h.AssignedNumber));
					foreach (cyviRix.Prm.BusinessObject.ERAClaimPaymentInfo cpi in h.ERAClaimPaymentInfoERAHeader)
					{
						if (logger.IsDebugEnabled) logger.Debug(string.Format("MapERAToPRMEntities (3) cpi.ERAClaimPaymentInfoUid = {0}", cpi.ERAClaimPaymentInfoUid));
						MapCPIToPRMEntities(objectContext, cpi.ERAClaimPaymentInfoUid);
					}
				}

				if (logger.IsDebugEnabled) logger.Debug("MapERAToPRMEntities (4)");
				MapInsuranceCarriers(ts);
				// Cleared so no later call reuses totals from this transaction set; the Find
				// methods recreate the dictionary when it is null.
				ERAPayers = null;
                objectContext.SaveChanges();
			}
			if (logger.IsDebugEnabled) logger.Debug("MapERAToPRMEntities (5)");
		}
		/// <summary>
		/// Walks the interchange's functional groups and their transaction sets and maps each set
		/// in turn; an unknown uid does nothing. Each set rebuilds ERAPayers, so payers and
		/// deposits are never shared between sets.
		/// </summary>
		protected void MapEIGToPRMEntities(Neo.Core.ObjectContext ocParent, System.Guid ERAInterchangeControlUid)
		{
			if (logger.IsDebugEnabled) logger.Debug("MapERAToPRMEntities");
			//using the sibling context is to make sure, that in the event this thing fails, that anything being written to the DB does 
			//so from it's own Transaction, and not as a member of the Parent (which would be the ERAFile typically).

			//this object context pattern is to allow the Interchange control to be mapped to the DB on it's own.
			using (Neo.Core.ObjectContext objectContext = ocParent.CreateSiblingContext())
			{
				cyviRix.Prm.BusinessObject.ERAInterchangeControl eic = new cyviRix.Prm.BusinessObject.ERAInterchangeControlFactory(objectContext).FindObject(ERAInterchangeControlUid);
				if (eic != null)
				{
					//cycle thru the Functional Groups
					foreach (cyviRix.Prm.BusinessObject.ERAFunctionalGroup fg in eic.ERAFunctionalGroupERAInterchangeControl)
					{
						//cycle thru the Transaction Sets
						foreach (cyviRix.Prm.BusinessObject.ERATransactionSet ts in fg.ERATransactionSetERAFunctionalGroup)
						{
							MapETSToPRMEntities(objectContext, ts.ERATransactionSetUid);
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds every active insurance carrier reached through an active electronic payer whose
		/// PayerOrgID equals the transaction set's PayerID, keyed by CorporationUid with zero
		/// amount and the carrier's rule group. The returned count includes carriers whose key is
		/// already present, so two carriers under one corporation count 2 but add one entry. An
		/// empty PayerID returns 0 without touching ERAPayers.
		/// </summary>
		public int FindInsuranceCarriersByPayerID(cyviRix.Prm.BusinessObject.ERATransactionSet ts)
		{
			int insuranceCarrierFound = 0;
			if (string.IsNullOrEmpty(ts.PayerID))
			{
				return insuranceCarrierFound;
			}

			if (ERAPayers == null)
				ERAPayers = new System.Collections.Generic.Dictionary<System.Guid, ERAPayer>();

			Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ListElectronicPayer> listElectronicPayers = new cyviRix.Prm.BusinessObject.ListElectronicPayerFactory(ts.Context).Find("PayerOrgID = {0} AND Inactive = {1}", ts.PayerID, 0);

			var icf = new cyviRix.Prm.BusinessObject.InsuranceCarrierFactory(ts.Context);
			foreach (cyviRix.Prm.BusinessObject.ListElectronicPayer listElectronicPayer in listElectronicPayers)
			{
				foreach (cyviRix.Prm.BusinessObject.InsuranceCarrier insuranceCarrier in icf.Find("ElectronicPayerUid = {0} AND Inactive = {1}", listElectronicPayer.ElectronicPayerUid, 0))
				{
					insuranceCarrierFound++;
					if (!ERAPayers.ContainsKey(insuranceCarrier.CorporationUid))
					{
						ERAPayers.Add(insuranceCarrier.CorporationUid, new ERAPayer(0, insuranceCarrier.PrmRuleGroupUid));
						ERAPayers[insuranceCarrier.CorporationUid].claimCount = 0;
					}
				}
			}

			return insuranceCarrierFound;
		}

		/// <summary>
		/// Matches carriers whose semicolon-separated ERAPayerID contains the payer name. The query
		/// narrows candidates with a LIKE condition on the trimmed, lowercased name; each
		/// candidate's value is then split on ';' and every piece trimmed and lowercased for an
		/// exact comparison. Example: PayerName " Alpha Plan " becomes "alpha plan" and matches a
		/// carrier whose ERAPayerID is "Beta; Alpha Plan". Each matching piece adds one to the
		/// count.
		/// </summary>
		public int FindInsuranceCarriersByPayerName(cyviRix.Prm.BusinessObject.ERATransactionSet ets)
		{
			int insuranceCarriersFound = 0;
			if (ERAPayers == null)
				ERAPayers = new System.Collections.Generic.Dictionary<System.Guid, ERAPayer>();

			var icf = new cyviRix.Prm.BusinessObject.InsuranceCarrierFactory(ets.Context);
			Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.InsuranceCarrier> insuranceCarriers;
			Neo.Core.FetchSpecification fs = new Neo.Core.FetchSpecification(icf.EntityMap);
			Neo.Core.Qualifiers.DynamicQualifier qualifier = new Neo.Core.Qualifiers.DynamicQualifier();

			string payerNameBeforePunct = null;
			string payerNameAfterPunct = null;
			if (ets.PayerName != null)
			{
				payerNameAfterPunct = ets.PayerName.Trim().ToLower();
				qualifier.AppendConditionLike("ERAPayerID", payerNameAfterPunct);
			}
			// Parameters is empty only when PayerName was null, which skips the query instead of
			// running it with no condition.
			if (qualifier.Parameters.Length > 0)
			{
				fs.Qualifier = qualifier.Qualifer;
				insuranceCarriers = icf.Find(fs);

				if (insuranceCarriers.Count > 0)
				{
					foreach (var insuranceCarrier in insuranceCarriers)
					{
						string[] namePieces = insuranceCarrier.ERAPayerID.ToLower().Split(new char[] { ';' });
						foreach (var namePiece in namePieces)
						{
							string str = namePiece.Trim();
							if (payerNameBeforePunct == str || payerNameAfterPunct == str)
							{
								insuranceCarriersFound++;
								if (!this.ERAPayers.ContainsKey(insuranceCarrier.CorporationUid))
								{
									ERAPayers.Add(insuranceCarrier.CorporationUid, new ERAPayer(0, insuranceCarrier.PrmRuleGroupUid));
									ERAPayers[insuranceCarrier.CorporationUid].claimCount = 0;
								}
							}
						}
					}
				}
			}
			return insuranceCarriersFound;
		}

		/// <summary>
		/// Both lookups write to the same dictionary; a carrier found by both keeps the entry from
		/// the ID lookup, since the name lookup skips existing keys.
		/// </summary>
		public void FindInsuranceCarriers(cyviRix.Prm.BusinessObject.ERATransactionSet ets)
		{
			FindInsuranceCarriersByPayerID(ets);
			FindInsuranceCarriersByPayerName(ets);
		}

		/// <summary>
		/// Splits the transaction set's TotalMonetaryAmount into ERATransactionSetDeposit rows, one
		/// per payer left in ERAPayers. Nothing happens when no payer was found or when any
		/// existing row already points to a deposit. Otherwise rows without a deposit are deleted
		/// and rebuilt: payers with no credited claims are dropped, the payer with the most claims
		/// is chosen, payers in a different rule group are removed with their amounts added to it,
		/// and the rest get capped rows.
		/// </summary>
		private void MapInsuranceCarriers(cyviRix.Prm.BusinessObject.ERATransactionSet ets)
		{
			if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(0)"));

			if (ERAPayers == null || ERAPayers.Count <= 0)
			{
				return;
			}

			if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(1) ERAPayers.Count = {0}", ERAPayers.Count));

			decimal TotalAmount = 0.0M;
			cyviRix.Prm.BusinessObject.ERATransactionSetDeposit etsdMax = null;
			cyviRix.Prm.BusinessObject.ERATransactionSetDepositFactory etsdFactory = new cyviRix.Prm.BusinessObject.ERATransactionSetDepositFactory(ets.Context);
			var deposits = etsdFactory.Find("ERATransactionSetUid = {0}", ets.ERATransactionSetUid);

			if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(2) ets.ERATransactionSetUid = {0}", ets.ERATransactionSetUid));
			foreach (cyviRix.Prm.BusinessObject.ERATransactionSetDeposit etsd in deposits)
			{
				if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(3) etsd.DepositUid = {0}", etsd.DepositUid));
				if (etsd.DepositUid != Guid.Empty)
				{
					if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(4) etsd.DepositUid != Guid.Empty"));
					return; //if all the TS/EDC -> Deposit maps have already been mapped, then there is nothing left to do here...
				}
			}

			bool previouslyCreatedDeposits = false; //if this situation then we just need to update the deposits.
			foreach (cyviRix.Prm.BusinessObject.ERATransactionSetDeposit etsd in deposits)
			{
				// Rows not yet tied to a deposit are deleted so the split is recomputed from this
				// run's totals.
				if (etsd.DepositUid == Guid.Empty)
				{
					if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(5) etsd.Delete"));
					etsd.Delete();
				}
				else
				{
					if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(6) previouslyCreatedDeposits = true"));
					previouslyCreatedDeposits = true;
				}
			}

			if (!previouslyCreatedDeposits)
			{
				if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(7) previouslyCreatedDeposits is false"));
				var payersToRemove = new System.Collections.Generic.List<Guid>();
				foreach (var payerUid in ERAPayers.Keys)
				{
					// Example: claimCount values 3, 0 and 2 keep the first and third payers.
					if (ERAPayers[payerUid].claimCount == 0)
						payersToRemove.Add(payerUid);
				}
				foreach (var payerUid in payersToRemove)
				{
					ERAPayers.Remove(payerUid);
				}
				payersToRemove = null;

				if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(8) ERAPayers.Count = {0}", ERAPayers.Count));
				Guid icPayerMaxClaims = Guid.Empty;
				// Ties keep the first payer in dictionary enumeration order because the comparison
				// is strict; the Guid.Empty test short-circuits so the dictionary is never indexed
				// with the empty key on the first pass.
				foreach (var payerUid in ERAPayers.Keys)
				{
					if (icPayerMaxClaims == Guid.Empty || ERAPayers[icPayerMaxClaims].claimCount < ERAPayers[payerUid].claimCount)
					{
						icPayerMaxClaims = payerUid;
						if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(9) icPayerMaxClaims = {0}", icPayerMaxClaims));
					}
				}
				payersToRemove = new System.Collections.Generic.List<Guid>();
				foreach (var payerUid in ERAPayers.Keys)
				{
					// The chosen payer always shares its own rule group and is never removed;
					// amounts are added during the scan and removals happen after it, because a
					// Dictionary cannot be changed while it is enumerated.
					if (ERAPayers[icPayerMaxClaims].ruleGroupUid != ERAPayers[payerUid].ruleGroupUid)
					{
						payersToRemove.Add(payerUid);
						ERAPayers[icPayerMaxClaims].Amount += ERAPayers[payerUid].Amount;
					}
				}
				foreach (var payerUid in payersToRemove)
				{
					ERAPayers.Remove(payerUid);
				}

				if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(10) ERAPayers.Count = {0}", ERAPayers.Count));
			}
			// Each remaining payer without a live row gets one, capped so the running total never
			// exceeds TotalMonetaryAmount. Example: a total of 100 and payer amounts of 70 and
			// then 50 give rows of 70 and 30. A negative Amount creates no row.
			foreach (var payerUid in ERAPayers.Keys)
			{
				if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(11) InsuranceCarrierUid = {0}", payerUid));
				bool icMapped = false;
				foreach (cyviRix.Prm.BusinessObject.ERATransactionSetDeposit etsd in deposits)
				{
					// IsDeleted excludes the rows deleted above, which are still in the deposits
					// list.
					if (!etsd.IsDeleted && (etsd.PayerUid == payerUid))
					{
						if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(12) icMapped = {0}", icMapped));
						icMapped = true;
						break;
					}
				}
				if (!icMapped)
				{
					decimal amount = ERAPayers[payerUid].Amount;

					if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(13) amount = {0}", amount));
					if (amount >= decimal.Zero)
					{
						cyviRix.Prm.BusinessObject.ERATransactionSetDeposit etsdNew = etsdFactory.CreateObject();
						etsdNew.ERATransactionSetUid = ets.ERATransactionSetUid;
						etsdNew.PayerUid = payerUid;
						if ((amount + TotalAmount) > ets.TotalMonetaryAmount)
						{
							etsdNew.MonetaryAmount = ets.TotalMonetaryAmount - TotalAmount;
						}
						else
						{
							etsdNew.MonetaryAmount = amount;
						}
						TotalAmount += etsdNew.MonetaryAmount;

						if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(14) TotalAmount = {0}", TotalAmount));

						if (etsdMax == null || etsdMax.MonetaryAmount < etsdNew.MonetaryAmount)
							etsdMax = etsdNew;
					}
				}
			}
			// When the new rows sum to less than the total, the remainder goes to the largest row.
			// Example: a total of 100 and a single payer amount of 80 give one row of 80, raised
			// to 100. With no row created, nothing is adjusted.
			if (!previouslyCreatedDeposits && (TotalAmount != ets.TotalMonetaryAmount) && (etsdMax != null))
			{
				etsdMax.MonetaryAmount = etsdMax.MonetaryAmount + (ets.TotalMonetaryAmount - TotalAmount);
				if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(15) etsdMax.MonetaryAmount = {0} ", etsdMax.MonetaryAmount));
			}

			if (logger.IsDebugEnabled) logger.Debug(string.Format("MapInsuranceCarriers(16)"));
		}

		/// <summary>
		/// Leaves an already linked patient alone. Otherwise checks claim entities with
		/// IdentifierCode QC and TypeQualifier 1: qualifier 34 looks the IDCode up by social
		/// security number, any other qualifier by ExternalID. The first entity whose lookup
		/// returns exactly one patient sets PatientUid; zero or several matches move on to the next
		/// entity.
		/// </summary>
		private void MapPatient(cyviRix.Prm.BusinessObject.ERAClaimPaymentInfo pi)
		{
			if (pi.PatientUid != System.Guid.Empty)
				return;

			cyviRix.Prm.BusinessObject.ViewPatientFactory patientFactory = new cyviRix.Prm.BusinessObject.ViewPatientFactory(pi.Context);
			Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ViewPatient> patientList = null;
			foreach (cyviRix.Prm.BusinessObject.ERAClaimEntity claimEntity in pi.ERAClaimEntityERAClaimPaymentInfo)
			{
				if (claimEntity.IDCode != null)
				{
					if (claimEntity.IdentifierCode == "QC" && claimEntity.TypeQualifier == "1")
					{
						switch (claimEntity.IDCodeQualifier)
						{
							case "34":
								patientList = patientFactory.Find("SocialSecurityNumber = {0}", claimEntity.IDCode);
								break;
							case "HN":
							case "II":
							case "MI":
							case "MR":
							default:
								patientList = patientFactory.Find("ExternalID = {0}", claimEntity.IDCode);
								break;
						}
						if (patientList != null && patientList.Count == 1)
						{
							pi.PatientUid = patientList[0].PersonUid;
							break;
						}
					}
				}
			}
		}
		private bool AlreadyMapped(cyviRix.Prm.BusinessObject.ERAServicePaymentInfo spi, Guid sbpUid)
		{
			return false;
		}
		/// <summary>
		/// Links one service line to a superbill procedure in up to three attempts: by the
		/// submitted procedure code when one is present, then by the adjudicated code, then by the
		/// 6R or RB reference alone. A line already linked, a line without a claim, or an empty
		/// superbill uid returns false with no change; the first attempt that links the line
		/// returns true.
		/// </summary>
		private bool MapProcedure(cyviRix.Prm.BusinessObject.ERAServicePaymentInfo spi, int? liabilityOwner, Guid SuperbillUid)
		{
			if (spi.ERAClaimPaymentInfo == null)
				return false;

			if (SuperbillUid == System.Guid.Empty)
				return false;
			if (spi.SuperbillProcedureUid != System.Guid.Empty) // Procedure was entered manually if superbill procedure uid has non empty value
				return false;

			if (!String.IsNullOrEmpty(spi.SubmitedProcedureCode))
			{
				//try allowSubmittedCodes = true
				if (MapProcedureEx(spi, liabilityOwner, true, SuperbillUid))
					return true;
			}
			if (spi.SuperbillProcedureUid != System.Guid.Empty)
				return true;

			//try again with allowSubmittedCodes = false
			if (MapProcedureEx(spi, liabilityOwner, false, SuperbillUid))
				return true;
			if (MapProcedureBy6R(spi, SuperbillUid))
				return true;

			return false;
		}

		/// <summary>
		/// Narrows the superbill's active procedures step by step and links the line as soon as one
		/// is left. Only HC-qualified codes are handled, and any other qualifier returns false.
		/// With allowSubmittedCodes and a submitted code present, the submitted qualifier, code and
		/// modifiers replace the adjudicated ones for every comparison below.
		/// </summary>
		private bool MapProcedureEx(cyviRix.Prm.BusinessObject.ERAServicePaymentInfo spi, int? liabilityOwner, bool allowSubmittedCodes, Guid SuperbillUid)
		{
			if (SuperbillUid == System.Guid.Empty)
				return false;
			if (spi.SuperbillProcedureUid != System.Guid.Empty) // Procedure was entered manually if superbill procedure uid has non empty value
				return false;

			cyviRix.Prm.BusinessObject.SuperbillProcedureFactory sbpFactory = new cyviRix.Prm.BusinessObject.SuperbillProcedureFactory(spi.Context);
			Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.SuperbillProcedure> sbpList = null;
			string procedureCodeQualifier = spi.ProcedureCodeQualifier;
			string code = spi.ProcedureCode;
			string modifier1 = spi.ProcedureCodeModifier1;
			string modifier2 = spi.ProcedureCodeModifier2;
			string modifier3 = spi.ProcedureCodeModifier3;
			string modifier4 = spi.ProcedureCodeModifier4;

			if (allowSubmittedCodes && !String.IsNullOrEmpty(spi.SubmitedProcedureCode))
			{
				procedureCodeQualifier = spi.SubmittedProcedureCodeQualifier;
				code = spi.SubmitedProcedureCode;
				modifier1 = spi.SubmittedProcedureCodeModifier1;
				modifier2 = spi.SubmittedProcedureCodeModifier2;
				modifier3 = spi.SubmittedProcedureCodeModifier3;
				modifier4 = spi.SubmittedProcedureCodeModifier4;
			}

			// Only non-empty modifiers are kept, so the list holds zero to four entries for the
			// modifier filter further down.
			System.Collections.ArrayList modifiers = new System.Collections.ArrayList();
			if (!String.IsNullOrEmpty(modifier1))
			{
				modifiers.Add(modifier1);
			}
			if (!String.IsNullOrEmpty(modifier2))
			{
				modifiers.Add(modifier2);
			}
			if (!String.IsNullOrEmpty(modifier3))
			{
				modifiers.Add(modifier3);
			}
			if (!String.IsNullOrEmpty(modifier4))
			{
				modifiers.Add(modifier4);
			}

			if (procedureCodeQualifier == "HC")
			{
				Neo.Core.Qualifiers.DynamicQualifier q = new Neo.Core.Qualifiers.DynamicQualifier();
				q.AppendCondition("SuperbillUid", SuperbillUid);
				q.AppendCondition("Inactive", false);

				Neo.Core.FetchSpecification fs = new Neo.Core.FetchSpecification(sbpFactory.EntityMap);
				fs.Qualifier = q.Qualifer;
				sbpList = sbpFactory.Find(fs);
				sbpList.Sort("DisplayOrder");

				if (sbpList == null || sbpList.Count == 0)
				{
					return false;
				}

				// remove procedures whose code does not match
				for (int cnt = sbpList.Count - 1; cnt >= 0; cnt--)
				{
					// MapAlias gives the code this procedure maps to for the liability owner; when
					// it is empty the procedure's own code is compared, so a procedure with an
					// alias matches only by its alias. Every filter loop runs from the end so
					// RemoveAt does not shift entries not yet visited.
					string alias = sbpList[cnt].MapAlias(liabilityOwner);
					if (String.IsNullOrEmpty(alias))
					{
						if (code != sbpList[cnt].Procedure.Code)
							sbpList.RemoveAt(cnt);
					}
					else if (code != alias) // since in sbp, mapping has been done, compare this also
						sbpList.RemoveAt(cnt);
				}

				// in case if procedure is voided then remove it from list
				for (int cnt = sbpList.Count - 1; cnt >= 0; cnt--)
				{
					if (sbpList[cnt].IsVoid)
						sbpList.RemoveAt(cnt);
				}

				//if 1 element remains in list return this element
				if (sbpList.Count == 1)
				{
					if (!AlreadyMapped(spi, sbpList[0].SuperbillProcedureUid))
					{
						spi.SuperbillProcedureUid = sbpList[0].SuperbillProcedureUid;
					}
					return true;
				}

				// Procedures without a service start date are kept, so this step drops only those
				// with a different date, and a line without a date skips it.
				Neo.Core.NeoDate procedureServiceDateStart = spi.ServiceStartDate;
				//try to find unique match by required service date start.
				if (procedureServiceDateStart != null)
				{
					for (int cnt = sbpList.Count - 1; cnt >= 0; cnt--)
					{
						Neo.Core.NeoDate compareDate = sbpList[cnt].ProcedureServiceDateStart;
						if (compareDate != null)
						{
							if (compareDate != procedureServiceDateStart)
							{
								sbpList.RemoveAt(cnt);
							}
						}
					}
				}

				//if 1 element remains in list return this element
				if (sbpList.Count == 1)
				{
					if (!AlreadyMapped(spi, sbpList[0].SuperbillProcedureUid))
					{
						spi.SuperbillProcedureUid = sbpList[0].SuperbillProcedureUid;
					}
					return true;
				}

				cyviRix.Prm.BusinessObject.ERAServiceIdentificationFactory eraSerivceIdFactory = new cyviRix.Prm.BusinessObject.ERAServiceIdentificationFactory(spi.Context);
				// A single 6R reference is preferred; otherwise the RB references are used, and of
				// several only the first is compared with each procedure's ControlID.
				Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ERAServiceIdentification> eraSerivceIdList = eraSerivceIdFactory.Find("ERAServicePaymentInfoUid = {0} AND ReferenceIDQualifier = {1}", spi.ERAServicePaymentInfoUid, "6R");
				if (eraSerivceIdList == null || eraSerivceIdList.Count != 1)
				{
					eraSerivceIdList = eraSerivceIdFactory.Find("ERAServicePaymentInfoUid = {0} AND ReferenceIDQualifier = {1}", spi.ERAServicePaymentInfoUid, "RB");
				}

				if (eraSerivceIdList != null && eraSerivceIdList.Count >= 1)
				{
					Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.SuperbillProcedure> backup_sbpList = Neo.Core.ObjectContext.EntityMapFactory.CreateEntityList<cyviRix.Prm.BusinessObject.SuperbillProcedure>(sbpList);
					for (int cnt = sbpList.Count - 1; cnt >= 0; cnt--)
					{
						if (sbpList[cnt].ControlID != eraSerivceIdList[0].ReferenceID)
						{
							sbpList.RemoveAt(cnt);
						}
					}
					//if 1 element remains in list return this element
					if (sbpList.Count == 1)
					{
						if (!AlreadyMapped(spi, sbpList[0].SuperbillProcedureUid))
						{
							spi.SuperbillProcedureUid = sbpList[0].SuperbillProcedureUid;
						}
						return true;
					}
					if (sbpList.Count == 0)
					{
						// If no procedure carries that reference, the list from before this filter
						// is restored so the later filters still have candidates; the charge and
						// modifier filters below have no such restore and can empty the list,
						// which ends in false.
						sbpList = Neo.Core.ObjectContext.EntityMapFactory.CreateEntityList<cyviRix.Prm.BusinessObject.SuperbillProcedure>(backup_sbpList);
					}
				}

				for (int cnt = sbpList.Count - 1; cnt >= 0; cnt--)
				{
					// Keeps procedures whose total charge equals the line's billed amount; a null
					// charge is compared as zero.
					if (sbpList[cnt].TotalChargeNull.GetValueOrDefault(0.00m) != spi.BilledAmountNull.GetValueOrDefault(-12345.00m))
					{
						sbpList.RemoveAt(cnt);
					}
				}

				//if 1 element remains in list return this element
				if (sbpList.Count == 1)
				{
					if (!AlreadyMapped(spi, sbpList[0].SuperbillProcedureUid))
					{
						spi.SuperbillProcedureUid = sbpList[0].SuperbillProcedureUid;
					}
					return true;
				}

				for (int cnt = sbpList.Count - 1; cnt >= 0; cnt--)
				{
					// A procedure survives only if it has as many modifiers as the line and each
					// of its ANSI codes is among the line's. Example: line modifiers 25 and 59
					// keep a procedure with 59 and 25, drop one with only 25 (count differs) and
					// one with 25 and 76 (76 is missing).
					Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.SuperbillProcedureModifier> sbpModifiersList = sbpList[cnt].SuperbillProcedureModifierSuperbillProcedure.GetReadOnlyList();
					if (sbpModifiersList.Count != modifiers.Count)
					{
						sbpList.RemoveAt(cnt);
						continue;
					}
					foreach (var sbpModifier in sbpModifiersList)
					{
						if (!modifiers.Contains(sbpModifier.ProcedureModifier.ANSICode))
						{
							sbpList.RemoveAt(cnt);
							break;
						}
					}
				}
				//if 1 element remains in list return this element
				if (sbpList.Count == 1)
				{
					if (!AlreadyMapped(spi, sbpList[0].SuperbillProcedureUid))
					{
						spi.SuperbillProcedureUid = sbpList[0].SuperbillProcedureUid;
					}
					return true;
				}

				// With several candidates still left, the first in DisplayOrder is linked.
				for (int cnt = 0; cnt < sbpList.Count; cnt++)
				{
					if (!AlreadyMapped(spi, sbpList[cnt].SuperbillProcedureUid))
					{
						spi.SuperbillProcedureUid = sbpList[cnt].SuperbillProcedureUid;
						return true;
					}
				}
				return false;
			}
			return false;
		}
		/// <summary>
		/// Links the line by reference number alone, ignoring procedure code. A single 6R reference
		/// is used; otherwise RB references are fetched, and none or more than one returns false.
		/// Among the superbill's active, non-void procedures, exactly one whose ControlID equals
		/// the reference must remain for the line to be linked.
		/// </summary>
		private bool MapProcedureBy6R(cyviRix.Prm.BusinessObject.ERAServicePaymentInfo spi, Guid SuperbillUid)
		{
			if (SuperbillUid == System.Guid.Empty)
			{
				return false;
			}
			if (spi.SuperbillProcedureUid != System.Guid.Empty) // Procedure was entered manually if superbill procedure uid has non empty value
				return false;

			cyviRix.Prm.BusinessObject.ERAServiceIdentificationFactory sif = new cyviRix.Prm.BusinessObject.ERAServiceIdentificationFactory(spi.Context);
			Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ERAServiceIdentification> sil = sif.Find("ERAServicePaymentInfoUid = {0} AND ReferenceIDQualifier = {1}", spi.ERAServicePaymentInfoUid, "6R");
			logger.Debug(String.Format("MapProcedureBy6R(sil from Factory): spi.ERAServicePaymentInfoUid = {0} AND ReferenceIDQualifier = {1}", spi.ERAServicePaymentInfoUid, "6R"));
			if (sil == null || sil.Count != 1)
			{
				sil = sif.Find("ERAServicePaymentInfoUid = {0} AND ReferenceIDQualifier = {1}", spi.ERAServicePaymentInfoUid, "RB");
				logger.Warn(String.Format("MapProcedureBy6R(sil from Factory fail over): spi.ERAServicePaymentInfoUid = {0} AND ReferenceIDQualifier = {1}", spi.ERAServicePaymentInfoUid, "RB"));
			}

			if (sil == null || sil.Count > 1)
			{
				return false;
			}
			logger.Debug(String.Format("MapProcedureBy6R(sil != null and sil.Count <= 1): sil.Count = {0}, SuperBillUuid = {1}, spi.ProcedureCode = {2}", sil.Count, SuperbillUid, spi.ProcedureCode));

			if (sil.Count == 0)
			{
				logger.Warn(String.Format("MapProcedureBy6R(sil.Count == 0)"));
				return false;
			}

			cyviRix.Prm.BusinessObject.SuperbillProcedureFactory sbpf = new cyviRix.Prm.BusinessObject.SuperbillProcedureFactory(spi.Context);
			Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.SuperbillProcedure> sbpl = null;
			Neo.Core.Qualifiers.DynamicQualifier q = new Neo.Core.Qualifiers.DynamicQualifier();
			q.AppendCondition("SuperbillUid", SuperbillUid);
			q.AppendCondition("Inactive", false);
			Neo.Core.FetchSpecification fs = new Neo.Core.FetchSpecification(sbpf.EntityMap);
			fs.Qualifier = q.Qualifer;
			sbpl = sbpf.Find(fs);
			sbpl.Sort("DisplayOrder");

			if (sbpl == null || sbpl.Count == 0)
			{
				return false;
			}

			// in case if procedure is voided then remove it from list
			int cnt = 0;
			// Both catch blocks only log the index and counts before rethrowing the same
			// exception.
			try
			{
				for (cnt = sbpl.Count - 1; cnt >= 0; cnt--)
				{
					if (sbpl[cnt].IsVoid)
						sbpl.RemoveAt(cnt);
				}
			}
			catch (Exception)
			{
				logger.Warn(string.Format("MapProcedureBy6R(cnt out of bounds for sbpl): cnt = {0}, SuperBillUuid = {1}, spi.ProcedureCode = {2}, sbpl.Count = {3} ", cnt, SuperbillUid, spi.ProcedureCode, sbpl.Count));
				throw;
			}

			try
			{
				for (cnt = sbpl.Count - 1; cnt >= 0; cnt--)
				{
					if (sbpl[cnt].ControlID != sil[0].ReferenceID)
					{
						sbpl.RemoveAt(cnt);
					}
				}
			}
			catch (Exception)
			{
				logger.Warn(string.Format("MapProcedureBy6R(cnt our of bounds for sbpl OR sil still has no Count): cnt = {0}, SuperBillUuid = {1}, spi.ProcedureCode = {2}, sbpl.Count = {3}, sil.Count = {4}", cnt, SuperbillUid, spi.ProcedureCode, sbpl.Count, sil.Count));
				throw;
			}
			//if 1 element remains in list return this element
			if (sbpl.Count == 1)
			{
				spi.SuperbillProcedureUid = sbpl[0].SuperbillProcedureUid;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Maps the Qualifier and Industry Codes, if they exist, for an instance of <see cref="cyviRix.Prm.BusinessObject.ERAServiceAmount" />
		/// </summary>
		/// <param name="eo">
		/// An instance of <see cref="Neo.Core.IEntityObject" /> that is a child of
		/// one of the Service Amount Reason Codes
		/// </param>
		private void MapERACodes(Neo.Core.IEntityObject eo)
		{
			// Links each code on the entity to a ListERACode row of the matching type: service
			// amounts by QualifierCode, remark codes by IndustryCode, every other entity by
			// GroupCode and ReasonCode. An active row with the same code and type is reused; with
			// several, they are sorted by UserDefined then LastModifiedDate, both descending, and
			// the first is taken. With none, a new active, non-user-defined row is created with
			// the code as its description, so unknown codes are added to the list instead of
			// rejected. Null codes are skipped.
			try
			{
				cyviRix.Prm.BusinessObject.ListERACodeFactory ecf = new cyviRix.Prm.BusinessObject.ListERACodeFactory(eo.Context);

				if (eo is cyviRix.Prm.BusinessObject.ERAServiceAmount)
				{
					if (eo.GetProperty("QualifierCode") != null)
					{
						// The type strings and property names in this method are matched literally
						// against stored rows and entity properties, so their spelling cannot
						// change here alone without changing which codes match.
						Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ListERACode> listERACode = ecf.Find("Code = {0} AND Type = {1} AND Inactive = {2}", eo.GetProperty("QualifierCode"), "service amount qualifer", 0);
						if (listERACode != null && listERACode.Count > 0)
						{
							//if there's more than 1, sort and take the first
							if (listERACode.Count > 1)
							{
								listERACode.Sort(new string[] { "UserDefined", "LastModifiedDate" }, Neo.Core.SortDirection.Descending);
							}
							eo.SetProperty("QualiferCodeERACodeUid", listERACode[0].ERACodeUid);
						}
						else
						{
							cyviRix.Prm.BusinessObject.ListERACode eraCode = ecf.CreateObject();
							if (eraCode != null)
							{
								eraCode.Code = (string)eo.GetProperty("QualifierCode");
								eraCode.Type = "service amount qualifer";
								eraCode.Description = eraCode.Code;
								eraCode.Notes = "ERAProcessor generated";
								eraCode.Inactive = false;
								eraCode.UserDefined = 0;
								eo.SetProperty("QualiferCodeERACodeUid", eraCode.ERACodeUid);
							}
						}
					}
				}
				else if (eo is cyviRix.Prm.BusinessObject.ERAHealthCareRemarkCode)
				{
					if (eo.GetProperty("IndustryCode") != null)
					{
						Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ListERACode> listERACode = ecf.Find("Code = {0} AND Type = {1} AND Inactive = {2}", eo.GetProperty("IndustryCode"), "remark", 0);
						if (listERACode != null && listERACode.Count > 0)
						{
							//if there's more than 1, sort and take the first
							if (listERACode.Count > 1)
							{
								listERACode.Sort(new string[] { "UserDefined", "LastModifiedDate" }, Neo.Core.SortDirection.Descending);
							}
							eo.SetProperty("IndustryCodeERACodeUid", listERACode[0].ERACodeUid);
						}
						else
						{
							cyviRix.Prm.BusinessObject.ListERACode eraCode = ecf.CreateObject();
							if (eraCode != null)
							{
								eraCode.Code = (string)eo.GetProperty("IndustryCode");
								eraCode.Type = "remark";
								eraCode.Description = eraCode.Code;
								eraCode.Notes = "ERAProcessor generated";
								eraCode.Inactive = false;
								eraCode.UserDefined = 0;
								eo.SetProperty("IndustryCodeERACodeUid", eraCode.ERACodeUid);
							}
						}
					}
				}
				else // ClaimAmount, ClaimAdjustment, ServiceAdjustment
				{
					if (eo.GetProperty("GroupCode") != null)
					{
						Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ListERACode> listERACode = ecf.Find("Code = {0} AND Type = {1} AND Inactive = {2}", eo.GetProperty("GroupCode"), "group", 0);
						if (listERACode != null && listERACode.Count > 0)
						{
							//if there's more than 1, sort and take the first
							if (listERACode.Count > 1)
							{
								listERACode.Sort(new string[] { "UserDefined", "LastModifiedDate" }, Neo.Core.SortDirection.Descending);
							}
							eo.SetProperty("GroupCodeERACodeUid", listERACode[0].ERACodeUid);
						}
						else
						{
							cyviRix.Prm.BusinessObject.ListERACode eraCode = ecf.CreateObject();
							if (eraCode != null)
							{
								eraCode.Code = (string)eo.GetProperty("GroupCode");
								eraCode.Type = "group";
								eraCode.Description = eraCode.Code;
								eraCode.Notes = "ERAProcessor generated";
								eraCode.Inactive = false;
								eraCode.UserDefined = 0;
								eo.SetProperty("GroupCodeERACodeUid", eraCode.ERACodeUid);
							}
						}
					}
					if (eo.GetProperty("ReasonCode") != null)
					{
						Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ListERACode> listERACode = ecf.Find("Code = {0} AND Type = {1} AND Inactive = {2}", eo.GetProperty("ReasonCode"), "reason", 0);
						if (listERACode != null && listERACode.Count > 0)
						{
							//if there's more than 1, sort and take the first
							if (listERACode.Count > 1)
							{
								listERACode.Sort(new string[] { "UserDefined", "LastModifiedDate" }, Neo.Core.SortDirection.Descending);
							}
							eo.SetProperty("ReasonCodeERACodeUid", listERACode[0].ERACodeUid);
						}
						else
						{
							cyviRix.Prm.BusinessObject.ListERACode eraCode = ecf.CreateObject();
							if (eraCode != null)
							{
								eraCode.Code = (string)eo.GetProperty("ReasonCode");
								eraCode.Type = "reason";
								eraCode.Description = eraCode.Code;
								eraCode.Notes = "ERAProcessor generated";
								eraCode.Inactive = false;
								eraCode.UserDefined = 0;
								eo.SetProperty("ReasonCodeERACodeUid", eraCode.ERACodeUid);
							}
						}
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
		}
		private void MapProvider(cyviRix.Prm.BusinessObject.ERAClaimPaymentInfo pi)
		{
			cyviRix.Prm.BusinessObject.ProviderFactory providerFactory = new cyviRix.Prm.BusinessObject.ProviderFactory(pi.Context);
			Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.Provider> providerList = null;
			foreach (cyviRix.Prm.BusinessObject.ERAClaimEntity claimEntity in pi.ERAClaimEntityERAClaimPaymentInfo)
			{
				if (claimEntity.IDCode != null)
				{
					if (claimEntity.IdentifierCode == "82" && claimEntity.TypeQualifier == "1")
					{
						switch (claimEntity.IDCodeQualifier)
						{
							case "34":
							case "BD":
							case "BS":
							case "FI":
							case "MC":
							case "PC":
							case "SL":
							case "UP":
							case "XX":
							default:
								break;
						}
						providerList = providerFactory.Find("ExternalID = {0}", claimEntity.IDCode);
						if (providerList != null && providerList.Count == 1)
						{
							pi.ProviderUid = providerList[0].PersonUid;
							break;
						}
					}
				}
			}
		}
		/// <summary>
		/// Finds which of the superbill's account insurances this payment belongs to and credits
		/// the payment to that carrier in ERAPayers. Four passes over the ordered insurances run
		/// until one maps: a 74 entity's IDCode equal to the plan member ID, a QC entity with
		/// qualifier HN, MI or MR, an IL entity with HN or MI, and finally the claim status code (1
		/// or 19 for display order 1, 2 or 20 for 2, 3 or 21 for 3). Each pass also requires the
		/// carrier to be a key in ERAPayers.
		/// </summary>
		private int? MapClaimAmount(cyviRix.Prm.BusinessObject.ERAClaimPaymentInfo pi)
		{
			if (logger.IsDebugEnabled) logger.Debug(string.Format("MapClaimAmount: ERAClaimPaymentInfo ClaimSubmitterID[{0}]", pi.ClaimSubmitterID));

			int? DisplayOrder = null;

			// Without a superbill, or further down without a current account period, no payer is
			// credited and null is returned.
			if (pi.Superbill == null)
			{
				if (logger.IsDebugEnabled) logger.Debug(string.Format("MapClaimAmount: ERAClaimPaymentInfo ClaimSubmitterID[{0}]  ClaimSubmitter not mapped to a superbill.", pi.ClaimSubmitterID));
				return DisplayOrder;
			}

			//can be null, if the superbill has an interchange or claim id mismatch, but still had a matching claim submitter id
			//	Face it, someone who was testing out the interchange changed the Superbill Id, and/or the Claim Id needed to be newed up because
			//	the ParentUid was Empty.

			cyviRix.Prm.BusinessObject.ERAClaimEntityFactory entityFactory = new cyviRix.Prm.BusinessObject.ERAClaimEntityFactory(pi.Context);
			cyviRix.Prm.BusinessObject.AccountPeriod accountPeriod = pi.Superbill.CurrentAccountPeriod;
			cyviRix.Prm.BusinessObject.AccountInsurance aiMapped = null;
			if (accountPeriod == null)
			{
				if (logger.IsDebugEnabled) logger.Debug(string.Format("MapClaimAmount: ERAClaimPaymentInfo ClaimSubmitterID[{0}]  No insurance for current account period.", pi.ClaimSubmitterID));
				return DisplayOrder;
			}
			Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.AccountInsurance> insuranceOrder = accountPeriod.GetOrderedInsuranceList();

			if (aiMapped == null)
			{
				// The outer loop is not left on a match, so a later insurance in the ordered list
				// that also matches replaces the earlier one.
				foreach (cyviRix.Prm.BusinessObject.AccountInsurance ai in insuranceOrder)
				{
					Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ERAClaimEntity> entities = entityFactory.Find("ERAClaimPaymentInfoUid = {0} AND IdentifierCode = {1}", pi.ERAClaimPaymentInfoUid, "74");
					if (entities.Count > 0)
					{
						foreach (cyviRix.Prm.BusinessObject.ERAClaimEntity e in entities)
						{
							cyviRix.Prm.BusinessObject.PersonInsurancePlan personInsurancePlan = ai.PersonInsurancePlan;
							if (personInsurancePlan != null)
							{
								if (e.IDCode == personInsurancePlan.PlanMemberID)
								{
									if (logger.IsDebugEnabled) logger.Debug(string.Format("MapClaimAmount: ERAClaimPaymentInfo ClaimSubmitterID[{0}] IDCodeQualifier[{1}] IDCode[{2}]", pi.ClaimSubmitterID, "74", e.IDCode));
									if (this.ERAPayers.ContainsKey(personInsurancePlan.InsurancePlan.InsuranceCarrierUid))
									{
										aiMapped = ai;
									}
									// This break ends the entity loop at the first member ID match
									// even when the carrier is not in ERAPayers, so further 74
									// entities are not checked against this insurance.
									break;
								}
							}
						}
					}
				}
			}

			if (aiMapped == null)
			{
				foreach (cyviRix.Prm.BusinessObject.AccountInsurance ai in insuranceOrder)
				{
					Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ERAClaimEntity> entities =
						entityFactory.Find("ERAClaimPaymentInfoUid = {0} AND IdentifierCode = {1} AND IDCodeQualifier IN ({2}, {3}, {4})", pi.ERAClaimPaymentInfoUid, "QC", "HN", "MI", "MR");
					if (entities.Count > 0)
					{
						foreach (cyviRix.Prm.BusinessObject.ERAClaimEntity e in entities)
						{
							cyviRix.Prm.BusinessObject.PersonInsurancePlan personInsurancePlan = ai.PersonInsurancePlan;
							if (personInsurancePlan != null)
							{
								if (e.IDCode == personInsurancePlan.PlanMemberID)
								{
									if (logger.IsDebugEnabled) logger.Debug(string.Format("MapClaimAmount: ERAClaimPaymentInfo ClaimSubmitterID[{0}] IDCodeQualifier[{1}] IDCode[{2}]", pi.ClaimSubmitterID, "QC", e.IDCode));
									if (this.ERAPayers.ContainsKey(personInsurancePlan.InsurancePlan.InsuranceCarrierUid))
									{
										aiMapped = ai;
										break;
									}
								}
							}
						}
					}
				}
			}

			if (aiMapped == null)
			{
				foreach (cyviRix.Prm.BusinessObject.AccountInsurance ai in insuranceOrder)
				{
					Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ERAClaimEntity> entities = entityFactory.Find("ERAClaimPaymentInfoUid = {0} AND IdentifierCode = {1} AND IDCodeQualifier IN ({2}, {3})", pi.ERAClaimPaymentInfoUid, "IL", "HN", "MI");
					if (entities.Count > 0)
					{
						foreach (cyviRix.Prm.BusinessObject.ERAClaimEntity e in entities)
						{
							cyviRix.Prm.BusinessObject.PersonInsurancePlan personInsurancePlan = ai.PersonInsurancePlan;
							if (personInsurancePlan != null)
							{
								if (e.IDCode == personInsurancePlan.PlanMemberID)
								{
									if (logger.IsDebugEnabled) logger.Debug(string.Format("MapClaimAmount: ERAClaimPaymentInfo ClaimSubmitterID[{0}] IDCodeQualifier[{1}] IDCode[{2}]", pi.ClaimSubmitterID, "IL", e.IDCode));
									if (this.ERAPayers.ContainsKey(personInsurancePlan.InsurancePlan.InsuranceCarrierUid))
									{
										aiMapped = ai;
										break;
									}
								}
							}
						}
					}
				}
			}

			if (aiMapped == null)
			{
				foreach (cyviRix.Prm.BusinessObject.AccountInsurance ai in insuranceOrder)
				{
					cyviRix.Prm.BusinessObject.PersonInsurancePlan personInsurancePlan = ai.PersonInsurancePlan;
					if (personInsurancePlan != null)
					{
						// Only the claim status code chooses the insurance here, through its
						// display order, with no ID comparison.
						switch (pi.ClaimStatusCode)
						{
							case "1":
							case "19":
								if (ai.DisplayOrder == 1 && this.ERAPayers.ContainsKey(personInsurancePlan.InsurancePlan.InsuranceCarrierUid))
									aiMapped = ai;
								break;
							case "2":
							case "20":
								if (ai.DisplayOrder == 2 && this.ERAPayers.ContainsKey(personInsurancePlan.InsurancePlan.InsuranceCarrierUid))
									aiMapped = ai;
								break;
							case "3":
							case "21":
								if (ai.DisplayOrder == 3 && this.ERAPayers.ContainsKey(personInsurancePlan.InsurancePlan.InsuranceCarrierUid))
									aiMapped = ai;
								break;
							default:
								break;
						}
					}
				}

				if (logger.IsDebugEnabled) logger.Debug(string.Format("MapClaimAmount: ERAClaimPaymentInfo ClaimSubmitterID[{0}] ClaimStatusCode[{1}]", pi.ClaimSubmitterID, pi.ClaimStatusCode));
			}

			if (aiMapped != null)
			{
				foreach (Guid guid in this.ERAPayers.Keys)
				{
					if (logger.IsDebugEnabled) logger.Debug(string.Format(
						"MapClaimAmount: ERAClaimPaymentInfo ClaimSubmitterID[{0}]  ERAPayers.InsuranceCarrierUid[{1}] aiMapped.InsuranceCarrierUid[{2}]",
						pi.ClaimStatusCode, guid.ToString(), aiMapped.PersonInsurancePlan.InsurancePlan.InsuranceCarrierUid.ToString()));

					// Every pass required the carrier to be a key, so this scan always finds it
					// once aiMapped is set.
					if (aiMapped.PersonInsurancePlan.InsurancePlan.InsuranceCarrierUid == guid)
					{
						DisplayOrder = aiMapped.DisplayOrder;
						// Only non-negative payments are added, but the claim counts either way.
						// Example: payments of 40 and -10 for one carrier leave Amount 40 and
						// claimCount 2, which MapInsuranceCarriers then uses.
						if (this.ERAPayers[guid].Amount == -1.0M)
							this.ERAPayers[guid].Amount = pi.ClaimPaymentAmount >= decimal.Zero ? pi.ClaimPaymentAmount : decimal.Zero;
						else
							this.ERAPayers[guid].Amount += pi.ClaimPaymentAmount >= decimal.Zero ? pi.ClaimPaymentAmount : decimal.Zero;
						this.ERAPayers[guid].claimCount++;
						return DisplayOrder;
					}
				}
			}
			if (logger.IsDebugEnabled) logger.Debug(string.Format("MapClaimAmount: ERAClaimPaymentInfo ClaimSubmitterID[{0}]  Not Found", pi.ClaimStatusCode));

			return null;
		}
		/// <summary>
		/// Looks the superbill up by ExternalID equal to the ClaimSubmitterID and acts only on
		/// exactly one match. An existing SuperbillUid is kept even if it differs, and the CPI XML
		/// gets a SuperbillUid attribute only the first time. The payer is credited through
		/// MapClaimAmount only on a unique match, so unmatched claims add nothing toward deposits.
		/// </summary>
		private int? MapSuperbill(cyviRix.Prm.BusinessObject.ERAClaimPaymentInfo pi, System.Xml.XmlDocument xmlDoc)
		{
			if (logger.IsDebugEnabled) logger.Debug("MapSuperbill");
			if (pi.ClaimSubmitterID == null)
			{
				return null;
			}
			Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.ViewSuperbill> superbills = new cyviRix.Prm.BusinessObject.ViewSuperbillFactory(pi.Context).Find("ExternalID = {0}", pi.ClaimSubmitterID);
			if (superbills.Count == 1)
			{
				if (pi.SuperbillUid == System.Guid.Empty)
				{
					pi.SuperbillUid = superbills[0].SuperbillUid;
				}
				if (xmlDoc != null)
				{
					// Relies on the document root being the CPI element that getCPIXML creates.
					System.Xml.XmlNode cpiNode = xmlDoc.SelectSingleNode("CPI");
					System.Xml.XmlAttribute attrSuperbillUid = cpiNode.Attributes["SuperbillUid"];
					if (attrSuperbillUid == null)
					{
						attrSuperbillUid = xmlDoc.CreateAttribute("SuperbillUid");
						attrSuperbillUid.Value = pi.SuperbillUid.ToString();
						cpiNode.Attributes.Append(attrSuperbillUid);
					}
				}
				return MapClaimAmount(pi);
			}

			return null;
		}
		/// <summary>
		/// Reloads the XML stored earlier in ProcessStatus, or starts a new document with an empty
		/// CPI root; LoadXml throws if the stored text is not XML.
		/// </summary>
		private System.Xml.XmlDocument getCPIXML(cyviRix.Prm.BusinessObject.ERAClaimPaymentInfo cpi)
		{
			System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
			string cpiXML = cpi.ProcessStatus;
			if (!String.IsNullOrEmpty(cpiXML))
			{
				xmlDoc.LoadXml(cpiXML);
				return xmlDoc;
			}
			System.Xml.XmlElement CPI = xmlDoc.CreateElement("CPI");
			xmlDoc.AppendChild(CPI);
			return xmlDoc;
		}
		#endregion
	}
}
