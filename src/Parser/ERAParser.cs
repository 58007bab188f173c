using System;
using System.Xml;
using System.Collections.Generic;

namespace cyviRix.Framework.eRARules.Parser
{
    /// <summary>
    /// Parser class to parse the ERA message
    /// </summary>
    /// <remarks></remarks>
    public class ERAParser
    {

        #region Member variables declaration

        string _ERAMsg;
        string[] _ERAMsgArr;
        string _VersionNumber = "00401";

        //Variables to parse the ERA XML Structure
        string ERA_XML_STRUCTURE_4010 = "<ISA><loopGS loopRepeat=\"-1\"><GS name=\"Functional Group Header\" usage=\"R\"/><loopHeader loopRepeat=\"-1\"><ST name=\"Transaction Set Header\" usage=\"R\" /><BPR name=\"Financial Information\" usage=\"R\" /><TRN name=\"Reassociation Trace Number\" usage=\"R\" /><CUR name=\"Foreign Currency Information\" /><REF name=\"Reference Identification\" usage=\"S\" defaultRepeat=\"-1\" /><DTM name=\"Production Date\" /><loop1000A loopRepeat=\"1\"><N1 name=\"Payer Identification\" usage=\"R\" /><N3 name=\"Payer Address\" usage=\"R\" /><N4 name=\"Payer City, State, ZIP Code\" usage=\"R\" /><REF name=\"Aditional Payer Identification\" defaultRepeat=\"4\" /><PER name=\"Payer Contact Information\" usage=\"S\" defaultRepeat=\"-1\" /></loop1000A><loop1000B loopRepeat=\"1\"><N1 name=\"Payee Identification\" usage=\"R\" /><N3 name=\"Payee Address\" /><N4 name=\"Payee City, State, ZIP Code\" /><REF name=\"Aditional Payee Identification\" defaultRepeat=\"-1\" /></loop1000B><loop2000 loopRepeat=\"-1\"><LX name=\"Header Number\" /><TS3 name=\"Provider Summary Information\" /><TS2 name=\"Provider Supplemental Summary Information\" /><loop2100 loopRepeat=\"-1\"><CLP name=\"Claim Payment Information\" usage=\"R\" /><CAS name=\"Claim Adjustment\" usage=\"S\" defaultRepeat=\"99\" /><NM1 name=\"Patient Information\" usage=\"R\" defaultRepeat=\"9\" /><MIA name=\"Inpatient Adjudication Information\" /><MOA name=\"Outpatient Adjudication Information\" /><REF name=\"Other Claim Indentification\" defaultRepeat=\"99\" /><DTM name=\"Claim Date\" defaultRepeat=\"4\" /><PER name=\"Claim Contact Information\" defaultRepeat=\"3\" /><AMT name=\"Claim Supplemental Information\" defaultRepeat=\"14\" /><QTY name=\"Claim Supplemental Information Quantity\" defaultRepeat=\"15\" /><loop2110 loopRepeat=\"-1\"><SVC name=\"Service Payment Information\" /><DTM name=\"Service Date\" defaultRepeat=\"3\" /><CAS name=\"Service Adjustment\" defaultRepeat=\"99\" /><REF name=\"Service Identification\" defaultRepeat=\"17\" /><AMT name=\"Service Supplemental Amount\" defaultRepeat=\"12\" /><QTY name=\"Service Supplemental Quantity\" defaultRepeat=\"6\" /><LQ name=\"Health Care Remark Codes\" defaultRepeat=\"-1\" /></loop2110></loop2100></loop2000><PLB name=\"Provider Adjustment\" defaultRepeat=\"-1\" /><SE name=\"Transaction Set Trailer\" usage=\"R\"/></loopHeader><GE name=\"Functional Group Trailer\" usage=\"R\"/></loopGS><IEA name=\"Interchange Control Trailer\" usage=\"R\"/></ISA>";
        string ERA_XML_STRUCTURE_5010 = "<ISA><loopGS loopRepeat=\"-1\"><GS name=\"Functional Group Header\" usage=\"R\"/><loopHeader loopRepeat=\"-1\"><ST name=\"Transaction Set Header\" usage=\"R\" /><BPR name=\"Financial Information\" usage=\"R\" /><TRN name=\"Reassociation Trace Number\" usage=\"R\" /><CUR name=\"Foreign Currency Information\" /><REF name=\"Reference Identification\" usage=\"S\" defaultRepeat=\"-1\" /><DTM name=\"Production Date\" /><loop1000A loopRepeat=\"1\"><N1 name=\"Payer Identification\" usage=\"R\" /><N3 name=\"Payer Address\" usage=\"R\" /><N4 name=\"Payer City, State, ZIP Code\" usage=\"R\" /><REF name=\"Aditional Payer Identification\" defaultRepeat=\"4\" /><PER name=\"Payer Contact Information\" usage=\"S\" defaultRepeat=\"-1\" /></loop1000A><loop1000B loopRepeat=\"1\"><N1 name=\"Payee Identification\" usage=\"R\" /><N3 name=\"Payee Address\" /><N4 name=\"Payee City, State, ZIP Code\" /><REF name=\"Aditional Payee Identification\" defaultRepeat=\"-1\" /><RDM name=\"Remittance Delivery Method\" usage=\"S\" /></loop1000B><loop2000 loopRepeat=\"-1\"><LX name=\"Header Number\" /><TS3 name=\"Provider Summary Information\" /><TS2 name=\"Provider Supplemental Summary Information\" /><loop2100 loopRepeat=\"-1\"><CLP name=\"Claim Payment Information\" usage=\"R\" /><CAS name=\"Claim Adjustment\" usage=\"S\" defaultRepeat=\"99\" /><NM1 name=\"Patient Information\" usage=\"R\" defaultRepeat=\"9\" /><MIA name=\"Inpatient Adjudication Information\" /><MOA name=\"Outpatient Adjudication Information\" /><REF name=\"Other Claim Indentification\" defaultRepeat=\"99\" /><DTM name=\"Claim Date\" defaultRepeat=\"4\" /><PER name=\"Claim Contact Information\" defaultRepeat=\"3\" /><AMT name=\"Claim Supplemental Information\" defaultRepeat=\"14\" /><QTY name=\"Claim Supplemental Information Quantity\" defaultRepeat=\"15\" /><loop2110 loopRepeat=\"-1\"><SVC name=\"Service Payment Information\" /><DTM name=\"Service Date\" defaultRepeat=\"3\" /><CAS name=\"Service Adjustment\" defaultRepeat=\"99\" /><REF name=\"Service Identification\" defaultRepeat=\"25\" /><AMT name=\"Service Supplemental Amount\" defaultRepeat=\"12\" /><QTY name=\"Service Supplemental Quantity\" defaultRepeat=\"6\" /><LQ name=\"Health Care Remark Codes\" defaultRepeat=\"-1\" /></loop2110></loop2100></loop2000><PLB name=\"Provider Adjustment\" defaultRepeat=\"-1\" /><SE name=\"Transaction Set Trailer\" usage=\"R\"/></loopHeader><GE name=\"Functional Group Trailer\" usage=\"R\"/></loopGS><IEA name=\"Interchange Control Trailer\" usage=\"R\"/></ISA>";

