/*
 * Runs one scheduled ERA job in three stages, in order. First, 835 files are downloaded through
 * the portal proxy for the system clearinghouse uid. Next, reports are downloaded for each active
 * non-eligibility clearinghouse of one connection type. Finally, FTP clearinghouses are polled
 * through FTPMessageListener. The base job's status message and percent fields are passed by
 * reference, so the first stage updates the job's progress as it runs.
 */
using cyviRix.Prm.BusinessObject;
using cyviRix.JobEngine.Jobs;
using cyviRix.Framework.Interfaces;
using Neo.Core;
using cyviRix.FrameworkBO.Services.Financials.Models;

namespace cyviRix.Framework.eRARules.Processor
{
    public class ERAMessageProcessor : JobBase
    {
        protected int _fetchMessageLimit;

        public ERAMessageProcessor()
            : base()
        {
            _fetchMessageLimit = 200;
        }
        #region Logging
        /// <summary>
        /// Writes only at debug level and returns silently when no logger is set.
        /// </summary>
        private static void logMessage(string Message)
        {
            if (logger == null)
                return;
            if (logger.IsDebugEnabled)
            {
                logger.Debug(Message);
            }
        }
        #endregion

        public override void StartJob(JobHistory eo, IDBContext dbCntx, string sParams)
        {
            // Connects to the portal by the fixed clearinghouse uid rather than by another
            // connection mode.
            var mode = new EmedixTransactionPortalConnectionMode
            {
                Type = EmedixTransactionPortalConnectionModeTypeEnum.Uid,
                Uid = Prm.BusinessObject.SystemGuid.ClaimClearingHouseEmedixUid
            };
            
            var server = global::FrameworkBO.Server.Financials.Clearinghouse.eMedix.EmedixPortalProxy.GetInstance(dbCntx, mode);
            Emedix835.Process(dbCntx, server, ref _statusMsg, ref _percentCompleted);
            
            using (ObjectContext ctx = dbCntx.GetObjectContext(GetType().ToString(), true))
            {                
                // Here the flags are passed as 0 rather than false, and only clearinghouses of
                // connection type "DralanoVault" match.
                var lClearinghouse = new ListClaimClearingHouseFactory(ctx).Find("Inactive = {0} AND IsEligibility = {1} AND ConnectionType = {2}", 0, 0, "DralanoVault");
                if (lClearinghouse.Count > 0)
                {
                    string sTypeName = "EDI837Xmitter.XmissionCorepoint, EDI837Xmitter";
                    // The transmitter is created from an assembly-qualified type name string and
                    // cast with as. One instance serves every matching clearinghouse.
                    IGenericEDITransmission XT = global::Framework.Activation.TypeResolver.CreateInstance(sTypeName) as IGenericEDITransmission;
                    foreach (var lcch in lClearinghouse)
                    {
                        XT.DownloadReports(dbCntx, lcch.ClaimClearingHouseUid);
                    }
                }
            }
                                        
            // The FTP stage receives the job history so it can add its own results to JobInfo.
            FTPMessageListener FTP = new FTPMessageListener(dbCntx);
            FTP.ListenFTP(eo);
        }
    }
}
