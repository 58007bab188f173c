-- ERA import tables (X12 835 stored by ERABaseProcessor), the batch-process and interface-engine tables it uses,
-- and their system rows: the ERA batch-process type and the ERA message definition with its field mapping.
-- A NOT NULL column on a mapped child marks the data without which ERABaseProcessor drops the row (IsComplete/Clean).
CREATE TABLE "ERAInterchangeControl" ("ERAInterchangeControlUid" uuid PRIMARY KEY, "SenderID" text, "ReceiverID" text,
	"DateTime" timestamp, "UsageIndicator" text, "RawMessage" text);
CREATE TABLE "ERAFunctionalGroup" ("ERAFunctionalGroupUid" uuid PRIMARY KEY, "ERAInterchangeControlUid" uuid, "SenderCode" text,
	"ReceiverCode" text, "DateTime" timestamp, "ControlNumber" integer);
CREATE TABLE "ERATransactionSet" ("ERATransactionSetUid" uuid PRIMARY KEY, "ERAFunctionalGroupUid" uuid, "RuleStatus" integer,
	"ReferenceID" text, "CheckIssueDate" timestamp, "PayerID" text, "PayerName" text, "TotalMonetaryAmount" numeric,
	"PayerAddressUid" uuid, "PayeeAddressUid" uuid, "DepositUid" uuid, "PayerUid" uuid, "LastModifiedDate" timestamp);
CREATE TABLE "Address" ("AddressUid" uuid PRIMARY KEY, "Address1" text, "Address2" text, "City" text, "State" text, "Zip" text);
CREATE TABLE "ERAProviderAdjustment" ("ERAProviderAdjustmentUid" uuid PRIMARY KEY, "ERATransactionSetUid" uuid,
	"ReasonCode1" text NOT NULL, "ReasonCode2" text, "ReasonCode3" text, "ReasonCode4" text, "ReasonCode5" text, "ReasonCode6" text);
CREATE TABLE "ERATransactionSetDeposit" ("ERATransactionSetDepositUid" uuid PRIMARY KEY, "ERATransactionSetUid" uuid,
	"DepositUid" uuid, "PayerUid" uuid, "MonetaryAmount" numeric);
CREATE TABLE "ERAHeader" ("ERAHeaderUid" uuid PRIMARY KEY, "ERATransactionSetUid" uuid, "AssignedNumber" text);
CREATE TABLE "ERAClaimPaymentInfo" ("ERAClaimPaymentInfoUid" uuid PRIMARY KEY, "ERAHeaderUid" uuid, "ERAOrder" integer,
	"RuleStatus" integer, "ClaimSubmitterID" text, "ClaimStatusCode" text, "ClaimPaymentAmount" numeric,
	"PatientResponsibleAmount" numeric, "PayerClaimControlNumber" text, "ReimbursementRate" numeric, "HCPCSPayableAmount" numeric,
	"MOARemarkCode1" text, "MOARemarkCode2" text, "MOARemarkCode3" text, "MOARemarkCode4" text, "MOARemarkCode5" text,
	"ESRDPaymentAmount" numeric, "NonpayableProfessionalComponentAmount" numeric, "SuperbillUid" uuid, "PatientUid" uuid,
	"ProviderUid" uuid, "TransactionUid" uuid, "ProcessStatus" text);
CREATE TABLE "ERAClaimAdjustment" ("ERAClaimAdjustmentUid" uuid PRIMARY KEY, "ERAClaimPaymentInfoUid" uuid, "GroupCode" text,
	"ReasonCode" text NOT NULL, "GroupCodeERACodeUid" uuid, "ReasonCodeERACodeUid" uuid, "Amount" numeric, "Quantity" numeric);
CREATE TABLE "ERAClaimAmount" ("ERAClaimAmountUid" uuid PRIMARY KEY, "ERAClaimPaymentInfoUid" uuid, "QualifierCode" text NOT NULL,
	"Amount" numeric);
CREATE TABLE "ERAClaimEntity" ("ERAClaimEntityUid" uuid PRIMARY KEY, "ERAClaimPaymentInfoUid" uuid, "IdentifierCode" text NOT NULL,
	"TypeQualifier" text, "IDCodeQualifier" text, "IDCode" text);
CREATE TABLE "ERAClaimIdentification" ("ERAClaimIdentificationUid" uuid PRIMARY KEY, "ERAClaimPaymentInfoUid" uuid,
	"ReferenceIDQualifier" text NOT NULL, "ReferenceID" text);
