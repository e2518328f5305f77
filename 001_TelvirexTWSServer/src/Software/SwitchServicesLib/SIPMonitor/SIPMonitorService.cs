/*
 * Gives single, lazily created access to a SIP monitor service that keeps the event provider
 * handed to Start and logs Start and Stop calls. The static endpoint, thread and dispatcher fields
 * are shared by the class, not by each instance. Stop, as shown, only logs and does not clear the
 * stored provider.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Threading;


using TWS_Logger;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Interfaces;
using Telvirex.TWS.Server.SocketsEx;
using Telvirex.TWS.GenericClass;
using Newtonsoft.Json;

using pjsip;

namespace Telvirex.TWS.Server.SIPMonitor
{
    public class SIPMonitorService
    {

        private SocketServer _evtServer = null;

        private SocketServiceEvent socketServiceEvent;

        private static object providerLock = new object();

        /// <summary>
        /// Public and static, so any code can read or replace these; nothing in this class assigns
        /// them.
        /// </summary>
        public static pjsip.Endpoint ep;
        public static Thread mainThread;
        public static Dispatcher dispatcher;
        public static Thread actionThread;

        private static SIPMonitorService instance;
        public static SIPMonitorService Instance
        {
            get
            {
                // The instance is created on the first read of this property and reused
                // afterwards.
                if (instance == null)
                {
                    instance = new SIPMonitorService();
                }
                return instance;
            }
        }

        /// <summary>
        /// A null provider is stored as is; the try only logs an exception and never rethrows it.
        /// </summary>
        public void Start(CGenericEventProvider genericEventProvider)
        {
            CLogger.Info("Start()");

            try
            {
                this.genericEventProvider = genericEventProvider;
            }
            catch (System.Exception e)
            {
                CLogger.Error(e);
            }
        }

        public void Stop()
        {
            CLogger.Info("Stop()");
        }

        private int _tcpExternalSocketBufferSize = 16384;

        private CGenericEventProvider genericEventProvider;



    }


}
