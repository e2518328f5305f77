/*
 * Gives the provider other transports, chosen by PBX type: a FreeSWITCH proxy whose event
 * dispatcher runs on a background task, and self-hosted WCF REST hosts for Yealink, Aastra and
 * Android phones. Each host registers an instance-provider behavior that holds this CProvider
 * together with a phone-specific handler object. The public send and query methods fetch that
 * object from _instanceProvider and dispatch on its runtime type, so a start method has to run
 * first. A separate raw TCP path accepts Yealink connections, gives each client its own thread,
 * parses SIP messages from the stream and hands each one to OnReceiveSipMessageFromYealinkClient,
 * ending with "TERMINATE". HTTP traffic can be traced to a daily log file under a lock.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Web.Services;
using TWS_Context;
using TWS_Constants;
using TWS_Logger;
using Telvirex.TWS.GenericClass;
using TWS_Database;
using Unigone.SipAPI.Sip;
using Unigone.SipAPI.Sip.Message;
using Unigone.SipAPI.Sip.Header;
using Unigone.SipAPI.Sip.Parser;
using Unigone.Asn1RT;
using System.Diagnostics.Eventing.Reader;

namespace Telvirex.TWS.Server.CTI
{
    public partial class CProvider : CGenericProvider, Telvirex.TWS.GenericClass.IGenericProvider, IProvider
    {
        /// <summary>
        /// Created by StartFSProxy and cancelled by IRproxyStop, so IRproxyStop depends on
        /// StartFSProxy having reached this assignment.
        /// </summary>
        CancellationTokenSource _source;
        #region FreeSwitch
        /// <summary>
        /// Order matters: the FreeSWITCH provider is built first because the instance provider
        /// wraps it, and the dispatcher starts last. Any exception is caught and ignored without a
        /// trace, so a failure leaves only the fields assigned before it.
        /// </summary>
        private void StartFSProxy()
        {
            try
            {
                _fsProvider = new FreeswitchProvider(this);

                _source = new CancellationTokenSource();

                _instanceProvider = new MyInstanceProvider(this, _fsProvider);

                // The Task is kept only in a local and never awaited, so this method returns at
                // once while EventDispatcher keeps running on a thread-pool thread.
                var res = Task.Run(() => _fsProvider.EventDispatcher());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Needs a prior successful StartFSProxy, because _source and _fsProvider are dereferenced
        /// without a null check.
        /// </summary>
        private void IRproxyStop()
        {
            _source.Cancel();
            _fsProvider.Stop();
        }
        #endregion

        #region FreeSwitch provider
        private FreeswitchProvider _fsProvider;
        #endregion

        #region POM
        /// <summary>
        /// Sends a PDU only when the PBX type is FreeSWITCH, using the object held by the instance
        /// provider. For any other PBX type nothing is sent and 0 is returned.
        /// </summary>
        public override long TranslateAndSendPDU(Object objPdu)
        {
            long pomInvokeID = 0;

            if (m_pbxType == EPbxType.PBX_FREESWITCH)
            {
                // The "as" cast gives null if the instance provider holds a phone handler instead
                // of a FreeswitchProvider; the next line would then throw.
                FreeswitchProvider singletonInstance = _instanceProvider.GetInstance() as FreeswitchProvider;
                pomInvokeID = singletonInstance.TranslateAndSendPDU(objPdu);
            }

            return pomInvokeID;
        }
        #endregion

        protected long m_InvokeID = 0;

        private IEncoder _pomInEncoder;
        private IEncoder _pomOutEncoder;
        private BerEncoder _pomoutEncodeBufferBer;
        private AutoResetEvent m_input_pdu_resetEvent;
        private AutoResetEvent m_output_pdu_resetEvent;
        private Object lock_m_encode_and_send = new Object();
        public int auditTimer = 0;
        public int lastTimer = 0;
        private Queue m_inPomQueue;
        private int m_inPomQueueSize = 0;
        private Queue m_outPomQueue;
        private int m_outPomQueueSize = 0;
        private System.ServiceModel.ServiceHost _ServiceHostRest;
        private MyInstanceProvider _instanceProvider;
        private MyInitializer _initializer;
        InstanceContext instanceContext = null;

        static int _pomTraceRevoc;
        /// <summary>
        /// Header lines end in CR LF. This one declares UTF-8 encoding explicitly, while xmlHeader
        /// omits the encoding attribute.
        /// </summary>
        public const string xmlHeaderUTF8 = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n";
        public const string xmlHeader = "<?xml version=\"1.0\"?>\r\n";

        /**
         * IP 
         */
        #region IP
        #region Trace and decode
        private CParserExceptionTrace _parserExceptionTrace;
        private CParserTrace _parserTrace;
        private bool _traceModule;
        private byte[] _buffer;
        private int _bufferLength;
        private ExtendedXerEncoder _xerEncoder1;
        private ExtendedXerEncoder _xerEncoder2;
        private ExtendedXerEncoder _xerEncoder3;
        private ExtendedXerEncoder _xerEncoder4;
        private ExtendedXerDecoder _xerDecoder;
        #endregion

        #region SIP
        private SIPParser _sipParser;
        private Object _sipLock;
        /// <summary>
        /// Dialogs are keyed by a string and kept in sorted order by that key.
        /// </summary>
        private SortedList<string, CSipCSTADialog> _sipDialogs;
        private SIPRequest _sipRequest;
        #endregion

        private ConcurrentDictionary<string, CSipCSTADialog> _cstaDialogs;
        private Thread _sipThread;
        private object _httpTraceLock;
        private int _httpTraceCount;
        private int _sipValue1;
        private int _sipValue2;
        private string _sipText1;
        private string _sipText2;
        #endregion

        /// <summary>
        /// Returns a new WS-HTTP binding with SecurityMode.None on each call, so neither transport
        /// nor message security is applied.
        /// </summary>
        public static System.ServiceModel.Channels.Binding GetBinding()
        {
            return new WSHttpBinding(SecurityMode.None);
        }

        /// <summary>
        /// The lock on _httpTraceLock lets only one thread write at a time, so records from
        /// concurrent calls do not interleave in the shared file.
        /// </summary>
        public void printHttpProviderMessage(string mess, string inout)
        {
            lock (_httpTraceLock)
            {
                try
                {
                    TextWriter tw;
                    // One log per calendar day, placed in the application base directory. The name
                    // uses the current culture's short date with slashes turned into dashes; any
                    // other separator a culture uses is kept as it is.
                    string fileName = AppDomain.CurrentDomain.BaseDirectory + "HttpProvider_" + DateTime.Now.ToShortDateString().Replace("/", "-") + ".log";
                    if (!File.Exists(fileName))
                    {
                        tw = File.CreateText(fileName);
                    }
                    else
                    {
                        tw = File.AppendText(fileName);
                    }
                    tw.WriteLine("--------------------------------------------------");
                    // Header line: local time plus its milliseconds, message length in characters,
                    // provider id, and the caller-supplied direction label.
                    tw.WriteLine("{0}.{1} length({2}) id({3}) {4}", DateTime.Now, DateTime.Now.Millisecond, mess.Length, m_szId, inout);
                    tw.WriteLine("--------------------------------------------------");
                    tw.WriteLine(mess);
                    tw.Close();
                    _httpTraceCount++;
                }
                catch (Exception ex)
                {
                    // Write failures are traced and not rethrown, and _httpTraceCount only counts
                    // records that were written successfully.
                    ClTrace.WriteLine(ex.Message);
                }
            }
        }

        private void startYealinkProvider()
        {
            try
            {
                base.m_ProtocolSubType = EProcoleSubType.PROCOL_IP_YEALINK;
                string baseAddress = "http://" + Environment.MachineName + ":" + m_pbxLink.Port.ToString() + "/TWSSipProvider/lp/rest/CYealinkProvider";
                _ServiceHostRest = new System.ServiceModel.ServiceHost(typeof(CYealinkProvider), new Uri(baseAddress));
                // The empty relative address makes the base address the endpoint address itself.
                ServiceEndpoint ep = _ServiceHostRest.AddServiceEndpoint(typeof(CYealinkProvider), new WebHttpBinding(), "");
                // JSON is the default reply format, but automatic format selection can pick
                // another format based on the request, for example its Accept header.
                ep.Behaviors.Add(new WebHttpBehavior()
                {
                    HelpEnabled = true,
                    DefaultOutgoingResponseFormat = WebMessageFormat.Json,
                    AutomaticFormatSelectionEnabled = true
                });
                // Added as an endpoint behavior so that WCF gets the service instance for calls
                // through _instanceProvider. The same field is later used by the send and query
                // methods.
                _instanceProvider = new MyInstanceProvider(this, new CYealinkProvider());
                ep.Behaviors.Add(_instanceProvider);

                // An existing metadata behavior is reused because the description's behavior
                // collection is keyed by type and rejects a second behavior of the same type.
                ServiceMetadataBehavior smd = _ServiceHostRest.Description.Behaviors.Find<ServiceMetadataBehavior>();
                if (smd == null)
                {
                    smd = new ServiceMetadataBehavior();
                    _ServiceHostRest.Description.Behaviors.Add(smd);
                }
                // Publishes service metadata through HTTP GET on the base address.
                smd.HttpGetEnabled = true;

                // Adds a metadata-exchange endpoint at the relative address "mex".
                _ServiceHostRest.AddServiceEndpoint(
                   ServiceMetadataBehavior.MexContractName,
                   MetadataExchangeBindings.CreateMexHttpBinding(),
                   "mex"
                );

                ClTrace.WriteLine("RestServices service started on {0}", baseAddress);
                _ServiceHostRest.Open();

                base.m_Status = EProviderStatus.PROVIDER_STATUS_INITIALIZED;
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("CProvider.startYealinkProvider {0}", ex.Message);
            }
        }

        /// <summary>
        /// Reads the first base address only for the trace. If the host was never created, the
        /// resulting exception is caught and traced.
        /// </summary>
        private void stopYealinkProvider()
        {
            try
            {
                ClTrace.WriteLine("CProvider.closeYealinkProvider {0}", _ServiceHostRest.BaseAddresses[0].AbsoluteUri);
                _ServiceHostRest.Close();
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("CProvider.startYealinkProvider {0}", ex.Message);
            }
        }

        /// <summary>
        /// Follows the same steps as the Yealink host, but with the CAastraPhoneProvider type, its
        /// own URL path and the PROCOL_IP_GET_XAML subtype.
        /// </summary>
        private void startAastraProvider()
        {
            try
            {
                base.m_ProtocolSubType = EProcoleSubType.PROCOL_IP_GET_XAML;
                string baseAddress = "http://" + Environment.MachineName + ":" + m_pbxLink.Port.ToString() + "/TWSSipProvider/lp/rest/CAastraPhoneProvider";
                _ServiceHostRest = new System.ServiceModel.ServiceHost(typeof(CAastraPhoneProvider), new Uri(baseAddress));
                ServiceEndpoint ep = _ServiceHostRest.AddServiceEndpoint(typeof(CAastraPhoneProvider), new WebHttpBinding(), "");
                ep.Behaviors.Add(new WebHttpBehavior()
                {
                    HelpEnabled = true,
                    DefaultOutgoingResponseFormat = WebMessageFormat.Json,
                    AutomaticFormatSelectionEnabled = true
                });
                // Replaces any earlier _instanceProvider, so only the handler of the host started
                // last is seen by the query methods.
                _instanceProvider = new MyInstanceProvider(this, new CAastraPhoneProvider());
                ep.Behaviors.Add(_instanceProvider);

                ServiceMetadataBehavior smd = _ServiceHostRest.Description.Behaviors.Find<ServiceMetadataBehavior>();
                if (smd == null)
                {
                    smd = new ServiceMetadataBehavior();
                    _ServiceHostRest.Description.Behaviors.Add(smd);
                }
                smd.HttpGetEnabled = true;

                _ServiceHostRest.AddServiceEndpoint(
                   ServiceMetadataBehavior.MexContractName,
                   MetadataExchangeBindings.CreateMexHttpBinding(),
                   "mex"
                );

                ClTrace.WriteLine("RestServices service started on {0}", baseAddress);
                _ServiceHostRest.Open();

                base.m_Status = EProviderStatus.PROVIDER_STATUS_INITIALIZED;
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("CProvider.startYealinkProvider {0}", ex.Message);
            }
        }

        /// <summary>
        /// Closes whichever host _ServiceHostRest currently refers to, because all three phone
        /// types share that one field.
        /// </summary>
        private void stopAastraProvider()
        {
            try
            {
                ClTrace.WriteLine("CProvider.closeYealinkProvider {0}", _ServiceHostRest.BaseAddresses[0].AbsoluteUri);
                _ServiceHostRest.Close();
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("CProvider.startYealinkProvider {0}", ex.Message);
            }
        }

        /// <summary>
        /// Differs from the other two hosts in that it also sets FaultExceptionEnabled and uses a
        /// debug behavior that puts exception details into faults sent back to clients.
        /// </summary>
        private void startAndroidProvider()
        {
            try
            {
                base.m_ProtocolSubType = EProcoleSubType.PROCOL_IP_ANDROID;
                string baseAddress = "http://" + Environment.MachineName + ":" + m_pbxLink.Port.ToString() + "/TWSSipProvider/lp/rest/CAndroidPhoneProvider";
                _ServiceHostRest = new System.ServiceModel.ServiceHost(typeof(CAndroidPhoneProvider), new Uri(baseAddress));
                ServiceEndpoint ep = _ServiceHostRest.AddServiceEndpoint(typeof(CAndroidPhoneProvider), new WebHttpBinding(), "");
                ep.Behaviors.Add(new WebHttpBehavior()
                {
                    HelpEnabled = true,
                    DefaultOutgoingResponseFormat = WebMessageFormat.Json,
                    AutomaticFormatSelectionEnabled = true,
                    FaultExceptionEnabled = true
                });
                _instanceProvider = new MyInstanceProvider(this, new CAndroidPhoneProvider());
                ep.Behaviors.Add(_instanceProvider);

                ServiceMetadataBehavior smd = _ServiceHostRest.Description.Behaviors.Find<ServiceMetadataBehavior>();
                if (smd == null)
                {
                    smd = new ServiceMetadataBehavior();
                    _ServiceHostRest.Description.Behaviors.Add(smd);
                }
                smd.HttpGetEnabled = true;

                // The debug behavior is reused for the same reason as the metadata behavior. The
                // help page is set explicitly only when a debug behavior already exists.
                ServiceDebugBehavior sdb = _ServiceHostRest.Description.Behaviors.Find<ServiceDebugBehavior>();
                if (sdb == null)
                {
                    sdb = new ServiceDebugBehavior();
                    sdb.IncludeExceptionDetailInFaults = true;
                    _ServiceHostRest.Description.Behaviors.Add(sdb);
                }
                else
                {
                    sdb.HttpHelpPageEnabled = true;
                    sdb.IncludeExceptionDetailInFaults = true;
                }
                _ServiceHostRest.AddServiceEndpoint(
                   ServiceMetadataBehavior.MexContractName,
                   MetadataExchangeBindings.CreateMexHttpBinding(),
                   "mex"
                );

                ClTrace.WriteLine("RestServices service started on {0}", baseAddress);
                _ServiceHostRest.Open();

                base.m_Status = EProviderStatus.PROVIDER_STATUS_INITIALIZED;
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("CProvider.startYealinkProvider {0}", ex.Message);
            }
        }

        private void stopAndroidProvider()
        {
            try
            {
                ClTrace.WriteLine("CProvider.closeYealinkProvider {0}", _ServiceHostRest.BaseAddresses[0].AbsoluteUri);
                _ServiceHostRest.Close();
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("CProvider.startYealinkProvider {0}", ex.Message);
            }
        }

        /// <summary>
        /// Stores the most recently created instance context, replacing any earlier one, and prints
        /// its hash code to the console.
        /// </summary>
        private void OnInstanceContextCreated(object sender, InstanceContextCreatedEventArgs e)
        {
            Console.WriteLine("IRemoteServiceCallback seiinstanceId == {0}", e.InstanceContext.GetHashCode());
            instanceContext = e.InstanceContext;
        }

        /// <summary>
        /// Forwards only when the PBX type is Yealink. The handler's result is discarded and 0 is
        /// returned in every case.
        /// </summary>
        public override long SendHTTPPDU(string device, Object objPdu, string user, string password)
        {
            if (m_pbxType == EPbxType.PBX_IP_YEALINK)
            {
                (_instanceProvider.GetInstance() as CYealinkProvider).SendHTTPPDU(device, objPdu, user, password);
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// Checks the held instance in the order Yealink, Aastra, Android. If it is none of these,
        /// for example a FreeswitchProvider, it returns null.
        /// </summary>
        public string getMyHTTPAddress(string device)
        {
            if (_instanceProvider.GetInstance() is CYealinkProvider)
                return (_instanceProvider.GetInstance() as CYealinkProvider).getMyHTTPAddress(device);
            else
                if (_instanceProvider.GetInstance() is CAastraPhoneProvider)
                return (_instanceProvider.GetInstance() as CAastraPhoneProvider).getMyHTTPAddress(device);
            else
                if (_instanceProvider.GetInstance() is CAndroidPhoneProvider)
                return (_instanceProvider.GetInstance() as CAndroidPhoneProvider).getMyHTTPAddress(device);
            else
                return null;
        }

        /// <summary>
        /// Same type dispatch as getMyHTTPAddress, but it returns 1 when the held instance matches
        /// none of the three phone handlers.
        /// </summary>
        public int getMyVersion(string device)
        {
            if (_instanceProvider.GetInstance() is CYealinkProvider)
                return (_instanceProvider.GetInstance() as CYealinkProvider).getMyVersion(device);
            else
                if (_instanceProvider.GetInstance() is CAastraPhoneProvider)
                return (_instanceProvider.GetInstance() as CAastraPhoneProvider).getMyVersion(device);
            else
                if (_instanceProvider.GetInstance() is CAndroidPhoneProvider)
                return (_instanceProvider.GetInstance() as CAndroidPhoneProvider).getMyVersion(device);
            else
                return 1;
        }

        /// <summary>
        /// Same type dispatch, returning 0 when no phone handler matches.
        /// </summary>
        public int getCallNumber(string device, string callid)
        {
            if (_instanceProvider.GetInstance() is CYealinkProvider)
                return (_instanceProvider.GetInstance() as CYealinkProvider).getCallNumber(device, callid);
            else
                if (_instanceProvider.GetInstance() is CAastraPhoneProvider)
                return (_instanceProvider.GetInstance() as CAastraPhoneProvider).getCallNumber(device, callid);
            else
                if (_instanceProvider.GetInstance() is CAndroidPhoneProvider)
                return (_instanceProvider.GetInstance() as CAndroidPhoneProvider).getCallNumber(device, callid);
            else
                return 0;
        }

        /// <summary>
        /// Thread body that takes the CProvider as its argument and blocks in AcceptSocket on
        /// tcpUaCSTAListener. Each accepted socket is wrapped in a myTcpClient and served by its
        /// own thread. Any exception, such as the one raised when the listener is stopped, ends the
        /// loop and the thread.
        /// </summary>
        public static void AcceptYealinkClientThread(Object _gn)
        {
            myTcpClient client;
            Socket client_socket;
            CProvider gn = _gn as CProvider;

            ClTrace.WriteLine("AcceptYealinkClientThread");

            while (true)
            {
                ClTrace.WriteLine("AcceptYealinkClientThread");
                try
                {
                    client_socket = gn.tcpUaCSTAListener.AcceptSocket();
                    client = new myTcpClient(client_socket);

                    // A single shared field, overwritten on every accepted connection. Receive
                    // threads log it, so their traces show the local endpoint of the most recent
                    // connection.
                    gn.localEndPoint = (IPEndPoint)client.Client.LocalEndPoint;
                    ClTrace.WriteLine("New Connection from localEndPoint({0}) remoteEndPoint({1})", client_socket.LocalEndPoint.ToString(), client_socket.RemoteEndPoint.ToString());
                    client.myThread = new Thread(new ParameterizedThreadStart(gn.ReceivePduFormYealink));
                    // Background threads do not keep the process alive once the foreground threads
                    // have exited.
                    client.myThread.IsBackground = true;
                    client.myThread.Start(client);
                }
                catch (Exception ex)
                {
                    ClTrace.WriteLine("AcceptYealinkClientThread exception ({0})", ex.Message);
                    break;
                }
            }
            ClTrace.WriteLine("AcceptYealinkClientThread return");
        }

        /// <summary>
        /// Runs once per connected client. It has its own SIPParser, so the parser's buffered state
        /// is never shared between connections.
        /// </summary>
        public void ReceivePduFormYealink(Object _tcpClient)
        {
            SIPMessage message = null;
            NetworkStream netStrm = null;
            myTcpClient tcpClient = _tcpClient as myTcpClient;
            SIPParser parser = new SIPParser();

            // Both the parser buffer and its input buffer are set to 16384 bytes.
            parser.setBufferCapacity(16384);
            parser.setInputBufferCapacity(16384);

            if (tcpClient != null)
                netStrm = tcpClient.GetStream();


            // Read again for every connection, with false as the default. The field is shared, so
            // the most recently connected client decides its value.
            _traceModule = CContext.Controllers.Parameters.GetValue<bool>("TRACE_MODULE", false);
            if (_traceModule)
            {
                // Both trace objects are labelled with the client's remote endpoint text.
                _parserExceptionTrace = new CParserExceptionTrace(tcpClient.Client.RemoteEndPoint.ToString(), _traceModule);
                _parserTrace = new CParserTrace(tcpClient.Client.RemoteEndPoint.ToString(), _traceModule);
                this._sipParser.setExceptionListener(_parserExceptionTrace);
                this._sipParser.setExceptionListener(_parserTrace);
            }

            ClTrace.WriteLine("CProvider.ReceivePduFormYealink created");

            // The status is checked once per parsed message, so a change to NOT_CONFIGURED takes
            // effect only after the current blocking parse returns.
            while (base.m_Status != EProviderStatus.PROVIDER_STATUS_NOT_CONFIGURED)
            {
                // A null client returns at once, which skips the TERMINATE notification sent after
                // the loop.
                if (tcpClient == null)
                    return;

                if (!tcpClient.Connected)
                {
                    ClTrace.WriteLine("Aiiiiiiiiiiiiiiiiiiiiiiiiiiie nompamdjeeeeeeeeeeeeeeeeeeeee");
                    break;
                }

                try
                {
                    // Blocks until one complete SIP message has been read from the stream.
                    message = parser.parse(netStrm);
                    // Requests are traced with their method and responses with their status code,
                    // both with the From URI and the two endpoints.
                    if (message is SIPRequest)
                    {
                        ClTrace.WriteLine("ReceivePduFormYealink ([{0}] {1}) ({2}) ({3})", (message as SIPRequest).getMethod(), ((AddressParametersHeader)message.getFrom()).getAddress().getURI(), tcpClient.Client.RemoteEndPoint.ToString(), localEndPoint.ToString());
                    }
                    else
                    {
                        ClTrace.WriteLine("ReceivePduFormYealink ([{0}] {1}) ({2}) ({3})", (message as SIPResponse).getStatusCode(), ((AddressParametersHeader)message.getFrom()).getAddress().getURI(), tcpClient.Client.RemoteEndPoint.ToString(), localEndPoint.ToString());
                    }

                    // Hands each message, together with its client, to the shared handler; the
                    // per-client state lives there.
                    OnReceiveSipMessageFromYealinkClient(message, tcpClient);
                }
                catch (ThreadAbortException ex)
                {
                    TraceExceptionError(ex, "ReceivePduFormYealink Socket ThreadAbort exception");
                    break;
                }
                catch (SocketException ex)
                {
                    TraceExceptionError(ex, "ReceivePduFormYealink Socket exception");
                    break;
                }
                catch (IOException ex)
                {
                    TraceExceptionError(ex, "ReceivePduFormYealink Socket IOException");
                    break;
                }
                catch (IndexOutOfRangeException ex)
                {
                    TraceExceptionError(ex, "ReceivePduFormYealink Socket IndexOutOfRangeException");
                    break;
                }
                catch (Exception ex)
                {
                    ClTraceEvt.WriteEvt("CProvider.ReceivePduFormYealink Exception during recieve {0} {1} {2}", EventLogEntryType.Error, ex.Message, ex.Source, ex.StackTrace);
                    TraceExceptionError(ex, "ReceivePduFormYealink Socket Exception");
                }
            }

            // After the loop ends, the handler receives the string "TERMINATE" with the client, so
            // it learns that this connection is finished.
            OnReceiveSipMessageFromYealinkClient("TERMINATE", tcpClient);
            ClTrace.WriteLine("CProvider.ReceivePduFormYealink canceled");
        }
    }
}
