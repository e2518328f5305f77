/*
 * Holds the SIP-side provider classes. CSIPProvider keeps a dictionary of CProvider objects keyed
 * by string; its Login and Stop bodies are empty, and SipQueueDivertCall returns EOK. CProvider
 * extends CGenericProvider, copies PBX settings from the link in its constructor, and on Login
 * calls its CSIPProvider's Login before the base Login. It claims every provider key and returns
 * -1 from SendPDU.
 */
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.SocketsEx;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Interfaces;
using TWS_Logger;

namespace Telvirex.TWS.Server.SIP
{
    public class CSIPProvider

    {
        public string host;
        public Int32 port;

        public ConcurrentDictionary<string, CProvider> providers;

        /// <summary>
        /// id and pbxLink are not read; only the providers dictionary is created, and host and port
        /// keep their default values.
        /// </summary>
        public CSIPProvider(string id, TWS_Database.CPbxLink pbxLink)
        {
            providers = new ConcurrentDictionary<string, CProvider>();
        }

        public void Login()
        {


        }

        public void Stop()
        {
            
        }

        public async Task<EError> SipQueueDivertCall(string connectionId,string device,string szTo)
        {
            return EError.EOK;
        }

    }

    public class CProvider : CGenericProvider, IGenericProvider, IProvider
    {
        /// <summary>
        /// Invoke id seeded in the constructor; it changes only when getLongResultId is called with
        /// isRequest.
        /// </summary>
        protected Int64 m_InvokeID;

        public CSIPProvider m_sipProvider;

        private object p_providerKey;
        public object m_providerKey
        {
            set { p_providerKey = value; }
            get { return p_providerKey; }
        }

        public int auditTimer = 0;
        public int lastTimer = 0;

        public static pjsip.Endpoint ep;
        public CProvider(string id, TWS_Database.CPbxLink pbxLink, TWS_Database.CDomain domain)
            : base(id, pbxLink, domain)
        {
            try
            {
                Random rand = new Random();
                // Random.Next(1, 10000) gives a starting value from 1 to 9999.
                m_InvokeID = rand.Next(1, 10000);
                m_pbxType = pbxLink.PbxType;
                m_sipDomain = pbxLink.PbxDomain;
                this.m_ProtocolType = (EProtocol)pbxLink.Protocol;
                auditTimer = pbxLink.Audit;
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                // Logged twice: once through Error and once with the message, source and stack
                // trace.
                CLogger.ErrorLog("", ex, "({0})->Exception : \n{1}\n{2}\n{3}", true, m_szId, ex.Message, ex.Source, ex.StackTrace);
            }
        }
        void writeException(Exception ex, string source)
        {
            CLogger.Error(ex, "({0})->" + source + "->Exception: {1}", m_szId, ex.Message);
            CLogger.ErrorLog("", ex, "({0})->" + source + "->Exception: {1}\n{2}\n{3}", true, m_szId, ex.Message, ex.Source, ex.StackTrace);
        }

        public override bool IsMyProvider(object m_providerKey)
        {
            return true;
        }

        /// <summary>
        /// Returns the current value without advancing it.
        /// </summary>
        public override Int64 getNextInvId()
        {
            return m_InvokeID;
        }

        /// <summary>
        /// Extracts a numeric id. With an underscore present, the part after the first one is used;
        /// then only its digits are kept. Examples: "x_12a3_9" gives "12a3", then 123; "45" gives
        /// 45; null, empty or "x_" gives -1. A part with no digits, or more digits than an Int64
        /// holds, makes Convert.ToInt64 throw.
        /// </summary>
        private Int64 getLongResultId(string astId, bool isRequest = false)
        {
            Int64 nID = -1;
            if (!string.IsNullOrEmpty(astId))
            {
                string data = astId;
                if (astId.IndexOf('_') >= 0)
                    data = astId.Split('_')[1];

                if (!string.IsNullOrEmpty(data))
                    nID = Convert.ToInt64(new string(data.Where(Char.IsDigit).ToArray()));
            }

            // Advances the invoke id after parsing when the id belongs to a request.
            if (isRequest)
                m_InvokeID++;

            return nID;
        }

        public override Int64 SendPDU(Object objPdu)
        {
            return -1;
        }

        /// <summary>
        /// m_sipProvider must be assigned before this call. If it is null, the exception is logged
        /// and base.Login does not run.
        /// </summary>
        public override void Login()
        {
            
                try
                {
                    m_sipProvider.Login();
              
                    base.Login();
                }
                catch (Exception ex)
                {
                    CLogger.Error(ex);

                }
            
        }

        public override void DelayedLogin()
        {

        }

        public override void Stop()
        {
            try
            {
          
   
                base.Stop();
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);

            }
        }

        public override void Start()
        {
            base.Start();
        }

        public EError SIPQueueDivertCall(string connectionId, string device, string szTo)
        {
            return EError.EOK;
        }
    }
}