CREATE TABLE "ERAServicePaymentInfo" ("ERAServicePaymentInfoUid" uuid PRIMARY KEY, "ERAClaimPaymentInfoUid" uuid,
	"SuperbillProcedureUid" uuid, "ProcedureCodeQualifier" text, "ProcedureCode" text, "ProcedureCodeModifier1" text,
	"ProcedureCodeModifier2" text, "ProcedureCodeModifier3" text, "ProcedureCodeModifier4" text,
	"SubmittedProcedureCodeQualifier" text, "SubmitedProcedureCode" text, "SubmittedProcedureCodeModifier1" text,
	"SubmittedProcedureCodeModifier2" text, "SubmittedProcedureCodeModifier3" text, "SubmittedProcedureCodeModifier4" text,
	"ServiceStartDate" timestamp, "BilledAmount" numeric, "ProviderPaidAmount" numeric, "LedgerDetailUid" uuid);
CREATE TABLE "ERAServiceAdjustment" ("ERAServiceAdjustmentUid" uuid PRIMARY KEY, "ERAServicePaymentInfoUid" uuid, "GroupCode" text,
	"ReasonCode" text NOT NULL, "GroupCodeERACodeUid" uuid, "ReasonCodeERACodeUid" uuid, "Amount" numeric, "Quantity" numeric,
	"LedgerDetailUid" uuid);
CREATE TABLE "ERAServiceAmount" ("ERAServiceAmountUid" uuid PRIMARY KEY, "ERAServicePaymentInfoUid" uuid,
	"QualifierCode" text NOT NULL, "QualiferCodeERACodeUid" uuid, "Amount" numeric);
CREATE TABLE "ERAServiceIdentification" ("ERAServiceIdentificationUid" uuid PRIMARY KEY, "ERAServicePaymentInfoUid" uuid,
	"ReferenceIDQualifier" text NOT NULL, "ReferenceID" text);
CREATE TABLE "ERAHealthCareRemarkCode" ("ERAHealthCareRemarkCodeUid" uuid PRIMARY KEY, "ERAServicePaymentInfoUid" uuid,
	"CodeListQualifierCode" text, "IndustryCode" text NOT NULL, "IndustryCodeERACodeUid" uuid);
CREATE TABLE "ListERACode" ("ERACodeUid" uuid PRIMARY KEY, "Code" text, "Type" text, "Description" text, "Notes" text,
	"InternalNote" text, "StatementNote" text, "Inactive" boolean NOT NULL DEFAULT false, "UserDefined" smallint DEFAULT 0,
	"LastModifiedDate" timestamp DEFAULT now());

CREATE TABLE "ListBatchProcessType" ("BatchProcessTypeUid" uuid PRIMARY KEY, "HandlerTypeName" text);
CREATE TABLE "BatchProcess" ("BatchProcessUid" uuid PRIMARY KEY, "BatchProcessTypeUid" uuid, "Name" text, "Status" integer,
	"Archive" boolean, "AutoStartDetail" boolean, "CreatedDateTime" timestamp, "IntermediateXml" text);
CREATE TABLE "BatchProcessDetail" ("BatchProcessDetailUid" uuid PRIMARY KEY, "BatchProcessUid" uuid, "Uid" uuid,
	"IntermediateXml" text, "Error" text);
INSERT INTO "ListBatchProcessType" VALUES ('10000101-0000-0000-0000-000000000004',
	'cyviRix.Framework.eRARules.BP.BP_ProcessERA, eRARules');

-- Interface engine: received messages, their queue, and the message definitions with their field mapping.
CREATE TABLE "HL7Message" ("HL7MessageUid" uuid PRIMARY KEY, "RawMessage" text, "XmlMessage" text, "Status" integer);
CREATE TABLE "MessagesToConsume" ("MessagesToConsumeUid" uuid PRIMARY KEY, "HL7MessageUid" uuid);
CREATE TABLE "MessagesToSend" ("MessagesToSendUid" uuid PRIMARY KEY, "RawMessage" text);
CREATE TABLE "MessageXmlDefinition" ("MessageXmlDefinitionUid" uuid PRIMARY KEY, "Name" text, "FieldMappingTable" text);

