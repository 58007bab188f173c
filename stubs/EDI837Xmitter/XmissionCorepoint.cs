// Stands in for the claim transmitter (assembly EDI837Xmitter, created by type name). Its report vault is the local
// folder named by the clearinghouse's PlugInSettings row "VaultFolder": each file there is stored as an ERA
// TransmissionData row and removed from the folder. Claim reports are not processed; that reports no error.
using System;
using System.IO;
using cyviRix.Framework.Interfaces;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace EDI837Xmitter
{
	public class XmissionCorepoint : IGenericEDITransmission
	{
		public void DownloadReports(IDBContext dbCntx, Guid claimClearingHouseUid)
		{
			using (ObjectContext ctx = dbCntx.GetObjectContext("XmissionCorepoint.DownloadReports", true))
			{
				string folder = new PlugInSettingsFactory(ctx).FindFirst("ClaimClearingHouseUid = {0} AND Name = {1}", claimClearingHouseUid, "VaultFolder").Value;
				foreach (string file in Directory.GetFiles(folder))
				{
					TransmissionData td = new TransmissionDataFactory(ctx).CreateObject();
					td.TransmissionType = "ERA";
					td.Description = "Vault report";
					td.Filename = Path.GetFileName(file);
					td.DataContent = File.ReadAllText(file);
					td.ClaimClearingHouseUid = claimClearingHouseUid;
					td.TransmissionReceivedDate = DateTime.Now;
					ctx.SaveChanges();
					File.Delete(file);
				}
			}
		}

		public bool ProcessClaimReports(IDBContext dbCntx, Guid claimClearingHouseUid, ref string jobError) => true;
	}
}
