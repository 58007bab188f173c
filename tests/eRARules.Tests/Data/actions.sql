-- Rules for the action tests (ActionTests.cs), on top of practice.sql. rule(name, action class, parameter name/value pairs
-- [, level n, condition class, its pairs]): each is run by name; a rule without a level is in group e1..02, a rule with one
-- in the payer's group e1..01 at level 10000201-..-n, for the rules run (J3).
CREATE FUNCTION pg_temp.x(p text[]) RETURNS text LANGUAGE sql AS $$ SELECT '<Parameters>' ||
	string_agg(format('<Parameter Name="%s" Value="%s"/>', p[i], p[i + 1]), '') || '</Parameters>' FROM generate_series(1, array_length(p, 1), 2) i $$;
CREATE FUNCTION pg_temp.rule(n text, t text, p text[] DEFAULT '{}', lvl int DEFAULT NULL, c text DEFAULT NULL, cp text[] DEFAULT '{}')
RETURNS void LANGUAGE sql AS $$
	INSERT INTO "ListPrmRule" VALUES (md5(n)::uuid, ('e1000000-0000-0000-0000-00000000000' || CASE WHEN lvl IS NULL THEN 2 ELSE 1 END)::uuid,
		('10000201-0000-0000-0000-00000000000' || lvl)::uuid, n, false, 0);
	INSERT INTO "ListPrmAction" VALUES (gen_random_uuid(), md5(n)::uuid, n, 'cyviRix.Framework.eRARules.Actions.' || t, pg_temp.x(p), 0);
	INSERT INTO "ListPrmCondition" SELECT gen_random_uuid(), md5(n)::uuid, c, 'cyviRix.Framework.eRARules.Conditions.' || c, pg_temp.x(cp), 0
		WHERE c IS NOT NULL $$;
-- Credit types: a2..01 insurance payment, a2..02 contractual; CO/45 are a5..01/02; PR/2 (f1..01/02) so that the import uses them.
INSERT INTO "ListERACode" ("ERACodeUid", "Code", "Type") VALUES ('f1000000-0000-0000-0000-000000000001', 'PR', 'group'),
	('f1000000-0000-0000-0000-000000000002', '2', 'reason');
INSERT INTO "ListPaymentType" VALUES ('a4000000-0000-0000-0000-000000000002');
INSERT INTO "FeeSchedulePeriod" VALUES ('f2000000-0000-0000-0000-000000000001', 'd4000000-0000-0000-0000-000000000001', '2026-01-01');
INSERT INTO "FeeScheduleFee" VALUES ('f3000000-0000-0000-0000-000000000001', 'f2000000-0000-0000-0000-000000000001',
	'd9000000-0000-0000-0000-000000000001', 90);
SELECT pg_temp.rule('Deposit', 'MakeDeposit', '{}', 1);
SELECT pg_temp.rule('AdjDeposit', 'MakeDepositForAdjustment', '{ERAGroupCode,a5000000-0000-0000-0000-000000000001,ERAReasonCode,a5000000-0000-0000-0000-000000000002,PaymentType,a4000000-0000-0000-0000-000000000002}');
SELECT pg_temp.rule('Pay', 'ApplyCredit', '{TransactionType,a2000000-0000-0000-0000-000000000001}', 3);
SELECT pg_temp.rule('Contractual', 'ApplyCredit', '{TransactionType,a2000000-0000-0000-0000-000000000002}', 4, 'CheckGroupCodes',
	'{ERAGroupCode,a5000000-0000-0000-0000-000000000001}');
SELECT pg_temp.rule('ContractualOnly', 'ApplyCreditContractualAdjustments', '{TransactionType,a2000000-0000-0000-0000-000000000002}');
SELECT pg_temp.rule('SimplePay', 'ApplySimpleCredit', '{TransactionType,a2000000-0000-0000-0000-000000000001}');
SELECT pg_temp.rule('ClaimCredit', 'ApplyClaimLevelCredit', '{TransactionType,a2000000-0000-0000-0000-000000000001}');
SELECT pg_temp.rule('ClaimCreditSB', 'ApplyClaimLevelCreditForSuperbill', '{TransactionType,a2000000-0000-0000-0000-000000000001}');
SELECT pg_temp.rule('ClaimCreditByCode', 'ApplyClaimLevelCreditByCode', '{TransactionType,a2000000-0000-0000-0000-000000000001,GroupCode,f1000000-0000-0000-0000-000000000001,ReasonCode,f1000000-0000-0000-0000-000000000002}', 2);
SELECT pg_temp.rule('NonCash', 'ApplyNonCashPayment', '{Payment Type,a4000000-0000-0000-0000-000000000002,ERAGroupCode,a5000000-0000-0000-0000-000000000001,ERAReasonCode,a5000000-0000-0000-0000-000000000002}');
SELECT pg_temp.rule('COBLine', 'AddCOBLineAdjustments');
SELECT pg_temp.rule('COBClaim', 'AddCOBClaimAdjustments');
SELECT pg_temp.rule('Allowed', 'SetAmountAllowed');
SELECT pg_temp.rule('ProcAllowed', 'SetProcedureAmountAllowed');
SELECT pg_temp.rule('Status', 'SetSuperbillStatus', '{SuperbillStatusUid,a1000000-0000-0000-0000-000000000003}');
SELECT pg_temp.rule('Review', 'RemittanceReview', '{SuperbillStatusUid,a1000000-0000-0000-0000-000000000002,ErrorText,"Review {ClaimSubmitterID}"}');
SELECT pg_temp.rule('Forward', 'ForwardLiability', '{CheckForComplete,true,HandledAllProcs,true}');
SELECT pg_temp.rule('ForwardSplits', 'ForwardLiabilityForSplits');
SELECT pg_temp.rule('ForwardComplete', 'ForwardLiabilityAllowComplete');
SELECT pg_temp.rule('Note', 'AddSuperbillNote', '{SuperbillNote,"Paid by {PayerName}"}');
SELECT pg_temp.rule('DepositNote', 'AddDepositSuperbillNote', '{Message,"Claim {ClaimSubmitterID}"}');
SELECT pg_temp.rule('ClaimError', 'AddSuperbillClaimError', '{Message,"Check claim {ClaimSubmitterID}"}');
SELECT pg_temp.rule('SendError', 'SendMessageClaimError', '{Message,Call the payer}');
SELECT pg_temp.rule('RemitMsg', 'RemittanceMessage', '{Message,"Line {ProcedureCode}"}');
SELECT pg_temp.rule('Flag', 'SetERAFlag', '{ERA Key,_SVC_AllowUnmatched_,ERA Value,False}');
SELECT pg_temp.rule('Stop', 'StopAction');
SELECT pg_temp.rule('Error', 'ErrorAction', '{ErrorText,"Claim {ClaimSubmitterID} needs review"}');
SELECT pg_temp.rule('NoType', 'ApplyCredit');
SELECT pg_temp.rule('PayAllowed', 'ApplyCredit', '{TransactionType,a2000000-0000-0000-0000-000000000001,UseAmountAllowed,true}');
-- With the rules above that have a level, the payer's rules: deposit, claim-level PR, pay, CO adjustments, then forward.
SELECT pg_temp.rule('J3 forward', 'ForwardLiability', '{CheckForComplete,true}', 2);
