/*
 * Runs the portal 835 download as a service task. Start takes the first DBContext among the
 * contexts and a clearinghouse Guid from parameters[0], connects by that uid and runs
 * Emedix835.Process. The public status fields are passed by reference, so the StatusMessage and
 * StatusPercentComplete getters show live progress.
 */
using System;
using cyviRix.Framework.Interfaces;
using FrameworkBO.Server.Financials.Clearinghouse.eMedix;
using cyviRix.Framework.Context;
using cyviRix.FrameworkBO.Services.Financials.Models;

namespace cyviRix.Framework.eRARules.Processor
{
    public class Emedix835Processor : IServiceTask
    {
        public string _StatusMessage = "";
        public int _StatusPercentComplete = 0;

        #region IServiceTask Members

        /// <summary>
        /// The getter always returns false. Setting Cancel only sets progress to 100; it does not
        /// stop Process, which has no cancel check.
        /// </summary>
        public bool Cancel
        {
            get { return false; }
            set { _StatusPercentComplete = 100; }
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
            // parameters[0] must hold a boxed Guid. A null or any other type makes this unboxing
            // cast throw.
            Guid Uid = (Guid)parameters[0];

            EmedixTransactionPortalConnectionMode connectionMode = new EmedixTransactionPortalConnectionMode
            {
                Type = EmedixTransactionPortalConnectionModeTypeEnum.Uid,
                Uid = Uid
            };

            var server = EmedixPortalProxy.GetInstance(dbCntx, connectionMode);
            Emedix835.Process(dbCntx, server, ref _StatusMessage, ref _StatusPercentComplete); 
            return null;
        }
        #endregion
    }
}