        XmlDocument _ERAXMLStructure = new XmlDocument();
        XmlDocument _ERAXML = new XmlDocument();
        XmlNode _ERAXMLStructureCursor;
        XmlNode _ERAXMLCurrentNode;

        char _segmentDelimiter = '~';
        public char _dataElementDelimiter = '*';
        char _subelementDelimiter = ':';

        bool _NextISA;

        #endregion

        #region Class Constructor

        /// <summary>
        /// Constructor to set the ERA message
        /// </summary>
        /// <param name="sERAMsg">The ERA message to be parsed</param>
        /// <remarks></remarks>
        public ERAParser(string sERAMsg)
        {
            _ERAMsg = sERAMsg;
        }

        #endregion

        #region Member methods

        /// <summary>
        /// The method is used to indentify there is  ISA segment to be processed
        /// </summary>
        /// <returns>true is there is one more ISA segment</returns>
        /// <remarks></remarks>
        public bool HasISA()
        {
            // This always returns false, whatever InitNextISA stored.
            _NextISA = false;
            return (_NextISA);
        }

        /// <summary>
        /// The method is used to find out if there is any messsage left to be processed on next ISA segment
        /// </summary>
        /// <param name="index">current pointer/index of ERA segment</param>
        /// <remarks></remarks>
        private void InitNextISA(int index)
        {
            if (index == _ERAMsgArr.Length - 1)
            {
                _NextISA = false;
            }
            else
            {
                _NextISA = true;
                _ERAMsg = "";
                for (int i = index, loopTo = _ERAMsgArr.Length - 2; i <= loopTo; i++)
                    _ERAMsg += _ERAMsgArr[i] + _segmentDelimiter;
            }
        }

