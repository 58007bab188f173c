-- The sample payer's rules (group e1..01) for RulesTests, on top of practice.sql: deposit the check and note it on each
-- superbill (set level 1), forward each claim's liability (claim level 2), and an error for SB1002's line (paid 110) at
-- the Procedure level (6), which only the rules job has. John Doe (SB1001) has a secondary insurance, Beta; the CLP02
-- code 1 for ConditionTests.
INSERT INTO "ListPrmRule" VALUES ('e2000000-0000-0000-0000-000000000001', 'e1000000-0000-0000-0000-000000000001',
	'10000201-0000-0000-0000-000000000001', 'Deposit', false, 0),
	('e2000000-0000-0000-0000-000000000002', 'e1000000-0000-0000-0000-000000000001', '10000201-0000-0000-0000-000000000002', 'Forward', false, 0),
	('e2000000-0000-0000-0000-000000000003', 'e1000000-0000-0000-0000-000000000001', '10000201-0000-0000-0000-000000000006', 'Review', false, 0),
	('e2000000-0000-0000-0000-000000000004', 'e1000000-0000-0000-0000-000000000001', '10000201-0000-0000-0000-000000000001', 'Note', false, 1);
INSERT INTO "ListPrmAction" VALUES ('e3000000-0000-0000-0000-000000000001', 'e2000000-0000-0000-0000-000000000001', 'Deposit',
	'cyviRix.Framework.eRARules.Actions.MakeDeposit', NULL, 0),
	('e3000000-0000-0000-0000-000000000002', 'e2000000-0000-0000-0000-000000000002', 'Forward', 'cyviRix.Framework.eRARules.Actions.ForwardLiability', NULL, 0),
	('e3000000-0000-0000-0000-000000000003', 'e2000000-0000-0000-0000-000000000003', 'Error', 'cyviRix.Framework.eRARules.Actions.ErrorAction',
	'<Parameters><Parameter Name="ErrorText" Value="Line {ProcedureCode} of {CLP.ClaimSubmitterID} needs review"/></Parameters>', 0),
	('e3000000-0000-0000-0000-000000000004', 'e2000000-0000-0000-0000-000000000004', 'Note', 'cyviRix.Framework.eRARules.Actions.AddSuperbillNote',
	'<Parameters><Parameter Name="SuperbillNote" Value="Check {ReferenceID}"/></Parameters>', 0);
INSERT INTO "ListPrmCondition" VALUES ('e4000000-0000-0000-0000-000000000001', 'e2000000-0000-0000-0000-000000000003', 'Paid 110',
	'cyviRix.Framework.eRARules.Conditions.Expression', '<Parameters><Parameter Name="Expression" Value="ProviderPaidAmount == 110"/></Parameters>', 0);
INSERT INTO "InsuranceCarrier" VALUES ('d3000000-0000-0000-0000-000000000002', 'Beta', NULL, 'Beta', NULL, false);
INSERT INTO "InsurancePlan" VALUES ('d4000000-0000-0000-0000-000000000002', 'd3000000-0000-0000-0000-000000000002', 'Beta HMO');
INSERT INTO "PersonInsurancePlan" VALUES ('d5000000-0000-0000-0000-000000000003', 'd1000000-0000-0000-0000-000000000001',
	'd4000000-0000-0000-0000-000000000002', 'B1001');
INSERT INTO "AccountInsurance" VALUES ('d7000000-0000-0000-0000-000000000003', 'd6000000-0000-0000-0000-000000000001',
	'd5000000-0000-0000-0000-000000000003', 2);
INSERT INTO "ListERACode" ("ERACodeUid", "Code", "Type") VALUES ('e5000000-0000-0000-0000-000000000001', '1', '835ClaimStatus');
