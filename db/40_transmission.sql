-- Clearinghouses, their plug-in settings (name/value rows) and the files downloaded from them (TransmissionData),
-- with the eMedix clearinghouse system row (SystemGuid.ClaimClearingHouseEmedixUid), inactive until set up.
CREATE TABLE "ListClaimClearingHouse" ("ClaimClearingHouseUid" uuid PRIMARY KEY, "Name" text, "Inactive" boolean,
	"IsEligibility" boolean, "ConnectionType" text);
CREATE TABLE "PlugInSettings" ("PlugInSettingsUid" uuid PRIMARY KEY, "ClaimClearingHouseUid" uuid, "Name" text, "Value" text,
	"LastModifiedDate" timestamp);
CREATE TABLE "TransmissionData" ("TransmissionDataUid" uuid PRIMARY KEY, "ClaimClearingHouseUid" uuid, "TransmissionType" text,
	"Description" text, "Filename" text, "DataContent" text, "RawMessage" text, "MessageProcessed" boolean,
	"IsUploadComplete" boolean, "IsDownloadComplete" boolean, "IsError" boolean, "TransmissionReceivedDate" timestamp);
INSERT INTO "ListClaimClearingHouse" VALUES ('5b0e3c1a-8f7d-4e2b-9a61-0c3d2e4f5a6b', 'eMedix', true, false, 'eMedix');