-- The ERA field mapping read by ERABaseProcessor.MapXmlDatabase. XPath is relative to the element the entity is made
-- from (loopHeader, loop2000, loop2100, loop2110, or the PLB/CAS/AMT/NM1/REF/LQ segment); " [or] " separates fallbacks,
-- " [;] " the paths of repetitions 0, 1, ... (one row per path, dropped when it finds no reason code).
INSERT INTO "MessageXmlDefinition" VALUES ('e8a00000-0000-0000-0000-000000000835', 'ERA', $$<FieldMappingTable>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="ReferenceID" XPath="TRN/TRN.2"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="TotalMonetaryAmount" XPath="BPR/BPR.2" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="CheckIssueDate" XPath="BPR/BPR.16" Formatting="datetime"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="PayerName" XPath="loop1000A/N1/N1.2"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="PayerID" XPath="loop1000A/REF[REF.1='2U']/REF.2 [or] loop1000A/N1/N1.4 [or] TRN/TRN.3"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="PayerAddress.Address1" XPath="loop1000A/N3/N3.1"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="PayerAddress.Address2" XPath="loop1000A/N3/N3.2"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="PayerAddress.City" XPath="loop1000A/N4/N4.1"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="PayerAddress.State" XPath="loop1000A/N4/N4.2"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="PayerAddress.Zip" XPath="loop1000A/N4/N4.3"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="PayeeAddress.Address1" XPath="loop1000B/N3/N3.1"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="PayeeAddress.Address2" XPath="loop1000B/N3/N3.2"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="PayeeAddress.City" XPath="loop1000B/N4/N4.1"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="PayeeAddress.State" XPath="loop1000B/N4/N4.2"/>
<HL7FieldMapping BusinessObject="ERATransactionSet" FieldName="PayeeAddress.Zip" XPath="loop1000B/N4/N4.3"/>
<HL7FieldMapping BusinessObject="ERAProviderAdjustment" FieldName="ReasonCode1" XPath="PLB.3/PLB.3.1 [or] PLB.3"/>
<HL7FieldMapping BusinessObject="ERAProviderAdjustment" FieldName="ReasonCode2" XPath="PLB.5/PLB.5.1 [or] PLB.5"/>
<HL7FieldMapping BusinessObject="ERAProviderAdjustment" FieldName="ReasonCode3" XPath="PLB.7/PLB.7.1 [or] PLB.7"/>
<HL7FieldMapping BusinessObject="ERAProviderAdjustment" FieldName="ReasonCode4" XPath="PLB.9/PLB.9.1 [or] PLB.9"/>
<HL7FieldMapping BusinessObject="ERAProviderAdjustment" FieldName="ReasonCode5" XPath="PLB.11/PLB.11.1 [or] PLB.11"/>
<HL7FieldMapping BusinessObject="ERAProviderAdjustment" FieldName="ReasonCode6" XPath="PLB.13/PLB.13.1 [or] PLB.13"/>
<HL7FieldMapping BusinessObject="ERAHeader" FieldName="AssignedNumber" XPath="LX/LX.1"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="ClaimSubmitterID" XPath="CLP/CLP.1"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="ClaimStatusCode" XPath="CLP/CLP.2"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="ClaimPaymentAmount" XPath="CLP/CLP.4" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="PatientResponsibleAmount" XPath="CLP/CLP.5" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="PayerClaimControlNumber" XPath="CLP/CLP.7"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="ReimbursementRate" XPath="MOA/MOA.1" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="HCPCSPayableAmount" XPath="MOA/MOA.2" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="MOARemarkCode1" XPath="MOA/MOA.3"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="MOARemarkCode2" XPath="MOA/MOA.4"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="MOARemarkCode3" XPath="MOA/MOA.5"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="MOARemarkCode4" XPath="MOA/MOA.6"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="MOARemarkCode5" XPath="MOA/MOA.7"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="ESRDPaymentAmount" XPath="MOA/MOA.8" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAClaimPaymentInfo" FieldName="NonpayableProfessionalComponentAmount" XPath="MOA/MOA.9" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAClaimAdjustment" FieldName="GroupCode" XPath="CAS.1"/>
<HL7FieldMapping BusinessObject="ERAClaimAdjustment" FieldName="ReasonCode" XPath="CAS.2 [;] CAS.5 [;] CAS.8 [;] CAS.11 [;] CAS.14 [;] CAS.17"/>
<HL7FieldMapping BusinessObject="ERAClaimAdjustment" FieldName="Amount" XPath="CAS.3 [;] CAS.6 [;] CAS.9 [;] CAS.12 [;] CAS.15 [;] CAS.18" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAClaimAdjustment" FieldName="Quantity" XPath="CAS.4 [;] CAS.7 [;] CAS.10 [;] CAS.13 [;] CAS.16 [;] CAS.19" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAClaimAmount" FieldName="QualifierCode" XPath="AMT.1"/>
<HL7FieldMapping BusinessObject="ERAClaimAmount" FieldName="Amount" XPath="AMT.2" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAClaimEntity" FieldName="IdentifierCode" XPath="NM1.1"/>
<HL7FieldMapping BusinessObject="ERAClaimEntity" FieldName="TypeQualifier" XPath="NM1.2"/>
<HL7FieldMapping BusinessObject="ERAClaimEntity" FieldName="IDCodeQualifier" XPath="NM1.8"/>
<HL7FieldMapping BusinessObject="ERAClaimEntity" FieldName="IDCode" XPath="NM1.9"/>
<HL7FieldMapping BusinessObject="ERAClaimIdentification" FieldName="ReferenceIDQualifier" XPath="REF.1"/>
<HL7FieldMapping BusinessObject="ERAClaimIdentification" FieldName="ReferenceID" XPath="REF.2"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="ProcedureCodeQualifier" XPath="SVC/SVC.1/SVC.1.1"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="ProcedureCode" XPath="SVC/SVC.1/SVC.1.2"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="ProcedureCodeModifier1" XPath="SVC/SVC.1/SVC.1.3"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="ProcedureCodeModifier2" XPath="SVC/SVC.1/SVC.1.4"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="ProcedureCodeModifier3" XPath="SVC/SVC.1/SVC.1.5"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="ProcedureCodeModifier4" XPath="SVC/SVC.1/SVC.1.6"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="BilledAmount" XPath="SVC/SVC.2" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="ProviderPaidAmount" XPath="SVC/SVC.3" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="SubmittedProcedureCodeQualifier" XPath="SVC/SVC.6/SVC.6.1"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="SubmitedProcedureCode" XPath="SVC/SVC.6/SVC.6.2"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="SubmittedProcedureCodeModifier1" XPath="SVC/SVC.6/SVC.6.3"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="SubmittedProcedureCodeModifier2" XPath="SVC/SVC.6/SVC.6.4"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="SubmittedProcedureCodeModifier3" XPath="SVC/SVC.6/SVC.6.5"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="SubmittedProcedureCodeModifier4" XPath="SVC/SVC.6/SVC.6.6"/>
<HL7FieldMapping BusinessObject="ERAServicePaymentInfo" FieldName="ServiceStartDate" XPath="DTM[DTM.1='472']/DTM.2 [or] DTM[DTM.1='150']/DTM.2" Formatting="datetime"/>
<HL7FieldMapping BusinessObject="ERAServiceAdjustment" FieldName="GroupCode" XPath="CAS.1"/>
<HL7FieldMapping BusinessObject="ERAServiceAdjustment" FieldName="ReasonCode" XPath="CAS.2 [;] CAS.5 [;] CAS.8 [;] CAS.11 [;] CAS.14 [;] CAS.17"/>
<HL7FieldMapping BusinessObject="ERAServiceAdjustment" FieldName="Amount" XPath="CAS.3 [;] CAS.6 [;] CAS.9 [;] CAS.12 [;] CAS.15 [;] CAS.18" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAServiceAdjustment" FieldName="Quantity" XPath="CAS.4 [;] CAS.7 [;] CAS.10 [;] CAS.13 [;] CAS.16 [;] CAS.19" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAServiceAmount" FieldName="QualifierCode" XPath="AMT.1"/>
<HL7FieldMapping BusinessObject="ERAServiceAmount" FieldName="Amount" XPath="AMT.2" Formatting="money"/>
<HL7FieldMapping BusinessObject="ERAServiceIdentification" FieldName="ReferenceIDQualifier" XPath="REF.1"/>
<HL7FieldMapping BusinessObject="ERAServiceIdentification" FieldName="ReferenceID" XPath="REF.2"/>
<HL7FieldMapping BusinessObject="ERAHealthCareRemarkCode" FieldName="CodeListQualifierCode" XPath="LQ.1"/>
<HL7FieldMapping BusinessObject="ERAHealthCareRemarkCode" FieldName="IndustryCode" XPath="LQ.2"/>
</FieldMappingTable>$$);