        /// <summary>
        /// The method is used to split the ERA message into segments
        /// </summary>
        /// <param name="segmentDelimiter">segment delimiter</param>
        /// <param name="ERAMsg">the ERA message to be split</param>
        /// <returns>array of segments of ERA messages</returns>
        /// <remarks>If the message has no LX segment, an LX segment is inserted before the first CLP segment.</remarks>
        public string[] GetERASegments(char segmentDelimiter, ref string ERAMsg)
        {

            List<string> arrERAMsg = new List<string>(ERAMsg.Split(segmentDelimiter));

            int index = 0;
            bool LXAlreadyExists = false;
            foreach (string msg in arrERAMsg)
            {
                index++;

                // If there is already a "LX" then no point of ading LX. Ignore.
                if (msg.TrimStart().StartsWith("LX"))
                {
                    LXAlreadyExists = true;
                }

                if (msg.TrimStart().StartsWith("CLP") && !LXAlreadyExists)
                {
                    // The LX is inserted before the first CLP only. Insert shifts the list while
                    // it is being enumerated, so the break is required to stop List from throwing.
                    arrERAMsg.Insert(index - 1, "LX*1");
                    break;
                }

            }
            return arrERAMsg.ToArray();

        }

        /// <summary>
        /// The main method to parse whole ERA message into XML 
        /// This methods calls all other methods
        /// </summary>
        /// <returns>The XML document</returns>
        /// <remarks></remarks>
        public XmlDocument ParseMessage()
        {
            _ERAXML.LoadXml("<ISA/>");

            _ERAMsg = InitISASegment();
            _ERAMsgArr = GetERASegments(_segmentDelimiter, ref _ERAMsg);

            char[] trimChar = { '\r', '\n', '\t', ' ' };

            _ERAXMLStructureCursor = _ERAXMLStructure.DocumentElement;
            _ERAXMLCurrentNode = _ERAXML.DocumentElement;

            //Parse and create the node cursor
            for (int i = 0, loopTo = _ERAMsgArr.Length - 2; i <= loopTo; i++)
            {
                try
                {
                    _ERAMsgArr[i] = _ERAMsgArr[i].TrimStart(trimChar);
                    XmlNode oERAXMLNode = ParseSegment(_ERAMsgArr[i]);

                    GenerateNode(ref _ERAXMLStructureCursor, ref _ERAXMLCurrentNode, oERAXMLNode, i);

                    // The new segment becomes the current node, so GenerateNode appends the next
                    // segment to its parent by first stepping up one level.
                    _ERAXMLCurrentNode = oERAXMLNode;


                    if (_ERAMsgArr[i].StartsWith("IEA", StringComparison.CurrentCulture))
                    {
                        // ++i passes the index of the segment after the IEA; the remaining segments
                        // are then joined into _ERAMsg with their delimiters.
                        InitNextISA(++i);
                        break;
                    }

                }
                catch (Exception ex)
                {
                    throw new Exception("Parser error at segment number (" + i + "):" + _ERAMsgArr[i], ex);
                }
            }

            return _ERAXML;
        }

