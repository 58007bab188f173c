-- Practice and accounts-receivable tables and views (patients, insurances, superbills and their procedures, deposits,
-- AR transactions, ledgers and ledger details, COB data, fee schedules) and their system rows (SystemGuid).
-- Charges are positive ledger-detail amounts, payments and adjustments negative; balances are sums of the details.
CREATE TABLE "Person" ("PersonUid" uuid PRIMARY KEY, "SocialSecurityNumber" text, "ExternalID" text);
CREATE TABLE "Provider" ("ProviderUid" uuid PRIMARY KEY, "PersonUid" uuid, "ExternalID" text);
CREATE TABLE "ListElectronicPayer" ("ElectronicPayerUid" uuid PRIMARY KEY, "PayerOrgID" text, "Inactive" boolean);
CREATE TABLE "InsuranceCarrier" ("CorporationUid" uuid PRIMARY KEY, "Name" text, "ElectronicPayerUid" uuid, "ERAPayerID" text,
	"PrmRuleGroupUid" uuid, "Inactive" boolean);
CREATE TABLE "InsurancePlan" ("InsurancePlanUid" uuid PRIMARY KEY, "InsuranceCarrierUid" uuid, "Name" text);
CREATE TABLE "ChcInsurancePlan" ("ChcInsurancePlanUid" uuid PRIMARY KEY, "InsurancePlanUid" uuid);
CREATE TABLE "PersonInsurancePlan" ("PersonInsurancePlanUid" uuid PRIMARY KEY, "PersonUid" uuid, "InsurancePlanUid" uuid,
	"PlanMemberID" text);
CREATE TABLE "AccountPeriod" ("AccountPeriodUid" uuid PRIMARY KEY);
CREATE TABLE "AccountInsurance" ("AccountInsuranceUid" uuid PRIMARY KEY, "AccountPeriodUid" uuid, "PersonInsurancePlanUid" uuid,
	"DisplayOrder" integer);
CREATE TABLE "ListSuperbillStatus" ("SuperbillStatusUid" uuid PRIMARY KEY, "Name" text, "AllowPosted" boolean,
	"AllowUnposted" boolean, "UserDefined" smallint);
CREATE TABLE "Superbill" ("SuperbillUid" uuid PRIMARY KEY, "PatientUid" uuid, "AccountPeriodUid" uuid, "ExternalID" text,
	"ServiceDateStart" timestamp, "SuperbillStatusUid" uuid, "CurrentCarrierOverride" integer);
CREATE TABLE "SuperbillNote" ("SuperbillNoteUid" uuid PRIMARY KEY, "SuperbillUid" uuid, "Note" text, "IsSystem" boolean);
CREATE TABLE "SuperbillClaimError" ("SuperbillClaimErrorUid" uuid PRIMARY KEY, "SuperbillUid" uuid, "PayerUid" uuid,
	"DepositUid" uuid, "Message" text);
CREATE TABLE "ListProcedure" ("ProcedureUid" uuid PRIMARY KEY, "Code" text);
CREATE TABLE "ListProcedureModifier" ("ProcedureModifierUid" uuid PRIMARY KEY, "ANSICode" text);
CREATE TABLE "SuperbillProcedure" ("SuperbillProcedureUid" uuid PRIMARY KEY, "SuperbillUid" uuid, "ProcedureUid" uuid,
	"DisplayOrder" integer, "Inactive" boolean, "IsVoid" boolean, "DontClaim" boolean, "ProcedureServiceDateStart" timestamp,
	"ControlID" text, "TotalCharge" numeric, "TotalAllowed" numeric, "Units" numeric, "Alias1" text, "Alias2" text, "Alias3" text);
CREATE TABLE "SuperbillProcedureModifier" ("SuperbillProcedureModifierUid" uuid PRIMARY KEY, "SuperbillProcedureUid" uuid,
	"ProcedureModifierUid" uuid);
