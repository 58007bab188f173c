/*
 * Polls FTP servers for claim files. ListenFTP picks active, non-eligibility clearinghouses whose
 * connection type is null or FTP. ProcessMessages_FTP reads each clearinghouse's plug-in settings,
 * downloads files into a local folder and hands that folder to ProcessMessages_Directory. That
 * method stores each file as a TransmissionData row and deletes it. The FTP Done event writes the
 * error code and text fields, which later steps read. Errors are gathered into the job history's
 * JobInfo.
 */
using System;
using System.IO;
using System.Text;
using Neo.Core;
using log4net;
using cyviRix.Prm.BusinessObject;
using cyviRix.Framework.InterfaceEngine.Transmission;
using cyviRix.Framework.Interfaces;

namespace cyviRix.Framework.eRARules.Processor
{
    /// <summary>
    /// FTPMessageListener will list Claim for defined  ftp server
    /// </summary>
    public class FTPMessageListener
    {
        /// <summary>
        /// Set by the Done handler. FTPGetFiles reads it to decide whether to delete a remote file.
        /// It keeps the last reported value across files and clearinghouses.
        /// </summary>
        private int FTPErrorCode;
        private string FTPErrorText = "";

        private IDBContext _dbCntx;

        public FTPMessageListener(IDBContext dbCntx)
        {
            _dbCntx = dbCntx;
        }