        /// <summary>
        /// The method is to parse ISA segment specifically for ending indicators for data element and segment
        /// and to load the XML structure against the version number
        /// </summary>
        /// <returns></returns>
        /// <remarks></remarks>
        private string InitISASegment()
        {
            string[] arrISAStructure;
            string DateTime;
            string[] arrDateTime;

            // ISA is fixed width, so the 4th character is always the element delimiter.
            _dataElementDelimiter = _ERAMsg.Substring(3, 1).ToCharArray()[0];

            // The first 106 characters are the whole ISA segment including its terminator.
            // Splitting gives ISA16 at index 16, whose first character is the sub-element
            // separator and whose second character is the segment terminator.
            arrISAStructure = _ERAMsg.Substring(0, 106).Split(_dataElementDelimiter);

            _subelementDelimiter = arrISAStructure[16].Substring(0, 1).ToCharArray()[0];

            _segmentDelimiter = arrISAStructure[16].Substring(1, 1).ToCharArray()[0];

            _VersionNumber = arrISAStructure[12];
            LoadXMLVersion(ref _VersionNumber);

            _ERAXML.DocumentElement.SetAttribute("SenderID", arrISAStructure[6].Trim());
            _ERAXML.DocumentElement.SetAttribute("ReceiverID", arrISAStructure[8].Trim());

            // ISA09 is YYMMDD and ISA10 is HHMM. For example, "230115" and "1405" become
            // "2023/01/15 14:05", which is later written as 2023-01-15T14:05:00. The century is
            // always taken as 20.
            DateTime = "20" + arrISAStructure[9].Substring(0, 2) + "/" + arrISAStructure[9].Substring(2 , 2) + "/" + arrISAStructure[9].Substring(4 , 2) + " " + arrISAStructure[10].Substring(0, 2) + ":" + arrISAStructure[10].Substring(2, 2);
            arrDateTime = DateTime.Split(' ');

            string[] arrDate = arrDateTime[0].Split('/');
            string[] arrTime = arrDateTime[1].Split(':');

            System.DateTime oDateTime = new DateTime(Convert.ToInt32(arrDate[0]), Convert.ToInt32(arrDate[1]), Convert.ToInt32(arrDate[2]), Convert.ToInt32(arrTime[0]), Convert.ToInt32(arrTime[1]), 0);
            _ERAXML.DocumentElement.SetAttribute("DateTime", oDateTime.ToString("s"));

            _ERAXML.DocumentElement.SetAttribute("UsageIndicator", arrISAStructure[15]);

            // The rest of the message after the ISA segment is returned. The ISA data itself goes
            // into attributes on the root element, not into a child node.
            return _ERAMsg.Substring(106);
        }

        /// <summary>
        /// To update the ERA XML structure cursor on how the node is repeated based on repeat and loopRepeat attr
        /// </summary>
        /// <param name="oStructureNode">the structure node that becomes the cursor</param>
        /// <returns></returns>
        /// <remarks></remarks>
        private XmlNode UpdateStructureCursor(XmlNode oStructureNode)
        {
            XmlElement oStructureElement = (XmlElement)oStructureNode;

            // 1. Check if we are currently updating loop repeat pattern update
            // 1.1 if so, update the loopRepeat attribute of the node
            // 1.2 otherwise, update the repeat attribute of the node
            // 2. ensure that loopRepeat and repeat pattern is set
            string loopRepeat = oStructureElement.GetAttribute("loopRepeat");
            if (loopRepeat == "")
            {
                string repeat = oStructureElement.GetAttribute("repeat");
                if (repeat == "")
                    repeat = oStructureElement.GetAttribute("defaultRepeat");

                int repeatCount;
                if (repeat == "")
                    repeatCount = 0; // only occur once
                else if (repeat == "-1")
                    repeatCount = -1; // infinitely repeat
                else
                    repeatCount = Convert.ToInt32(repeat) - 1; // repeats 0 - * times

                // The stored value is a countdown. The next call reads repeat before
                // defaultRepeat, so each further match lowers it by one until it reaches "0". "-1"
                // stays "-1", so that segment is never exhausted.
                oStructureElement.SetAttribute("repeat", repeatCount.ToString());

            }
            else
            {
                int loopRepeatCount;
                if (loopRepeat == "-1")
                    loopRepeatCount = -1; // infinitely repeat
                else
                    loopRepeatCount = Convert.ToInt32(loopRepeat) - 1; // repeats 0 - * times

                // loopRepeat counts down the same way. A loop with loopRepeat "1" becomes "0"
                // after its first opening and is then skipped by the loopRepeat filter in
                // GenerateNode, so loop1000A and loop1000B open once per structure load.
                oStructureElement.SetAttribute("loopRepeat", loopRepeatCount.ToString());
            }

            return oStructureNode;
        }

