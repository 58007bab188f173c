-- Set-up of the download example (README): the eMedix portal, a vault clearinghouse and an FTP clearinghouse
-- read /tmp/era-example/portal, /tmp/era-example/vault and the folder /in of the FTP server of scripts/ftp-up.
UPDATE "ListClaimClearingHouse" SET "Inactive" = false WHERE "Name" = 'eMedix';
INSERT INTO "ListClaimClearingHouse" VALUES (gen_random_uuid(), 'Sample vault', false, false, 'DralanoVault'),
	(gen_random_uuid(), 'Sample FTP', false, false, 'FTP');
INSERT INTO "PlugInSettings" SELECT gen_random_uuid(), "ClaimClearingHouseUid", n, v, now() FROM "ListClaimClearingHouse" JOIN (VALUES
	('eMedix', 'PortalFolder', '/tmp/era-example/portal'), ('Sample vault', 'VaultFolder', '/tmp/era-example/vault'),
	('Sample FTP', 'FTPServer', '127.0.0.1'), ('Sample FTP', 'FTPPort', '2121'), ('Sample FTP', 'FTPUserName', 'era'),
	('Sample FTP', 'FTPPassword', 'era'), ('Sample FTP', 'FTPDownloadPath', '/in')) s(c, n, v) ON "Name" = c;
