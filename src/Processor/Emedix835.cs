/*
 * Downloads ERA 835 files from a transaction portal and imports them. Process first checks that
 * the fixed clearinghouse record exists and is active, then lists the available 835 files. For
 * each file it downloads the content, saves it as a TransmissionData row, archives the file on the
 * portal and imports it. The _835 object carries one file's new uid, label name, text and portal
 * ID through those steps. Portal calls are asynchronous tasks that are waited on, so each step
 * blocks until the server answers.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Neo.Core;
using cyviRix.Prm.BusinessObject;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Context;
using cyviRix.FrameworkBO.TransactionPortal;
using FrameworkBO.Server.Financials.Clearinghouse.eMedix;

namespace cyviRix.Framework.eRARules.Processor
{
    public static class Emedix835
    {
        /// <summary>
        /// Progress is index/count, taken before each file. With 4 files it reports 0, 25, 50 and
        /// 75. Only the no-files case sets it to 100 here.
        /// </summary>
        public static void Process(IDBContext dbCntx, IEmedixPortalProxy server, ref string statusMessage, ref int percentComplete)
        {
            if (!IsEnabled(dbCntx))
            {
                return;
            }

            DirectoryListResponse[] files = GetEmedix835DirectoryList(server);
            if (files == null || files.Length == 0)
            {
                percentComplete = 100;
                statusMessage = "No ERA files available for download";
                return;
            }

            for (int index = 0; index < files.Length; index++)
            {
                statusMessage = "Retrieving ERA " + files[index].FileName;
                percentComplete = (int)((double)index / files.Length * 100d);
                _835 eraFile = DownLoadEmedix835(server, files[index]);
                InsertERAIntoDatabase(dbCntx, eraFile, SystemGuid.ClaimClearingHouseEmedixUid);
                ArchiveFile(server, files[index].FileID, files[index].FileName);
                // The import receives the uid of the row saved a few steps earlier. The file is
                // archived on the portal before the import runs.
                ApplyTransmissionDataERA(dbCntx, eraFile, SystemGuid.ClaimClearingHouseEmedixUid);
            }
        }

        public static bool IsEnabled(IDBContext dbCntx)
        {
            // A missing clearinghouse row counts as disabled, the same as an inactive one.
            using (ObjectContext ctx = dbCntx.GetObjectContext("Emeidx835.Process.IsEnabled", true))
            {
                ListClaimClearingHouse clearingHouse = new ListClaimClearingHouseFactory(ctx).FindObject(SystemGuid.ClaimClearingHouseEmedixUid);
                if (clearingHouse == null)
                {
                    return false;
                }
                return !clearingHouse.Inactive;
            }
        }

        /// <summary>
        /// Builds a label rather than a real location. For file "R1" with ID "7" it ends in
        /// R1_7.835. Nothing here writes to that path; it is stored as the record's file name and
        /// passed to the import.
        /// </summary>
        public static string GenerateFilePathName(string fileName, string FileID)
        {
            return @"\\eMedix\" + fileName + "_" + FileID + ".835";
        }

        public static DirectoryListResponse[] GetEmedix835DirectoryList(IEmedixPortalProxy server)
        {
            RequestDirectoryListRequest request = new RequestDirectoryListRequest
            {
                TransactionPortalReturnType = TransactionPortalReturnTypeEnum.ERA835
            };
            Task<RequestDirectoryListResponse> task = server.RequestDirectoryListAsync(request);
            // Wait blocks the calling thread. A faulted request surfaces here as an
            // AggregateException.
            task.Wait();
            return task.Result.DirectoryListResponses;
        }

        /// <summary>
        /// A fresh Guid is assigned here, before any database work. InsertERAIntoDatabase and
        /// ApplyTransmissionDataERA both key the same row on it.
        /// </summary>
        public static _835 DownLoadEmedix835(IEmedixPortalProxy server, DirectoryListResponse response)
        {
            RequestFileRequest request = new RequestFileRequest();
            string fauxFileName = GenerateFilePathName(response.FileName, response.FileID);
            request.FileId = response.FileID;
            Task<RequestFileResponse> task = server.RequestFileAsync(request);
            task.Wait();
            // The downloaded bytes are decoded as UTF-8 text before they are stored.
            string contents = Encoding.UTF8.GetString(task.Result.FileContent);
            return new _835
            {
                TransmissionDataUid = Guid.NewGuid(),
                FauxFileName = fauxFileName,
                FileContents = contents,
                FileID = response.FileID
            };
        }

        public static void InsertERAIntoDatabase(IDBContext dbCntx, _835 eraEntry, Guid clearinghouseUid)
        {
            using (ObjectContext ctx = dbCntx.GetObjectContext("ShoveInToTransactionData", true))
            {
                TransmissionDataFactory tdf = new TransmissionDataFactory(ctx);
                CreateTransmissionData(tdf, eraEntry, clearinghouseUid, DateTime.Now);
                ctx.SaveChanges();
            }
        }

        /// <summary>
        /// All status flags start false, so the row is recorded as unprocessed. The uid comes from
        /// the _835 object rather than the factory, so callers already know it. The date in
        /// RawMessage is formatted with the current culture.
        /// </summary>
        private static Guid CreateTransmissionData(TransmissionDataFactory tdf, _835 file, Guid ClaimClearinghouseUid, DateTime now)
        {
            string newLine = Environment.NewLine;
            TransmissionData td = tdf.CreateObject();
            td.TransmissionType = "ERA";
            td.Description = "HL7 ERA File";
            td.MessageProcessed = false;
            td.IsUploadComplete = false;
            td.IsDownloadComplete = false;
            td.IsError = false;
            td.TransmissionDataUid = file.TransmissionDataUid;
            td.Filename = file.FauxFileName;
            td.DataContent = file.FileContents;
            td.ClaimClearingHouseUid = ClaimClearinghouseUid;
            td.TransmissionReceivedDate = now;
            td.RawMessage = string.Format("<Response>{0}<Type>HL7 Interface Message(ERA) file</Type>{0}<DateTime_Created>{1}</DateTime_Created>{0}<Filename>{2}</Filename>{0}<Content>Download Complete</Content>{0}</Response>", newLine, now, file.FauxFileName);
            return td.TransmissionDataUid;
        }

        public static bool ApplyTransmissionDataERA(IDBContext dbCntx, _835 eraFile, Guid clearingHouseUid)
        {
            ERADralanoVaultProcessor processor = new ERADralanoVaultProcessor();
            processor.FileName = eraFile.FauxFileName;
            processor.FileID = eraFile.FileID;
            // The import runs on a new DBContext built from the same connection string, not on the
            // caller's context.
            DBContext ctx = new DBContext(dbCntx.ConnectString);
            return processor.ImportERAFile(ctx, eraFile.TransmissionDataUid.ToString(), clearingHouseUid, false);
        }

        /// <summary>
        /// Returns false without calling the portal when the ID is empty or the name starts with
        /// A2N. The prefix check uses a culture-sensitive comparison. A null response also gives
        /// false; otherwise the server's Success flag is returned.
        /// </summary>
        public static bool ArchiveFile(IEmedixPortalProxy server, string ID, string fileName)
        {
            if (string.IsNullOrEmpty(ID))
            {
                return false;
            }

            ArchiveFileRequest request = new ArchiveFileRequest();
            request.FileId = ID;
            if (fileName.StartsWith("A2N", StringComparison.CurrentCulture))
            {
                return false;
            }

            Task<ArchiveFileResponse> task = server.ArchiveFileAsync(request);
            task.Wait();
            if (task.Result == null)
            {
                return false;
            }
            return task.Result.Success;
        }

        public class _835
        {
            public Guid TransmissionDataUid { get; set; }
            public string FauxFileName { get; set; }
            public string FileContents { get; set; }
            public string FileID { get; set; }
        }
    }
}