CREATE TABLE "FeeSchedulePeriod" ("FeeSchedulePeriodUid" uuid PRIMARY KEY, "InsurancePlanUid" uuid, "StartDate" timestamp);
CREATE TABLE "FeeScheduleFee" ("FeeScheduleFeeUid" uuid PRIMARY KEY, "FeeSchedulePeriodUid" uuid, "ProcedureUid" uuid,
	"Fee" numeric);

CREATE TABLE "ListCreditType" ("CreditTypeUid" uuid PRIMARY KEY, "TransactionTypeUid" uuid);
CREATE TABLE "ListPaymentType" ("PaymentTypeUid" uuid PRIMARY KEY);
CREATE TABLE "PracticeSettings" ("PracticeSettingsUid" uuid PRIMARY KEY, "DefaultSystemARBatchOwnerUid" uuid);
CREATE TABLE "ARBatch" ("ARBatchUid" uuid PRIMARY KEY, "Name" text, "Inactive" boolean, "Notes" text, "OwnerUid" uuid);
CREATE TABLE "Deposit" ("DepositUid" uuid PRIMARY KEY, "PaymentTypeUid" uuid, "ARBatchUid" uuid, "ReferenceNumber" text,
	"Amount" numeric, "WhoPaidInsuranceCarrierUid" uuid, "DepositDate" timestamp, "Void" boolean);
CREATE TABLE "AR_Transaction" ("TransactionUid" uuid PRIMARY KEY, "SuperbillUid" uuid, "DepositUid" uuid, "ARBatchUid" uuid,
	"creditToLiability" integer, "ReferenceNumber" text, "Notes" text);
CREATE TABLE "AR_Ledger" ("LedgerUid" uuid PRIMARY KEY, "TransactionUid" uuid, "EntryType" integer, "CreditTypeUid" uuid,
	"LedgerDate" timestamp, "ARBatchUid" uuid, "VoidLedgerUid" uuid, "Notes" text, "CodeNote" text, "StatementNote" text,
	"GroupERACodeUid" uuid, "ReasonERACodeUid" uuid);
CREATE TABLE "AR_LedgerDetail" ("LedgerDetailUid" uuid PRIMARY KEY, "LedgerUid" uuid, "SuperbillProcedureUid" uuid,
	"LiabilityOwner" integer, "Amount" numeric, "IsCredit" boolean, "DepositUid" uuid, "InsurancePayerUid" uuid,
	"AccountResponsiblePartyUid" uuid);
CREATE TABLE "AR_RelLedgerDetailModifier" ("LedgerDetailUid" uuid PRIMARY KEY, "OriginalAmountAllowed" numeric,
	"ActualAmountAllowed" numeric, "TotalTax" numeric);
CREATE TABLE "COBClaimDetail" ("COBClaimDetailUid" uuid PRIMARY KEY, "SuperbillUid" uuid, "InsuranceOrder" smallint, "ICN" text,
	"AdjudicationDate" timestamp, "ReimbursementRate" numeric, "HCPCSPayableAmount" numeric, "MOARemarkCode1Uid" uuid,
	"MOARemarkCode2Uid" uuid, "MOARemarkCode3Uid" uuid, "MOARemarkCode4Uid" uuid, "MOARemarkCode5Uid" uuid,
	"ESRDPaymentAmount" numeric, "NonpayableProfessionalComponentAmount" numeric, "PatientResponsibleAmount" numeric,
	"DiscountAmount" numeric, "PerDayLimitAmount" numeric);
CREATE TABLE "COBClaimAdjustments" ("COBClaimAdjustmentsUid" uuid PRIMARY KEY, "COBClaimDetailUid" uuid, "DepositUid" uuid,
	"GroupCodeERACodeUid" uuid, "ReasonCodeERACodeUid" uuid, "Quantity" numeric, "Amount" numeric);
CREATE TABLE "COBLineAdjustments" ("COBLineAdjustmentsUid" uuid PRIMARY KEY, "SuperbillProcedureUid" uuid, "LiabilityOwner" integer,
	"DepositUid" uuid, "COBClaimDetailUid" uuid, "TransactionUid" uuid, "GroupCodeERACodeUid" uuid, "ReasonCodeERACodeUid" uuid,
	"CreditTypeUid" uuid, "Quantity" numeric, "Amount" numeric, "Notes" text, "StatementNote" text);

