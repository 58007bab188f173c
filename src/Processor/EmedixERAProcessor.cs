/*
 * Runs the portal 835 download as a service task. Start takes the first DBContext among the
 * contexts and a clearinghouse Guid from parameters[0], then runs Emedix835.Process with that
 * connection. The public status fields are updated by reference during the run. The Cancel
 * property stores and returns whatever value is set.
 */
using System;
using cyviRix.Framework.Interfaces;
using FrameworkBO.Server.Financials.Clearinghouse.eMedix;
using cyviRix.Framework.Context;
using cyviRix.FrameworkBO.Services.Financials.Models;

namespace cyviRix.Framework.eRARules.Processor
{    
    public class EmedixERAProcessor :IServiceTask
    {
        private bool _Cancel = false;        
        public string _StatusMessage = "";
        public int _StatusPercentComplete = 0;
       
        /////////////////////////////////////////////////////////////////////////
        #region IServiceTask Members

        public bool Cancel
        {
            get { return _Cancel; }
            set { _Cancel = value; }
        }

        public int StatusPercentComplete
        {
            get { return _StatusPercentComplete; }
        }

        public string StatusMessage
        {
            get { return _StatusMessage; }
        }
        
        public object Start(object[] parameters, IContext[] contexts)
        {
            IDBContext dbCntx = null;
            foreach (IContext ctx in contexts)
            {
                if (null != ctx && ctx is DBContext)
                {
                    dbCntx = (DBContext)ctx;
                    break;
                }
            }
            // Unboxing requires a Guid at index 0. A null or any other type throws before any
            // connection is made.
            Guid Uid = (Guid)parameters[0];
            
            EmedixTransactionPortalConnectionMode connectionMode = new EmedixTransactionPortalConnectionMode
            {
                Type = EmedixTransactionPortalConnectionModeTypeEnum.Uid,
                Uid = Uid
            };

            var server = EmedixPortalProxy.GetInstance(dbCntx, connectionMode);
            // Progress and message are written directly into the fields that the status getters
            // return.
            Emedix835.Process(dbCntx, server, ref _StatusMessage, ref _StatusPercentComplete);
            return null;
        }

        #endregion
    }
}