        /// <summary>
        /// To update the ERA XML structure cursor on removing repeat attribute for each of its child node when a loop is being processed
        /// </summary>
        /// <param name="oLoopNode">the node has loop repeat attribute created for all repeatable parent node, e.g. loopHeader, loop2000</param>
        /// <remarks></remarks>
        private void UpdateStructureCursorRepeatAttribute(XmlNode oLoopNode)
        {
            foreach (XmlElement oNode in oLoopNode.ChildNodes)
            {
                // loopRepeat attribute is only preserved for node like loopHeader or loop2000
                if (oNode.GetAttribute("loopRepeat") == "")
                {
                    if (oNode.HasAttribute("repeat")) oNode.RemoveAttribute("repeat");
                }
            }
        }
        /// <summary>
        /// To parse the segment in ERA message
        /// </summary>
        /// <param name="sSegment">the segment to be parsed</param>
        /// <returns>the new node that represents the segment</returns>
        /// <remarks></remarks>
        private XmlNode ParseSegment(string sSegment)
        {
            string[] arrStr = sSegment.Split(_dataElementDelimiter);
            // the name of the segment is the first element
            string sElementName = arrStr[0];
            XmlElement oSegment = _ERAXML.CreateElement(sElementName);

            for (int i = 1; i < arrStr.Length; i++)
            {
                string sDataElementName = sElementName + "." + i.ToString();

                XmlElement oElementItem = _ERAXML.CreateElement(sDataElementName);

                string[] sDataElementArr = arrStr[i].Split(_subelementDelimiter);

                // Only elements that contain the sub-element separator get numbered children (for
                // example SVC.1.1, SVC.1.2). Other elements keep their raw text in CDATA.
                if (sDataElementArr.Length > 1)
                {
                    ParseDataElement(ref oElementItem, sDataElementArr, sDataElementName);
                }
                else
                {
                    var oCDataText = _ERAXML.CreateCDataSection(arrStr[i]);
                    oElementItem.AppendChild(oCDataText);
                }
                oSegment.AppendChild(oElementItem);
            }
            return oSegment;
        }

        /// <summary>
        /// To parse a composite element and create the nodes for each sub element
        /// </summary>
        /// <param name="oElementItem">parent node</param>
        /// <param name="sDataElementArr">a string array representing all sub elements</param>
        /// <param name="sDataElementName">the name of the parent node</param>
        /// <remarks></remarks>
        private void ParseDataElement(ref XmlElement oElementItem, string[] sDataElementArr, string sDataElementName)
        {
            for (int i = 0; i < sDataElementArr.Length; i++)
            {
                XmlElement oSubElementItem = _ERAXML.CreateElement(sDataElementName + "." + (i + 1).ToString());

                var oCDataText = _ERAXML.CreateCDataSection(sDataElementArr[i]);
                oSubElementItem.AppendChild(oCDataText);
                oElementItem.AppendChild(oSubElementItem);
            }

        }

        /// <summary>
        /// To find the position of the first sibling that has the same name as the given node
        /// </summary>
        /// <param name="oSearchNode">the node to be located</param>
        /// <returns>the index among the parent's child nodes, 0 if there is no parent</returns>
        /// <remarks></remarks>
        private int GetNodeLocation(XmlNode oSearchNode)
        {
            if (oSearchNode.ParentNode != null)
            {
                // Position is counted over all child nodes and stops at the first one with the
                // same name. In the 4010 and 5010 structures each name appears once per parent, so
                // this is the child's index.
                int location = 0;
                foreach (XmlNode oNode in oSearchNode.ParentNode.ChildNodes)
                {
                    if (oNode.Name == oSearchNode.Name)
                        return location;
                    location++;
                }
            }
            return 0;
        }