CREATE VIEW "ViewPatient" AS SELECT "PersonUid", "SocialSecurityNumber", "ExternalID" FROM "Person";
CREATE VIEW "ViewSuperbill" AS SELECT "SuperbillUid", "ExternalID" FROM "Superbill";
-- The insurances of a superbill's account period, primary first.
CREATE VIEW "ViewSuperbillInsurance" AS SELECT s."SuperbillUid", ai."AccountInsuranceUid", ai."DisplayOrder",
	ip."InsuranceCarrierUid" AS "CorporationUid", ip."InsurancePlanUid"
	FROM "Superbill" s JOIN "AccountInsurance" ai ON ai."AccountPeriodUid" = s."AccountPeriodUid"
	JOIN "PersonInsurancePlan" pip ON pip."PersonInsurancePlanUid" = ai."PersonInsurancePlanUid"
	JOIN "InsurancePlan" ip ON ip."InsurancePlanUid" = pip."InsurancePlanUid" ORDER BY s."SuperbillUid", ai."DisplayOrder";
-- The plan of the insurance the superbill is billed to (the carrier override, else the primary).
CREATE VIEW "SuperbillAggregate" AS SELECT s."SuperbillUid", v."InsurancePlanUid" AS "CurrentInsurancePlanUid" FROM "Superbill" s
	LEFT JOIN "ViewSuperbillInsurance" v ON v."SuperbillUid" = s."SuperbillUid" AND v."DisplayOrder" = COALESCE(s."CurrentCarrierOverride", 1);
-- Per procedure: the balance of all liability owners, and of the insurances (owner > 0).
CREATE VIEW "AR_ViewSuperbillProcedureAggregate" AS SELECT p."SuperbillProcedureUid",
	COALESCE(SUM(d."Amount"), 0) AS "LiabilityBalance",
	COALESCE(SUM(d."Amount") FILTER (WHERE d."LiabilityOwner" > 0), 0) AS "AssignedLiabilityBalance"
	FROM "SuperbillProcedure" p LEFT JOIN "AR_LedgerDetail" d ON d."SuperbillProcedureUid" = p."SuperbillProcedureUid"
	GROUP BY p."SuperbillProcedureUid", p."DisplayOrder" ORDER BY p."DisplayOrder";

-- System rows (SystemGuid).
INSERT INTO "ListSuperbillStatus" VALUES ('a1000000-0000-0000-0000-000000000001', 'Complete', true, true, 0),
	('a1000000-0000-0000-0000-000000000002', 'Insurance Action', true, true, 0),
	('a1000000-0000-0000-0000-000000000003', 'ERA Claim Rejected', true, true, 0),
	('a1000000-0000-0000-0000-000000000004', 'Pending Patient Payment', true, true, 0),
	('a1000000-0000-0000-0000-000000000005', 'Overpaid', true, true, 0),
	('a1000000-0000-0000-0000-000000000006', 'Pending Insurance', true, true, 0);
-- Credit types (insurance payment, contractual, patient and carrier transfer) and their transaction types: a3..01 adjustment,
-- a3..02 payment, a3..03 transfer; the check payment type; ERA codes CO and 45.
INSERT INTO "ListCreditType" VALUES ('a2000000-0000-0000-0000-000000000001', 'a3000000-0000-0000-0000-000000000002'),
	('a2000000-0000-0000-0000-000000000002', 'a3000000-0000-0000-0000-000000000001'),
	('a2000000-0000-0000-0000-000000000003', 'a3000000-0000-0000-0000-000000000003'),
	('a2000000-0000-0000-0000-000000000004', 'a3000000-0000-0000-0000-000000000003');
INSERT INTO "ListPaymentType" VALUES ('a4000000-0000-0000-0000-000000000001');
INSERT INTO "ListERACode" ("ERACodeUid", "Code", "Type") VALUES ('a5000000-0000-0000-0000-000000000001', 'CO', 'group'),
	('a5000000-0000-0000-0000-000000000002', '45', 'reason');