        /// <summary>
        /// Logs Messages to the debug console.
        /// </summary>
        private static void logMessage(string Message)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug(Message);
            }
        }        

        #region Utility
        /// <summary>
        /// Considers only settings with this name and a non-null value. If several match, the most
        /// recently modified one is returned; if none match, null is returned.
        /// </summary>
        protected string GetPisValue(IEntityObjectList<PlugInSettings> pisl, string Name)
        {
            IEntityObjectList<PlugInSettings> pis = pisl.Find("Name = {0} AND Value != {1}", Name, null);
            if (pis.Count <= 0)
                return null;
            pis.Sort("LastModifiedDate", SortDirection.Descending);
            return pis[0].Value;
        }
        /// <summary>
        /// For server "host1" and database "Prm" the result is
        /// CommonApplicationData\Downloaded\host1_Prm. The folder is created if it is missing.
        /// </summary>
        protected string GetTempDirectory(string sServerName, string sDBName)
        {
            //C:\ProgramData\ 
            string com = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            string sTempDir = Path.Combine(com, "Downloaded", sServerName + "_" + sDBName);
            if (!System.IO.Directory.Exists(sTempDir))
                System.IO.Directory.CreateDirectory(sTempDir);
            return sTempDir;
        }
        #endregion

        /// <summary>
        /// Imports an ERA File into the database.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="context"></param>
        public Guid ImportERAFile(string file, ObjectContext context, Guid ClaimClearinghouseUid, bool deleteAfterImport)
        {
            FileInfo fi = new FileInfo(file);
            using (StreamReader r = fi.OpenText())
            {
                string content = r.ReadToEnd();
                r.Close();
                TransmissionData td = new TransmissionDataFactory(context).CreateObject();
                td.TransmissionType = "ERA";
                td.MessageProcessed = false;
                td.Filename = fi.Name;
                td.Description = "Claim Download file";
                td.RawMessage = string.Format("<Response>  <Type>{0}</Type>  <DateTime_Created>{1}</DateTime_Created>  <Filename>{2}</Filename>  <Content>Download Complete</Content></Response>   ", "Claim file", System.DateTime.Now.ToString(), file);
                td.DataContent = content;
                td.IsUploadComplete = false;
                td.IsDownloadComplete = false;
                td.TransmissionReceivedDate = System.DateTime.Now;
                td.IsError = false;
                td.ClaimClearingHouseUid = ClaimClearinghouseUid;
                context.SaveChanges();
                if (deleteAfterImport)
                {
                    fi.Delete();
                }
                return td.TransmissionDataUid;
            }
        }

        #region FTP Methods

        public void ListenFTP(JobHistory jobHistory)
        {
            if (_dbCntx == null)
            {
                return;
            }
            using (ObjectContext ctx = _dbCntx.GetObjectContext("ERAProcessor.ListenFTP", true))
            {
                string sJobError = "";
                // The flags are passed as false. A clearinghouse whose connection type is null
                // matches as well as one of type FTP.
                IEntityObjectList<ListClaimClearingHouse> lClaimClearinghouse = new ListClaimClearingHouseFactory(ctx).Find("Inactive = {0} AND IsEligibility = {1} AND (ConnectionType = {2} OR ConnectionType = {3})", false, false, null, "FTP");
                if (lClaimClearinghouse.Count > 0)
                {
                    string sTypeName = "EDI837Xmitter.XmissionCorepoint, EDI837Xmitter";
                    IGenericEDITransmission XT = global::Framework.Activation.TypeResolver.CreateInstance(sTypeName) as IGenericEDITransmission;
                    foreach (ListClaimClearingHouse lcch in lClaimClearinghouse)
                    {
                        // A clearinghouse that fails is recorded and the others still run.
                        try { ProcessMessages_FTP(jobHistory, lcch); }
                        catch (Exception ex) { sJobError += ex.Message + Environment.NewLine; }
                        // Claim reports are processed even when the FTP step for that
                        // clearinghouse failed. If the transmitter could not be created, each
                        // clearinghouse gets the error line.
                        if (XT == null || XT.ProcessClaimReports(_dbCntx, lcch.ClaimClearingHouseUid, ref sJobError) == false)
                        {
                            sJobError += "Unable to Process Claim Report for " + sTypeName + Environment.NewLine;
                        }
                    }
                }
                // Job history is saved here only when an error was collected.
                if (sJobError.Length > 0)
                {
                    jobHistory.JobInfo += sJobError;
                    ctx.SaveChanges();
                }
            }
        }
        /// <summary>
        /// Done event handler. It keeps the last code and text so that download decisions and error
        /// messages can use them.
        /// </summary>
        protected void iFTP_Done(int ErrorCode, string ErrorText)
        {
            FTPErrorCode = ErrorCode;
            FTPErrorText = ErrorText;
        }
        /// <summary>
        /// Only plain file entries are downloaded; directories are skipped. A remote file is
        /// deleted only when delOnServer is set and the last Done code is 0. A failure on one file
        /// is logged, and the loop continues with the next file.
        /// </summary>
        protected void FTPGetFiles(prmIFTP iFTP, string localPath, string RemotePath, bool delOnServer)
        {
            iFTP.TransferMode = TransferModes.prmBinaryMode;
            iFTP.ListDir(RemotePath);
            iFTP.LocalPath = localPath;
            foreach (prmFTPDirItem p in iFTP.DirItems)
            {
                if (p.Type == prmFTPDirItem.EnumTypes.prmFile)
                {
                    try
                    {
                        iFTP.GetFile(localPath, RemotePath + "//" + p.Name);
                        if (FTPErrorCode == 0 && delOnServer)
                        {
                            iFTP.DeleteFile(RemotePath + "//" + p.Name);
                        }

                    }
                    catch (Exception ex)
                    {
                        logMessage("Error using ftp to download " + p.Name + ". Exception is: " + ex.Message);
                    }

                }
            }
        }

        /// <summary>
        /// Selects production or test settings, downloads files into a per-user folder and then
        /// imports every file in that folder. Any failure is logged and rethrown to ListenFTP. The
        /// rethrown error is wrapped with the clearinghouse name and the last FTP error text.
        /// </summary>
        protected void ProcessMessages_FTP(JobHistory jh, ListClaimClearingHouse lcch)
        {
            string sDirectory = "";
            using (prmIFTP iFTP = prmFTPFactory.Create(TransferProtocol.prmFTP))
            {
                try
                {
                    iFTP.Done += new Framework.InterfaceEngine.Transmission.DoneHandler(this.iFTP_Done);
                    string sServer = _dbCntx.Server;
                    string sDB = _dbCntx.Database;

                    var pisl = new cyviRix.Prm.BusinessObject.PlugInSettingsFactory(lcch.Context).Find("ClaimClearingHouseUid = {0}", lcch.ClaimClearingHouseUid);
                    string sMode = GetPisValue(pisl, "SubmissionMode");
                    string sPath = "";
                    string sServerName = "";
                    string sUsername = "";
                    string sPassword = "";
                    int iPort;
                    bool isProdMode = true;

                    // A missing SubmissionMode or "P" means production, and in production
                    // downloaded files are deleted from the server. Any other mode uses the Test
                    // settings and leaves files on the server.
                    if (string.IsNullOrEmpty(sMode) || sMode == "P")
                    {
                        sPath = GetPisValue(pisl, "FTPDownloadPath");
                        sServerName = GetPisValue(pisl, "FTPServer");
                        sUsername = GetPisValue(pisl, "FTPUserName");
                        sPassword = GetPisValue(pisl, "FTPPassword");
                        // An absent or non-numeric port falls back to the FTP port 21.
                        if (!int.TryParse(GetPisValue(pisl, "FTPPort"), out iPort))
                            iPort = 21;
                        isProdMode = true;
                    }
                    else
                    {
                        sPath = GetPisValue(pisl, "TestFTPDownloadPath");
                        sServerName = GetPisValue(pisl, "TestFTPServer");
                        sUsername = GetPisValue(pisl, "TestFTPUserName");
                        sPassword = GetPisValue(pisl, "TestFTPPassword");
                        if (!int.TryParse(GetPisValue(pisl, "TestFTPPort"), out iPort))
                            iPort = 21;
                        isProdMode = false;
                    }

                    // The folder is keyed by FTP user name when one is set, otherwise by the
                    // database server. Clearinghouses with the same user share one folder.
                    if (!string.IsNullOrEmpty(sUsername))
                      sDirectory = GetTempDirectory(sUsername, sDB);
                    else
                      sDirectory = GetTempDirectory(sServer, sDB);

                    // A configured port of -1 skips the FTP session. The local folder is still
                    // imported, so files left there are processed.
                    if (iPort != -1)
                    {
                        iFTP.hostName = sServerName;
                        iFTP.login = sUsername;
                        iFTP.password = sPassword;
                        iFTP.port = iPort;
                        iFTP.Connect();
                        iFTP.RemotePath = sPath;
                        FTPGetFiles(iFTP, sDirectory, iFTP.RemotePath, isProdMode);
                        iFTP.Disconnect(true);
                    }

                    // Runs after any download, so files left from earlier runs are imported too.
                    ProcessMessages_Directory(jh, lcch, sDirectory);
                    return;
                }
                catch (Exception ex)
                {
                    string sMsg = "Clearinghouse is " + lcch.Name + " for FTP. Error:" + Environment.NewLine + (string.IsNullOrEmpty(FTPErrorText) ? "" : FTPErrorText + Environment.NewLine) + ex.Message;
                    Exception Err = new Exception(sMsg , ex);
                    Util.Logging.LogMessage(logger, sMsg, null);
                    throw Err;
                }
                finally
                {
                    iFTP.Disconnect(true);
                }
            }
        }


        /// <summary>
        /// Processes messages from a directory given a clearinghouse.
        /// </summary>
        /// <param name="lcch">Clearinghouse of message(s) to process.</param>
        /// <param name="path">Path of directory with message(s).</param>
        protected void ProcessMessages_Directory(JobHistory jobHistory, ListClaimClearingHouse lcch, string path)
        {

            StringBuilder info = new StringBuilder();
            int success = 0;
            int errors = 0;

            logMessage("Processing messages for partner " + lcch.Name + " in directory " + path);

            if (!Directory.Exists(path))
            {
                string error = "Message directory: " + path + " for ClearingHouse " + lcch.Name + " does not exist.";
                info.AppendLine(error);
                ++errors;
                logMessage(error);
            }
            else
            {
                foreach (string file in Directory.GetFiles(path))
                {
                    logMessage("Reading the messages from " + file);

                    ImportERAFile(file, lcch.Context, lcch.ClaimClearingHouseUid, true);
                    ++success;
                }
            }

            jobHistory.JobInfo += string.Format("Successfully processed {0} files." + Environment.NewLine + "Unsuccessfully processed {1} files." + Environment.NewLine, success, errors);
            if (errors > 0)
            {
                jobHistory.JobInfo = jobHistory.JobInfo + info.ToString() + Environment.NewLine;
            }
        }
        #endregion FTP Methods

        #region Class Variables

        /// <summary>
        /// Static reference to the log4net logger.
        /// </summary>
        protected static ILog logger = cyviRix.Framework.Util.Logging.MyLogger;

        #endregion Class Variables
    }
}