        /// <summary>
        /// Generate the XML node for the segment based on parsed ERA XML structure
        /// </summary>
        /// <param name="oERAXMLStructureCursor">XML structure cursor</param>
        /// <param name="oERAXMLCurrentNode">XML current structure node cursor</param>
        /// <param name="oNewNode">the new list of nodes generated from newly parsed segment</param>
        /// <param name="i">index of the newly parsed segment - used for error message</param>
        /// <remarks></remarks>
        private void GenerateNode(ref XmlNode oERAXMLStructureCursor, ref XmlNode oERAXMLCurrentNode, XmlNode oNewNode, int i)
        {
            string newSegment = oNewNode.Name;
            XmlNode nextNode;

            // Case where we could stay in the current structure cursor (or continue from it) as the next node is one of the child node
            nextNode = oERAXMLStructureCursor.SelectSingleNode(newSegment + "[string(@repeat) != '0']");

            if (nextNode != null)
            {
                oERAXMLCurrentNode.AppendChild(oNewNode);
                ((XmlElement)oERAXMLStructureCursor).SetAttribute("lastNode", GetNodeLocation(nextNode).ToString());
                oERAXMLStructureCursor = UpdateStructureCursor(nextNode);
            }
            // Case where it is a repeatable table containing this node and we are on the first child node of this repeatable table
            else if (oERAXMLStructureCursor.ChildNodes.Count > 0 && oERAXMLStructureCursor.SelectSingleNode(".//*[string(@loopRepeat) != '0']/" + newSegment + "[string(@repeat) != '0']") != null)
            {
                // The first match in document order is taken, so when a segment name (REF, DTM,
                // CAS) occurs in several nested loops, the outermost loop still open wins.
                nextNode = oERAXMLStructureCursor.SelectSingleNode(".//*[string(@loopRepeat) != '0']/" + newSegment + "[string(@repeat) != '0']");
                int nextNodeLocation = GetNodeLocation(nextNode);
                int currentNodeLocation = 0;
                string lastNodeLocation = ((XmlElement)nextNode.ParentNode).GetAttribute("lastNode");

                if (lastNodeLocation != "")
                    currentNodeLocation = Convert.ToInt32(lastNodeLocation);

                XmlNode duplicatedNode = oERAXMLCurrentNode.SelectSingleNode(nextNode.ParentNode.Name);

                // we create a new list of repeatable table if
                // 1. the current node location is before or equal to the current lastNode of the loop or
                // 2. the current node create a duplicated node in the current ERA XML node but it is different due to state change in data
                if (nextNodeLocation <= currentNodeLocation || duplicatedNode == null)
                {
                    var newParentNode = _ERAXML.CreateElement(nextNode.ParentNode.Name);
                    oERAXMLCurrentNode.AppendChild(newParentNode);
                    oERAXMLCurrentNode = newParentNode;
                }

                oERAXMLStructureCursor = UpdateStructureCursor(nextNode.ParentNode);
                GenerateNode(ref oERAXMLStructureCursor, ref oERAXMLCurrentNode, oNewNode, i);
            }
            // Case where the next node is outside of this structure cursor / exit current structure
            else if (oERAXMLStructureCursor.ParentNode != null)
            {
                string structureID = oERAXMLStructureCursor.Name;
                // Leaving loopGS or loopHeader reloads the whole structure, so every repeat and
                // loopRepeat countdown starts fresh for the next functional group or transaction
                // set. The cursor is then re-found in the new document before it moves to the
                // parent.
                if (structureID == "loopGS" || structureID == "loopHeader")
                {
                    //revert to default value
                    LoadXMLVersion(ref _VersionNumber);

                    oERAXMLStructureCursor = _ERAXMLStructure.SelectSingleNode("//" + structureID);
                }
                else if (((XmlElement)oERAXMLStructureCursor).HasAttribute("loopRepeat"))
                {
                    // Leaving any other repeatable loop clears the repeat countdowns of its direct
                    // children, so the next occurrence of that loop accepts its segments again.
                    UpdateStructureCursorRepeatAttribute(oERAXMLStructureCursor);
                }

                oERAXMLStructureCursor = oERAXMLStructureCursor.ParentNode;
                oERAXMLCurrentNode = oERAXMLCurrentNode.ParentNode;
                GenerateNode(ref oERAXMLStructureCursor, ref oERAXMLCurrentNode, oNewNode, i);
            }
            // Case where the node does not fit into the current/all structure
            else
            {
                // This is reached only when the cursor is at the structure root and neither a
                // direct child nor a nested repeatable loop can take the segment.
                throw (new Exception("ERA message does not fit into the loaded ERA XML structure; no idea where to put this segment: " + i + " " + newSegment));
            }
        }

        private void LoadXMLVersion(ref string VersionNumber)
        {
            if (VersionNumber == "00501")
            {
                _ERAXMLStructure.LoadXml(ERA_XML_STRUCTURE_5010);
            }
            else
            {
                _ERAXMLStructure.LoadXml(ERA_XML_STRUCTURE_4010);
            }

        }

        #endregion

        public string getAddlPayerId()
        {
            string aid = null;
            if ((_ERAMsg != null) && (_ERAMsg.Length > 0))
            {
                // The lookup uses the segments produced by the last ParseMessage call. Before the
                // first call, _ERAMsgArr is null.
                string sREFstart = "REF" + _dataElementDelimiter + "2U";
                foreach (string sSegment in _ERAMsgArr)
                {
                    if (sSegment.StartsWith(sREFstart))
                    {
                        string[] arrREF = sSegment.Split(_dataElementDelimiter);
                        if ((arrREF != null) && (arrREF.Length >= 3))
                        {
                            aid = arrREF[2];
                        }
                        else
                        {
                            aid = null;
                        }
                        break;
                    }
                }
            }
            return aid;
        }
    }

}
