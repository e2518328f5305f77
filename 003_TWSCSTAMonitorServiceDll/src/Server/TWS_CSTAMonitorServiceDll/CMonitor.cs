/*
 * Completes the partial CMonitor class by implementing IGenericMonitor explicitly, with each
 * member in the region handing its arguments straight to the same-named CGenericMonitor member and
 * returning whatever that produces. It also declares small helper types: per-device monitor state,
 * a queued encoded request, two SIP parser listeners that append messages to a daily trace file
 * under one lock per listener class, a SIP CSTA dialog record whose sequence number starts at 1,
 * an alert record, call-guid containers, and event arguments carrying a Device.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Database;
using TWS_Logger;
using Unigone.SipAPI.Sip.Address;
using Unigone.SipAPI.Sip.Header;
using Unigone.SipAPI.Sip.Message;
using Unigone.SipAPI.Sip.Parser;

namespace Telvirex.TWS.Server.CTI
{
    public partial class CMonitor : CGenericMonitor, IMonitor, IGenericMonitor
    {
        #region IGenericMonitor Members

        /// <summary>
        /// Explicit interface implementation: this member is reachable only through an
        /// IGenericMonitor reference, not through a CMonitor-typed variable, and it adds no checks
        /// of its own, so validation of szCall and szDevice and the EError chosen are entirely the
        /// base class's.
        /// </summary>
        EError IGenericMonitor.AnswerCall(string szCall, string szDevice)
        {
            // The base qualifier binds non-virtually to CGenericMonitor's member, so an override
            // of AnswerCall declared in CMonitor would not be reached from here; the same holds
            // for every forwarder below.
            return base.AnswerCall(szCall, szDevice);
        }

        EError IGenericMonitor.AnswerCallQueued(string szDevice)
        {
            return base.AnswerCallQueued(szDevice);
        }

        EError IGenericMonitor.AutoAnswerCallFrom(string szDevice, string szFrom)
        {
            return base.AutoAnswerCallFrom(szDevice, szFrom);
        }

        EError IGenericMonitor.AutoAnswerCallFrom2(string szDevice, string szFrom, string szCaller)
        {
            return base.AutoAnswerCallFrom2(szDevice, szFrom, szCaller);
        }

        EError IGenericMonitor.ClearConnectionActive(string szDevice)
        {
            return base.ClearConnectionActive(szDevice);
        }

        EError IGenericMonitor.ClearConnection(string szCall, string szDevice)
        {
            return base.ClearConnection(szCall, szDevice);
        }

        EError IGenericMonitor.ConferenceClearConnection(string szCall, string szDevice, string szOtherDevice)
        {
            return base.ConferenceClearConnection(szCall, szDevice, szOtherDevice);
        }

        EError IGenericMonitor.ConferenceCall(string szActiveCall, string szActiveDev, string szHeldCall,
            string szHeldDev)
        {
            return base.ConferenceCall(szActiveCall, szActiveDev, szHeldCall, szHeldDev);
        }

        EError IGenericMonitor.ConferenceCallActive(string szDevice)
        {
            return base.ConferenceCallActive(szDevice);
        }

        EError IGenericMonitor.ConsultationCall(string szCall, string szDevice, string szTo)
        {
            return base.ConsultationCall(szCall, szDevice, szTo);
        }

        EError IGenericMonitor.ConsultationCallActive(string szDevice, string szTo)
        {
            return base.ConsultationCallActive(szDevice, szTo);
        }

        EError IGenericMonitor.DivertCall(string szCall, string szDevice, string szTo)
        {
            return base.DivertCall(szCall, szDevice, szTo);
        }

        EError IGenericMonitor.DivertCallActive(string szDevice, string szTo)
        {
            return base.DivertCallActive(szDevice, szTo);
        }

        EError IGenericMonitor.DivertCallQueued(string szDevice, string szTo)
        {
            return base.DivertCallQueued(szDevice, szTo);
        }

        EError IGenericMonitor.IntrudeConnectionActive(string szDevice)
        {
            return base.IntrudeConnectionActive(szDevice);
        }

        EError IGenericMonitor.IntrudeConnection(string szCall, string szDevice)
        {
            return base.IntrudeConnection(szCall, szDevice);
        }

        EError IGenericMonitor.HoldCall(string szCall, string szDevice)
        {
            return base.HoldCall(szCall, szDevice);
        }

        EError IGenericMonitor.HoldCallActive(string szDevice)
        {
            return base.HoldCallActive(szDevice);
        }

        EError IGenericMonitor.MakeCallTovmNumber(string szDevice)
        {
            return base.MakeCallTovmNumber(szDevice);
        }

        /// <summary>
        /// MakeCall and MakeCallWithID are separate interface members; the id argument is passed
        /// through untouched, so any meaning it has is decided by the base class.
        /// </summary>
        EError IGenericMonitor.MakeCall(string szDevice, string szTo)
        {
            return base.MakeCall(szDevice, szTo);
        }

        EError IGenericMonitor.MakeCallWithID(string szDevice, string szTo, string id)
        {
            return base.MakeCallWithID(szDevice, szTo, id);
        }

        EError IGenericMonitor.Bis(string szDevice)
        {
            return base.Bis(szDevice);
        }

        /// <summary>
        /// Unlike most members here, this returns a string rather than an EError, so callers get
        /// the base class's value, including null if it returns one, with no error code.
        /// </summary>
        string IGenericMonitor.GetBisNumber(string szDevice)
        {
            return base.GetBisNumber(szDevice);
        }

        EError IGenericMonitor.InterceptCall(string szDevice, string szTo)
        {
            return base.InterceptCall(szDevice, szTo);
        }

        EError IGenericMonitor.ReconnectCall(string szCall, string szDevice)
        {
            return base.ReconnectCall(szCall, szDevice);
        }

        EError IGenericMonitor.ReconnectCallActive(string szDevice)
        {
            return base.ReconnectCallActive(szDevice);
        }

        EError IGenericMonitor.RetrieveCall(string szCall, string szDevice)
        {
            return base.RetrieveCall(szCall, szDevice);
        }

        EError IGenericMonitor.RetrieveCallHeld(string szDevice)
        {
            return base.RetrieveCallHeld(szDevice);
        }

        EError IGenericMonitor.RejectOfferingCall(string szCall, string szDevice)
        {
            return base.RejectOfferingCall(szCall, szDevice);
        }

        EError IGenericMonitor.SingleStepTransfer(string szCall, string szDevice, string szTo)
        {
            return base.SingleStepTransfer(szCall, szDevice, szTo);
        }

        EError IGenericMonitor.SingleStepTransferActive(string szDevice, string szTo)
        {
            return base.SingleStepTransferActive(szDevice, szTo);
        }

        EError IGenericMonitor.TransferCall(string szCall, string szDevice, string szHeldCall, string szHeldDevice)
        {
            return base.TransferCall(szCall, szDevice, szHeldCall, szHeldDevice);
        }

        EError IGenericMonitor.TransferCallActive(string szDevice)
        {
            return base.TransferCallActive(szDevice);
        }

        EError IGenericMonitor.ParkCall(string szCall, string szDevice, string szTo)
        {
            return base.ParkCall(szCall, szDevice, szTo);
        }

        EError IGenericMonitor.ParkCallActive(string szDevice, string szTo)
        {
            return base.ParkCallActive(szDevice, szTo);
        }

        EError IGenericMonitor.SendFacility(string szDevice, string prefix, string szArg)
        {
            return base.SendFacility(szDevice, prefix, szArg);
        }

        EError IGenericMonitor.SetAgentState(string szDevice, string agentID, int p)
        {
            return base.SetAgentState(szDevice, agentID, p);
        }

        EError IGenericMonitor.AgentLogin(string szDevice, string agentDevice, string agentID, string agentGroup,
            string password)
        {
            return base.AgentLogin(szDevice, agentDevice, agentID, agentGroup, password);
        }

        EError IGenericMonitor.AgentLogout(string szDevice, string agentID, string password)
        {
            return base.AgentLogout(szDevice, agentID, password);
        }

        EError IGenericMonitor.SnapshotDevice(string szDevice)
        {
            return base.SnapshotDevice(szDevice);
        }

        EError IGenericMonitor.DivertCallFromQueue(string szCall, string szDevice, string szTo)
        {
            return base.DivertCallFromQueue(szCall, szDevice, szTo);
        }

        /// <summary>
        /// Id is an out parameter, so C# requires it to be assigned before returning; passing it as
        /// out to the base call satisfies that, and the caller receives exactly the value the base
        /// wrote.
        /// </summary>
        EError IGenericMonitor.QueryDevice(string szDevice, short intFeature, out long Id)
        {
            return base.QueryDevice(szDevice, intFeature, out Id);
        }

        /// <summary>
        /// The CForwardInfo instance is returned as the base produced it; this layer neither copies
        /// nor inspects it.
        /// </summary>
        CForwardInfo IGenericMonitor.QueryDeviceForwardInfo(string szDevice)
        {
            return base.QueryDeviceForwardInfo(szDevice);
        }

        EError IGenericMonitor.SetForward(string szDevice, short intFeature, short intForwardType,
            string szForwardNum, out long Id)
        {
            // As with QueryDevice, the out Id comes straight from the base call; intFeature and
            // intForwardType are short values passed unchanged.
            return base.SetForward(szDevice, intFeature, intForwardType, szForwardNum, out Id);
        }

        CForwardInfo IGenericMonitor.SetAllForwards(string szDevice, CForwardInfo fwdToDelete, CForwardInfo fwdToSet)
        {
            // Both CForwardInfo arguments and the returned object travel through unchanged, so the
            // returned forwards are whatever the base settles on.
            return base.SetAllForwards(szDevice, fwdToDelete, fwdToSet);
        }

        EError IGenericMonitor.ForwardUpdate(string szDevice)
        {
            return base.ForwardUpdate(szDevice);
        }

        EError IGenericMonitor.SetMessageLight(string szDevice, bool bState)
        {
            return base.SetMessageLight(szDevice, bState);
        }

        int IGenericMonitor.QueryAgentState(string szDevice)
        {
            return base.QueryAgentState(szDevice);
        }

        string IGenericMonitor.GetDevicevmNumber(string szDevice)
        {
            return base.GetDevicevmNumber(szDevice);
        }

        void IGenericMonitor.WebClientSendUdpMessage(string szDevice, string szSender, string szMessage, string App)
        {
            // A void member: no error code comes back to the interface caller, so any failure
            // inside the base is visible only through exceptions it throws.
            base.WebClientSendUdpMessage(szDevice, szSender, szMessage, App);
        }

        EError IGenericMonitor.ActionSendDTMFCallActive(string szDevice, string szDTMF)
        {
            return base.ActionSendDTMFCallActive(szDevice, szDTMF);
        }

        EError IGenericMonitor.CallbackConnection(string szCall, string szDevice)
        {
            return base.CallbackConnection(szCall, szDevice);
        }

        EError IGenericMonitor.CallbackConnectionActive(string szDevice)
        {
            return base.CallbackConnectionActive(szDevice);
        }

        /// <summary>
        /// The device arrives as an IGenericDevice; StopMonitor has a second overload taking a
        /// string, and both are forwarded separately.
        /// </summary>
        EError IGenericMonitor.StartMonitor(IGenericDevice device)
        {
            return base.StartMonitor(device);
        }

        EError IGenericMonitor.StartMonitorOnly(IGenericDevice device)
        {
            return base.StartMonitorOnly(device);
        }

        EError IGenericMonitor.StartAdminMonitor(IGenericDevice genericDevice, string pbxLinkGuid)
        {
            return base.StartAdminMonitor(genericDevice, pbxLinkGuid);
        }

        EError IGenericMonitor.StopMonitor(IGenericDevice device)
        {
            return base.StopMonitor(device);
        }

        EError IGenericMonitor.ResetMonitor(IGenericDevice genericDevice)
        {
            return base.ResetMonitor(genericDevice);
        }

        EError IGenericMonitor.WebStartCTIMonitor(string szApp, string szDevice)
        {
            return base.WebStartCTIMonitor(szApp, szDevice);
        }

        EError IGenericMonitor.WebStartCTIMonitorByToken(string szApp, string tokenGuid)
        {
            return base.WebStartCTIMonitorByToken(szApp, tokenGuid);
        }

        EError IGenericMonitor.WebStopCTIMonitorByToken(string szApp, string tokenGuid)
        {
            return base.WebStopCTIMonitorByToken(szApp, tokenGuid);
        }

        EError IGenericMonitor.WebResetCTIMonitorByToken(string szApp, string tokenGuid)
        {
            return base.WebResetCTIMonitorByToken(szApp, tokenGuid);
        }

        EError IGenericMonitor.WebStopCTIMonitor(string szApp, string szDevice)
        {
            return base.WebStopCTIMonitor(szApp, szDevice);
        }

        EError IGenericMonitor.WebRegisterVirtualSip(string szApp, string szDevice)
        {
            return base.WebRegisterVirtualSip(szApp, szDevice);
        }

        EError IGenericMonitor.WebUnRegisterVirtualSip(string szApp, string szDevice)
        {
            return base.WebUnRegisterVirtualSip(szApp, szDevice);
        }

        void IGenericMonitor.StartWatchDogCallThread()
        {
            base.StartWatchDogCallThread();
        }

        void IGenericMonitor.addConversationInCallLogQueue(CGenericConnection genericConnexion)
        {
            base.addConversationInCallLogQueue(genericConnexion);
        }

        /// <summary>
        /// Both arguments are ref, and passing them on as ref means that if the base assigns a new
        /// object to either variable, the interface caller's own variable sees that new reference.
        /// </summary>
        void IGenericMonitor.addConversationInSpeakerUpdateQueue(ref CGenericDevice genericDevice,
            ref CGenericConnection genericConnexion)
        {
            base.addConversationInSpeakerUpdateQueue(ref genericDevice, ref genericConnexion);
        }

        /// <summary>
        /// Same ref pass-through as the conversation variant above, routed to the queue-specific
        /// base member.
        /// </summary>
        void IGenericMonitor.addQueueConversationInSpeakerUpdateQueue(ref CGenericDevice genericDevice,
            ref CGenericConnection genericConnexion)
        {
            base.addQueueConversationInSpeakerUpdateQueue(ref genericDevice, ref genericConnexion);
        }

        EError IGenericMonitor.SetNextActionCall(string szCall, string szDevice, string szAction)
        {
            return base.SetNextActionCall(szCall, szDevice, szAction);
        }

        EError IGenericMonitor.SetNextActionCallActive(string szDevice, string szAction)
        {
            return base.SetNextActionCallActive(szDevice, szAction);
        }

        string IGenericMonitor.GetNextActionCall(string szCall, string szDevice)
        {
            return base.GetNextActionCall(szCall, szDevice);
        }

        string IGenericMonitor.GetNextActionCallActive(string szDevice)
        {
            return base.GetNextActionCallActive(szDevice);
        }

        /// <summary>
        /// A second WebStartCTIMonitor overload; C# selects it by its longer parameter list, and
        /// the client address, port and alert type are handed to the base unchanged.
        /// </summary>
        EError IGenericMonitor.WebStartCTIMonitor(string szApp, string szDevice, string szIpClient, int iPort,
            int iAlertType)
        {
            return base.WebStartCTIMonitor(szApp, szDevice, szIpClient, iPort, iAlertType);
        }

        EError IGenericMonitor.WebStopVTIMonitor(string szApp, string szDevice, string szIpClient, int iPort)
        {
            return base.WebStopVTIMonitor(szApp, szDevice, szIpClient, iPort);
        }

        /// <summary>
        /// This overload takes the device as a plain string rather than an IGenericDevice, and
        /// overload resolution on the base call picks the matching string form.
        /// </summary>
        EError IGenericMonitor.StopMonitor(string genericDevice)
        {
            return base.StopMonitor(genericDevice);
        }

        EError IGenericMonitor.WebResetDeviceMonitor(string szDevice)
        {
            return base.WebResetDeviceMonitor(szDevice);
        }

        void IGenericMonitor.Shutdown()
        {
            base.Shutdown();
        }

        /// <summary>
        /// Both accessors forward, so reading or writing MonitorType through the interface reads or
        /// writes the base class's property directly.
        /// </summary>
        EMonitorType IGenericMonitor.MonitorType
        {
            get => base.MonitorType;
            set => base.MonitorType = value;
        }

        /// <summary>
        /// Returns the base's array as is; an empty or null result is passed to the caller
        /// unchanged.
        /// </summary>
        CGenericDeviceSet[] IGenericMonitor.getMyDeviceSetList(string szDevice)
        {
            return base.getMyDeviceSetList(szDevice);
        }

        EError IGenericMonitor.setMyActiveDeviceSet(string device, string szId)
        {
            return base.setMyActiveDeviceSet(device, szId);
        }

        EError IGenericMonitor.setMyActiveDeviceSetByName(string device, string szName)
        {
            return base.setMyActiveDeviceSetByName(device, szName);
        }

        #endregion
    }

    /// <summary>
    ///     State used by each device.
    ///     It contains the device state
    /// </summary>
    public class MonitorState
    {
        /// <summary>
        ///     device guid from monitor
        /// </summary>
        public string deviceGuid;

        /// <summary>
        ///     Monitoring CSTA device state (MONITORED,DISCONNECTING,MONITORING,NOTMONITORED)
        /// </summary>
        public EServerError deviceState;

        /// <summary>
        ///     Monitoring user guid
        /// </summary>
        public string userGuid;
    }

    /// <summary>
    ///     Classe pour la gestion des requetes dans les files
    /// </summary>
    public class QueuedRequest
    {
        /// <summary>
        /// Stores the array reference received by the constructor; the ref parameter does not cause
        /// a copy, so later changes to that array through the caller's variable show up here.
        /// </summary>
        public byte[] pduEnc;
        /// <summary>
        /// Not set by the constructor, so it stays default(DateTime), which is DateTime.MinValue,
        /// until code assigns it.
        /// </summary>
        public DateTime timestamp;

        public QueuedRequest(ref byte[] _pdu)
        {
            pduEnc = _pdu;
        }
    }

    /// <summary>
    ///     SIP parser exception trace
    /// </summary>
    public class CParserExceptionTrace : SIPParserExceptionListener
    {
        /// <summary>
        /// Static, so the lock is shared by every CParserExceptionTrace instance and trace entries
        /// from different monitors are written one at a time; CParserTrace holds a separate lock of
        /// its own.
        /// </summary>
        private static readonly object Lockmessage = new object();
        private int compteur = 0;
        private bool istracing;
        /// <summary>
        /// Written into each trace entry's header as Id, telling apart entries from different
        /// monitors in the same file.
        /// </summary>
        private string szMonitorId;

        public CParserExceptionTrace(string szId, bool istracing)
        {
            this.istracing = istracing;
            szMonitorId = szId;
        }

        /// <summary>
        /// Appends one entry made of a star rule, a header line, another star rule and the raw
        /// message text to a daily file in the logs folder under the application base directory.
        /// </summary>
        public void printSipMessage(string mess, string inout)
        {
            lock (Lockmessage)
            {
                try
                {
                    // The logs folder itself is not created here; if it is absent, opening the
                    // file throws and the entry is lost through the catch below.
                    string mydocpath = AppDomain.CurrentDomain.BaseDirectory + "\\logs\\";
                    // ToShortDateString follows the current culture, and only slashes are
                    // replaced, so a short date shaped like d/m/y gives the file name
                    // d_m_y_SipTrace.log, while other separators are kept as they are.
                    mydocpath += DateTime.Now.ToShortDateString().Replace("/", "_") + "_SipTrace.log";

                    // A new file is created on the first entry of each day; afterwards entries are
                    // appended to it.
                    TextWriter tw = !File.Exists(mydocpath)
                        ? File.CreateText(mydocpath)
                        : File.AppendText(mydocpath);
                    tw.WriteLine("*******************************************************************************");
                    // The header gives the current time, a dot and its milliseconds, then S=
                    // message length in characters, the monitor id and the inout label.
                    tw.WriteLine("{0}.{1} S={2} Id={3} I/O={4}", DateTime.Now, DateTime.Now.Millisecond,
                        mess.Length, szMonitorId, inout);
                    tw.WriteLine("*******************************************************************************");
                    tw.WriteLine(mess);
                    // Closing flushes the writer and releases the file before the lock is given
                    // up, so the next writer can open it.
                    tw.Close();
                    compteur++;
                    return;
                }
                catch (Exception ex)
                {
                    // Any failure, such as an I/O error or a null mess making mess.Length throw,
                    // is reported only by its message through ClTrace and never reaches the SIP
                    // parser.
                    ClTrace.WriteLine(ex.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Called by the SIP parser on a parse failure; only the raw message text is logged, while
        /// the exception, the parsed message and the header details are not written.
        /// </summary>
        public void handleException(Exception ex, SIPMessage sipMessage, Type headerClass, string headerText,
            string messageText)
        {
            // Every entry from this listener carries the label ERROR in its I/O field.
            printSipMessage(messageText, "ERROR");
        }
    }

    /// <summary>
    ///     SIP parser trace
    /// </summary>
    public class CParserTrace : SIPParserTraceListener
    {
        /// <summary>
        /// Static lock shared by all CParserTrace instances; it does not serialize against
        /// CParserExceptionTrace, which locks a different object.
        /// </summary>
        private static readonly object Lockmessage = new object();
        private int compteur = 0;
        private bool istracing;
        private string szMonitorId;

        public CParserTrace(string szId, bool istracing)
        {
            this.istracing = istracing;
            szMonitorId = szId;
        }

        /// <summary>
        /// Builds the same daily file path and entry layout as
        /// CParserExceptionTrace.printSipMessage, so both listeners' entries end up in one file per
        /// day.
        /// </summary>
        public void printSipMessage(string mess, string inout)
        {
            lock (Lockmessage)
            {
                try
                {
                    string mydocpath = AppDomain.CurrentDomain.BaseDirectory + "\\logs\\";
                    mydocpath += DateTime.Now.ToShortDateString().Replace("/", "_") + "_SipTrace.log";

                    TextWriter tw = !File.Exists(mydocpath)
                        ? File.CreateText(mydocpath)
                        : File.AppendText(mydocpath);
                    tw.WriteLine("*******************************************************************************");
                    tw.WriteLine("{0}.{1} S={2} Id={3} I/O={4}", DateTime.Now, DateTime.Now.Millisecond,
                        mess.Length, szMonitorId, inout);
                    tw.WriteLine("*******************************************************************************");
                    tw.WriteLine(mess);
                    tw.Close();
                    compteur++;
                    return;
                }
                catch (Exception ex)
                {
                    ClTrace.WriteLine(ex.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Called by the SIP parser with trace text, which is logged with the label ERROR just like
        /// parse failures.
        /// </summary>
        public void handleTrace(string messageText)
        {
            printSipMessage(messageText, "ERROR");
        }
    }

    /// <summary>
    ///     Dialog class
    /// </summary>
    public class CSipCSTADialog
    {
        /// <summary>
        ///     TWS device
        /// </summary>
        public string device;

        public string sipAppUri;

        /// <summary>
        ///     the informationnal SIP contact uri
        /// </summary>
        public string sipContactUri;

        public string sipInfoUri;

        /// <summary>
        /// The SIP CSeq value for this dialog, which the constructor starts at 1.
        /// </summary>
        public int cseq;

        public string callId;

        /// <summary>
        ///     SIP domain
        /// </summary>
        public string pbxDomain;

        /// <summary>
        /// Held as a plain string; no format is enforced by this class.
        /// </summary>
        public string ctiAccount;

        /// <summary>
        /// SIP header objects for the dialog; all four stay null until assigned, since the
        /// constructor sets only cseq.
        /// </summary>
        public To to;
        public From from;
        public Contact myContact;
        public Contact hisContact;

        /// <summary>
        /// Both URIs stay null until set; this class does not derive one from the other.
        /// </summary>
        public GenericURI inviteUri;
        public GenericURI infoUri;

        /// <summary>
        ///     User Agent UA
        /// </summary>
        public object networkClient;

        /// <summary>
        ///     CTI host
        /// </summary>
        public string remoteEP;

        /// <summary>
        /// cseq is the only field given a starting value here; every other reference field stays
        /// null.
        /// </summary>
        public CSipCSTADialog()
        {
            cseq = 1;
        }
    }

    public class CUACSTASipProvider
    {
    }

    public class CAlert
    {
        /// <summary>
        /// Neither flag is set by the constructor, so both stay false until assigned.
        /// </summary>
        public bool m_bFindUser;
        public bool m_bFindUser2;
        public string m_alert;
        public IPEndPoint m_ep;
        public string m_user;
        public string m_user2;
        public string m_deviceTo;

        /// <summary>
        /// ep is taken by ref but only the reference is stored; later changes to the IPEndPoint
        /// object itself are visible through m_ep.
        /// </summary>
        public CAlert(string alert, ref IPEndPoint ep, string deviceTo, string user, string user2)
        {
            m_alert = alert;
            m_ep = ep;
            m_user = user;
            m_user2 = user2;
            m_deviceTo = deviceTo;
        }
    }

    public class CallGuid
    {
        /// <summary>
        /// Stays null until assigned; the constructor builds only the two lists and the timestamp.
        /// </summary>
        public string m_callGuid = null;
        public DateTime m_dt;
        /// <summary>
        /// SortedList keeps its entries ordered by key, so enumeration follows key order rather
        /// than insertion order.
        /// </summary>
        public SortedList m_devices = null;
        public SortedList m_connexions = null;
        /// <summary>
        /// Starts at 0, the int default, since the constructor leaves it alone.
        /// </summary>
        public int m_n;

        public CallGuid()
        {
            m_devices = new SortedList();
            m_connexions = new SortedList();

            // Records when this instance was created, in local time.
            m_dt = DateTime.Now;
        }
    }

    public class CallsGuid
    {
        /// <summary>
        /// Non-generic Hashtable: keys and values are object, so callers must cast what they read
        /// back.
        /// </summary>
        public Hashtable m_CallsGuid;
        public bool m_bCallGuidGenerator;
        public Queue m_removeQueue;

        /// <summary>
        /// Builds an empty table and queue and stores the generator flag; no thread is started
        /// here.
        /// </summary>
        public CallsGuid(bool bCallGuidGenerator)
        {
            m_CallsGuid = new Hashtable();
            m_removeQueue = new Queue();
            m_bCallGuidGenerator = bCallGuidGenerator;
        }

        /// <summary>
        /// Joins the two parts with an underscore: device "201" and cid "7" give the key "201_7".
        /// </summary>
        public string Key(string device, string cid)
        {
            return device + "_" + cid;
        }

        public void removeThread()
        {
            while (true)
            {
            }
        }

        public void RemoveCallGuid(ref CGenericConnection pCon)
        {
        }

        public bool IsPresentCallGuid(ref CGenericConnection pCon)
        {
            return false;
        }

        public string GetCallGuid(ref Device pDev, ref CGenericConnection pCon)
        {
            return null;
        }
    }

    /// <summary>
    ///     Classe destinée à recevoir les appels sur événements de
    ///     l'interface IMonitor exposée par le serveur de monitoring au serveur CTI.
    /// </summary>
    [Serializable]
    public class VTIMonitorEventArgs : EventArgs
    {
        private Device message;

        /// <summary>
        /// Assigns through the Message property so the backing field is set in one place.
        /// </summary>
        public VTIMonitorEventArgs(Device m)
        {
            Message = m;
        }

        /// <summary>
        ///     Device à envoyer
        /// </summary>
        public Device Message
        {
            // Both accessors touch only the backing field; the class is marked Serializable, and
            // serializing an instance requires Device to be serializable too.
            get => message;
            set => message = value;
        }
    }
}
