/*
 * Tests the ERA download job and two single-clearinghouse tasks against a temporary portal folder,
 * a vault folder and a local FTP server. Each fact writes clearinghouse rows with their plug-in
 * settings and places copies of the sample 835 where each clearinghouse reads. It then runs the
 * job or task with a DBContext on the test database. Finally it checks the stored TransmissionData
 * rows, the files left behind and the reported status.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using cyviRix.Framework.Context;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.eRARules.Processor;
using cyviRix.Prm.BusinessObject;
using FluentFTP;
using Neo.Core;
using Xunit;

namespace eRARules.Tests
{
	/// <summary>J5-J7: ERAs downloaded from the eMedix portal, a vault clearinghouse and the local FTP server (scripts/ftp-up).</summary>
	public class DownloadTests : IDisposable
	{
		static readonly Guid Emedix = SystemGuid.ClaimClearingHouseEmedixUid;
		/// <summary>
		/// The sample is taken from the source tree under TestDb.Root and is copied or uploaded
		/// from there.
		/// </summary>
		static readonly string Sample = Path.Combine(TestDb.Root, "tests", "eRARules.Tests", "Data", "sample.835");
		readonly string cs = TestDb.Create();
		/// <summary>
		/// A new temporary folder for each test instance, deleted with all its contents by Dispose.
		/// The vault folder is made inside it, so it is deleted too.
		/// </summary>
		readonly string portal = Directory.CreateTempSubdirectory("era-").FullName;

		/// <summary>
		/// The static constructor runs the ftp-up script through bash and waits for it to exit,
		/// once before the class is first used.
		/// </summary>
		static DownloadTests() => Process.Start("bash", Path.Combine(TestDb.Root, "scripts", "ftp-up")).WaitForExit();

		public void Dispose() => Directory.Delete(portal, true);

		/// <summary>Adds the clearinghouse (or changes the eMedix row) with its settings given as name, value, ...</summary>
		void ClearingHouse(Guid uid, string connectionType, bool inactive, params string[] settings)
		{
			using var ctx = new ObjectContext(cs);
			// An existing row with this key is changed; otherwise a new row is created under the
			// key.
			var ch = new ListClaimClearingHouseFactory(ctx).FindObject(uid) ?? new ListClaimClearingHouseFactory(ctx).CreateObject(uid);
			ch.SetProperty("ConnectionType", connectionType);
			ch.SetProperty("Inactive", inactive);
			ch.SetProperty("IsEligibility", false);
			// Setting rows are only added, so a second call for the same key keeps the earlier
			// settings and adds another set.
			for (int i = 0; i < settings.Length; i += 2)
			{
				var s = new PlugInSettingsFactory(ctx).CreateObject();
				s.SetProperty("ClaimClearingHouseUid", uid);
				s.SetProperty("Name", settings[i]);
				s.SetProperty("Value", settings[i + 1]);
			}
			ctx.SaveChanges();
		}

		static FtpClient Ftp()
		{
			// Connects to port 2121 on the loopback address as user era. Callers dispose the
			// client.
			var client = new FtpClient("127.0.0.1", "era", "era", 2121);
			client.Connect();
			return client;
		}

		[Fact]
		public void DownloadJobStoresPortalVaultAndFtpFilesAsEras()
		{
			// remote is the FTP folder used by the upload and by both FTP clearinghouses.
			string vault = Directory.CreateDirectory(Path.Combine(portal, "vault")).FullName, remote = "/j5";
			File.Copy(Sample, Path.Combine(portal, "portal.835"));
			File.Copy(Sample, Path.Combine(vault, "vault.835"));
			// Overwrite replaces a file left by an earlier run, and the last argument creates the
			// remote folder if it is missing.
			using (var ftp = Ftp()) ftp.UploadFile(Sample, remote + "/ftp.835", FtpRemoteExists.Overwrite, true);
			ClearingHouse(Emedix, "eMedix", false, "PortalFolder", portal);
			ClearingHouse(Guid.NewGuid(), "DralanoVault", false, "VaultFolder", vault);
			// a clearinghouse whose login fails is reported and the next one still runs
			ClearingHouse(Guid.NewGuid(), "FTP", false, "FTPServer", "127.0.0.1", "FTPPort", "2121", "FTPUserName", "era", "FTPPassword", "wrong", "FTPDownloadPath", remote);
			ClearingHouse(Guid.NewGuid(), "FTP", false, "FTPServer", "127.0.0.1", "FTPPort", "2121", "FTPUserName", "era", "FTPPassword", "era", "FTPDownloadPath", remote);
			using var ctx = new ObjectContext(cs);
			var job = new JobHistoryFactory(ctx).CreateObject();

			// The job writes its report into job.JobInfo, which is read below.
			new ERAMessageProcessor().StartJob(job, new DBContext(cs), "");

			var eras = new TransmissionDataFactory(ctx).Find("TransmissionType = {0}", "ERA");
			// Ordinal order puts the name starting with a backslash (0x5C) before the lowercase
			// ftp and vault names.
			Assert.Equal(new[] { @"\\eMedix\portal.835_portal.835.835", "ftp.835", "vault.835" }, eras.Select(t => t.Filename).OrderBy(n => n, StringComparer.Ordinal));
			Assert.True(File.Exists(Path.Combine(portal, "Archive", "portal.835")));
			// Only the portal transmission is marked processed, and there is one transaction set
			// even though three files were stored.
			Assert.True(eras.FindFirst("ClaimClearingHouseUid = {0}", Emedix).MessageProcessed);
			Assert.Single(new ERATransactionSetFactory(ctx).FindAllObjects());
			// The downloaded file is removed from the server.
			using (var ftp = Ftp()) Assert.False(ftp.FileExists(remote + "/ftp.835"));
			Assert.Contains("Successfully processed 1 files.", job.JobInfo);
			Assert.Contains("Authentication failed", job.JobInfo);
			// Deletes the local download folder that the job leaves under the common application
			// data folder, named after the database.
			Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Downloaded", "era_" + new DBContext(cs).Database));
		}

		[Fact]
		public void EmedixTaskOnEmptyPortalReportsNoFiles()
		{
			ClearingHouse(Emedix, "eMedix", false, "PortalFolder", portal);
			var task = new Emedix835Processor();

			task.Start(new object[] { Emedix }, new IContext[] { new DBContext(cs) });

			Assert.Equal((100, "No ERA files available for download"), (task.StatusPercentComplete, task.StatusMessage));
		}

		[Fact]
		public void InactiveEmedixDownloadsNothing()
		{
			File.Copy(Sample, Path.Combine(portal, "portal.835"));
			ClearingHouse(Emedix, "eMedix", true, "PortalFolder", portal);

			new EmedixERAProcessor().Start(new object[] { Emedix }, new IContext[] { new DBContext(cs) });

			// Because the clearinghouse is inactive, its file stays in the portal and no
			// transmission is stored.
			Assert.True(File.Exists(Path.Combine(portal, "portal.835")));
			Assert.Empty(new TransmissionDataFactory(new ObjectContext(cs)).FindAllObjects());
		}
	}
}
