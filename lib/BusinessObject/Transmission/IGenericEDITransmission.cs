using System;

namespace cyviRix.Framework.Interfaces
{
	/// <summary>A clearinghouse transmitter, created by type name: fetches its report vault and processes claim reports.</summary>
	public interface IGenericEDITransmission
	{
		void DownloadReports(IDBContext dbCntx, Guid claimClearingHouseUid);
		bool ProcessClaimReports(IDBContext dbCntx, Guid claimClearingHouseUid, ref string jobError);
	}
}
