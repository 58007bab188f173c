-- Set-up of the download example (README): the eMedix portal, a vault clearinghouse and an FTP clearinghouse
-- read /tmp/era-example/portal, /tmp/era-example/vault and the folder /in of the FTP server of scripts/ftp-up.
UPDATE "ListClaimClearingHouse" SET "Inactive" = false WHERE "ClaimClearingHouseUid" = '5b0e3c1a-8f7d-4e2b-9a61-0c3d2e4f5a6b';
INSERT INTO "ListClaimClearingHouse" VALUES ('5b0e3c1a-0000-4000-8000-000000000001', 'Sample vault', false, false, 'DralanoVault'),
	('5b0e3c1a-0000-4000-8000-000000000002', 'Sample FTP', false, false, 'FTP');
INSERT INTO "PlugInSettings" SELECT gen_random_uuid(), c::uuid, n, v, now() FROM (VALUES
	('5b0e3c1a-8f7d-4e2b-9a61-0c3d2e4f5a6b', 'PortalFolder', '/tmp/era-example/portal'),
	('5b0e3c1a-0000-4000-8000-000000000001', 'VaultFolder', '/tmp/era-example/vault'),
	('5b0e3c1a-0000-4000-8000-000000000002', 'FTPServer', '127.0.0.1'), ('5b0e3c1a-0000-4000-8000-000000000002', 'FTPPort', '2121'),
	('5b0e3c1a-0000-4000-8000-000000000002', 'FTPUserName', 'era'), ('5b0e3c1a-0000-4000-8000-000000000002', 'FTPPassword', 'era'),
	('5b0e3c1a-0000-4000-8000-000000000002', 'FTPDownloadPath', '/in')) s(c, n, v);
