-- Rules: a rule group per payer (InsuranceCarrier.PrmRuleGroupUid); its rules, each at a level, with their conditions and
-- actions (class type name, parameter XML, SortOrder); the error rows rules processing writes; options and job history.
CREATE TABLE "PrmRuleLevel" ("PrmRuleLevelUid" uuid PRIMARY KEY, "BusinessObject1AQN" text, "BusinessObject2AQN" text);
CREATE TABLE "ListPrmRule" ("ListPrmRuleUid" uuid PRIMARY KEY, "PrmRuleGroupUid" uuid, "PrmRuleLevelUid" uuid, "Name" text,
	"Inactive" boolean NOT NULL DEFAULT false, "SortOrder" integer NOT NULL DEFAULT 0);
CREATE TABLE "ListPrmCondition" ("ListPrmConditionUid" uuid PRIMARY KEY, "ListPrmRuleUid" uuid, "Name" text, "TypeName" text,
	"XmlParameters" text, "SortOrder" integer NOT NULL DEFAULT 0);
CREATE TABLE "ListPrmAction" ("ListPrmActionUid" uuid PRIMARY KEY, "ListPrmRuleUid" uuid, "Name" text, "TypeName" text,
	"XmlParameters" text, "SortOrder" integer NOT NULL DEFAULT 0);
CREATE TABLE "ERATransactionSetError" ("ERATransactionSetErrorUid" uuid PRIMARY KEY, "ERATransactionSetUid" uuid, "ErrorText" text);
CREATE TABLE "ERAClaimPaymentInfoError" ("ERAClaimPaymentInfoErrorUid" uuid PRIMARY KEY, "ERAClaimPaymentInfoUid" uuid, "ErrorText" text);
CREATE TABLE "ERAServicePaymentInfoError" ("ERAServicePaymentInfoErrorUid" uuid PRIMARY KEY, "ERAServicePaymentInfoUid" uuid,
	"ErrorText" text);
CREATE TABLE "ERAServiceAdjustmentError" ("ERAServiceAdjustmentErrorUid" uuid PRIMARY KEY, "ERAServiceAdjustmentUid" uuid,
	"ErrorText" text);
CREATE TABLE "ERAServiceAmountError" ("ERAServiceAmountErrorUid" uuid PRIMARY KEY, "ERAServiceAmountUid" uuid, "ErrorText" text);
CREATE TABLE "ListMisc" ("ListMiscUid" uuid PRIMARY KEY, "ListType" text, "Name" text, "Val" text);
CREATE TABLE "JobHistory" ("JobHistoryUid" uuid PRIMARY KEY, "JobInfo" text);

-- The rule levels: the names the jobs pass for the object a rule runs on.
INSERT INTO "PrmRuleLevel" VALUES ('10000201-0000-0000-0000-000000000001', 'ERATransactionSet', NULL),
	('10000201-0000-0000-0000-000000000002', 'ERAClaimPaymentInfo', NULL),
	('10000201-0000-0000-0000-000000000003', 'ERAServicePaymentInfo', NULL),
	('10000201-0000-0000-0000-000000000004', 'ERAServiceAdjustment', NULL),
	('10000201-0000-0000-0000-000000000005', 'ERAServiceAmount', NULL),
	('10000201-0000-0000-0000-000000000006', 'Procedure', NULL),
	('10000201-0000-0000-0000-000000000007', 'Claim_Complete', NULL),
	('10000201-0000-0000-0000-000000000008', 'ERAServiceAdjustment', 'ERAServiceAmount');

-- The sets still waiting for rules: RuleStatus null, 0, 1 or 3 (as imported); the job leaves each at 2 or -1, so its loop
-- ends. With a set uid that set, whatever its status (the preload form's claim uid adds nothing).
CREATE FUNCTION "Rules_GetERAMessagesToProcess"("ERATransactionSetUid" uuid DEFAULT NULL, "ERAClaimPaymentInfoUid" uuid DEFAULT NULL)
RETURNS SETOF "ERATransactionSet" LANGUAGE sql AS $$
	SELECT * FROM "ERATransactionSet" WHERE CASE WHEN $1 IS NULL THEN COALESCE("RuleStatus", 0) IN (0, 1, 3)
		ELSE "ERATransactionSetUid" = $1 END $$;

-- All rules (of every level, inactive too) of the rule group of the payer's insurance carriers.
CREATE FUNCTION "Rules_GetRulesByPayerUid"("PayerUid" uuid DEFAULT NULL) RETURNS SETOF "ListPrmRule" LANGUAGE sql AS $$
	SELECT * FROM "ListPrmRule" WHERE "PrmRuleGroupUid" IN
		(SELECT "PrmRuleGroupUid" FROM "InsuranceCarrier" WHERE "CorporationUid" = $1) $$;

-- The transaction set of a claim (the batch process's preload of one claim).
CREATE FUNCTION "BP_getERABPD"("ERAClaimPaymentInfoUid" uuid DEFAULT NULL) RETURNS SETOF "ERATransactionSet" LANGUAGE sql AS $$
	SELECT t.* FROM "ERATransactionSet" t JOIN "ERAHeader" h ON h."ERATransactionSetUid" = t."ERATransactionSetUid"
		JOIN "ERAClaimPaymentInfo" c ON c."ERAHeaderUid" = h."ERAHeaderUid" WHERE c."ERAClaimPaymentInfoUid" = $1 $$;
