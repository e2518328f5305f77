/*
 * Runs the SIP media service. Start opens a TCP listener for JSON commands, creates and starts the
 * pjsip endpoint, and starts an STA action thread whose WPF dispatcher runs the account work. Each
 * socket message reaches OnEventDelegateMethod, which reads its Command field and routes it to an
 * On* handler. That handler looks up the MyAccount by AccountId in myAccounts and, for actions,
 * queues the work on the dispatcher, so those pjsip calls run on one registered thread. Accounts
 * enter the dictionary through the three OnInitAccount* methods, and OnDisconnected removes the
 * media-service ones. Start must run before any handler, because it creates the dictionary, the
 * endpoint and the dispatcher.
 */
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.SocketsEx;
using Newtonsoft.Json;
using PlugIn;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TWS_Constants;
using TWS_Context;
using TWS_Logger;

namespace Telvirex.TWS.Server.SIP
{
    public class PJSIPService
    {
        #region variables
        /// <summary>
        /// Receive buffer size handed to the socket server: 16 * 1024 = 16384 bytes.
        /// </summary>
        private int            _tcpExternalSocketBufferSize = 16 * 1024;
        private SocketServer   _evtServer;
        private SocketServiceEvent socketServiceEvent;

        /// <summary>
        /// Endpoint created in Start and passed to the media-service and monitor accounts; Stop
        /// destroys it.
        /// </summary>
        public static pjsip.Endpoint ep;
        /// <summary>
        /// mainThread is the thread that called Start; actionThread hosts the dispatcher that runs
        /// queued account work.
        /// </summary>
        public static Thread mainThread, actionThread;
        /// <summary>
        /// Assigned from inside actionThread once it starts, and null until then; every BeginInvoke
        /// in this class goes through it.
        /// </summary>
        public static Dispatcher dispatcher = null;
        /// <summary>
        /// Accounts keyed by AccountId; created in Start, so every lookup here depends on Start
        /// having run.
        /// </summary>
        private ConcurrentDictionary<string, MyAccount> myAccounts;
        public CQueueManager QueueManager;
        private CGenericEventProvider genericEventProvider;
        /// <summary>
        /// Static lock that serializes SendGenericEvent calls across threads.
        /// </summary>
        private static object providerLock = new object();

        private static PJSIPService instance;
        #endregion

        #region properties
        /// <summary>
        /// Lazily created shared instance; SocketServiceEvent uses it to reach Connected and
        /// OnDisconnected.
        /// </summary>
        public static PJSIPService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new PJSIPService();
                }
                return instance;
            }

        }
        #endregion

        #region public_methods
        /// <summary>
        /// Brings the service up in a fixed order: socket listener, pjsip create and init, thread
        /// registration, action thread, then the UDP transport and libStart. Any exception is
        /// logged and swallowed, so a failure part way leaves the earlier steps in place and the
        /// later ones not done.
        /// </summary>
        public void Start(CGenericEventProvider genericEventProvider)
        {
            CLogger.Info("PJMediaService->Start()");

            try
            {
                this.genericEventProvider = genericEventProvider;
                QueueManager = new CQueueManager();
                myAccounts = new ConcurrentDictionary<string, MyAccount>();

                socketServiceEvent = new SocketServiceEvent(OnEventDelegateMethod, ESocketServerType.IPSocketDataListener);
                _evtServer = new SocketServer(socketServiceEvent, DelimiterType.StaticDelimiter, TWS_Constants.CDelimiter.STATICDELIMITER, _tcpExternalSocketBufferSize);
                // Listens on all local addresses, on the port stored in CContext.Ports under the
                // TWS_PJSIPServices name.
                _evtServer.AddListener("TWS_PJSIPServices", new System.Net.IPEndPoint(System.Net.IPAddress.Any, CContext.Ports[EPortsName.TWS_PJSIPServices.ToString()]));
                _evtServer.Start();

                ep = new pjsip.Endpoint();
                // libCreate must come before libInit and before any other endpoint call.
                ep.libCreate();

                pjsip.EpConfig epCfg = new pjsip.EpConfig();
                // Endpoint media clock rate of 8000 Hz.
                epCfg.medConfig.clockRate = 8000;


                ep.libInit(epCfg);

                ///Main thread
                mainThread = Thread.CurrentThread;
                // Names the thread only when it has no name yet, because a .NET thread name can be
                // set just once.
                if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "MainThread";

                // pjsip needs each thread that calls into it to be registered; the check avoids
                // registering the calling thread a second time.
                if (!ep.libIsThreadRegistered())
                {
                    ep.libRegisterThread("MainThread");
                }

                ///Action thread
                actionThread = new Thread(() =>
                {
                    // Installs a dispatcher-backed SynchronizationContext so awaits begun on this
                    // thread resume on it.
                    SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
                    dispatcher = Dispatcher.CurrentDispatcher;
                    // Registered with pjsip so the work queued through the dispatcher may call the
                    // library from this thread.
                    ep.libRegisterThread("ActionThread");
                    // Runs the message loop; the thread stays here, serving BeginInvoke calls.
                    Dispatcher.Run();
                });
                // STA apartment, as a WPF dispatcher expects; background, so it does not keep the
                // process alive.
                actionThread.SetApartmentState(ApartmentState.STA);
                actionThread.IsBackground = true;
                actionThread.Start();
                // Dispatcher.Run does not return, so Join waits out its 2000 ms timeout, which
                // gives the thread time to assign dispatcher before Start continues.
                actionThread.Join(2000);

                ///Transport Configuration
                pjsip.TransportConfig sipTpConfig = new pjsip.TransportConfig();
                // A non-numeric LocalSIPPort value makes ToUInt32 throw, which lands in the catch
                // and skips the transport and libStart.
                string localSipPort = ConfigurationSettings.AppSettings["LocalSIPPort"];
                sipTpConfig.port =System.Convert.ToUInt32(localSipPort);
                var transportId = ep.transportCreate(pjsip.pjsip_transport_type_e.PJSIP_TRANSPORT_UDP, sipTpConfig);

                // Selects the null audio device, so the endpoint runs without sound hardware.
                ep.audDevManager().setNullDev();
                // libStart comes last, after the transport and audio setup are in place.
                ep.libStart();

            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Stops the command listener first, then registers the calling thread with pjsip before
        /// destroying the library; errors are logged only.
        /// </summary>
        public void Stop()
        {
            CLogger.Info("TWS_PJMediaServices()->ConferencesServicesV4()->Stop()");
            try
            {
                _evtServer?.Stop();
                ep.libRegisterThread("OnStop");
                if (ep != null)
                {
                    ep.libDestroy();
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }
        #endregion

        #region socket_events
        /// <summary>
        /// Called by SocketServiceEvent for each new connection. It sends a reply with Module
        /// "SIP", Command "Init" and Result "0", as UTF-8 JSON followed by a NUL character.
        /// </summary>
        public void Connected(ISocketConnection conn)
        {
            try
            {
                if (socketServiceEvent != null)
                {
                    ModuleCommandResp modResp = new ModuleCommandResp();
                    modResp.Module = "SIP";
                    modResp.Command = "Init";
                    modResp.Result = "0";
                    var data = JsonConvert.SerializeObject(modResp);
                    var msg = Encoding.UTF8.GetBytes($"{data}\0");

                    conn.BeginSend(msg);
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Runs on any connection loss or socket exception and tears down every media-service
        /// account, whichever connection created it; monitor and queue accounts stay.
        /// </summary>
        public void OnDisconnected()
        {
            CLogger.Info("TWS_PJMediaServices()->ConferencesServicesV4()->OnDisconnected()");
            try
            {
                // Removing entries from a ConcurrentDictionary while enumerating it is allowed and
                // does not throw.
                foreach (MyAccount acc in myAccounts.Values)
                {
                    if (acc.isMediaServiceAccount)
                    {
                        myAccounts.TryRemove(acc.myInitAccount.AccountId, out _);
                        // The account is removed before shutdown and Dispose are queued, so later
                        // commands for that id no longer find it.
                        dispatcher.BeginInvoke(new Action(() =>
                        {
                            acc.shutdown();
                            acc.Dispose();
                        }));
                    }
                }

            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Each message is parsed twice: first as ModuleCommand to read Command, then as the type
        /// that command needs. Unknown commands and Init are ignored. A message that fails to
        /// parse, or parses to null, ends in the catch and is only logged.
        /// </summary>
        private void OnEventDelegateMethod(ISocketConnection conn, string eventMessage)
        {
            try
            {
                ModuleCommand module = JsonConvert.DeserializeObject<ModuleCommand>(eventMessage) as ModuleCommand;
                switch (module.Command)
                {
                    case "InitAccount":
                        {
                            var jsonReq = JsonConvert.DeserializeObject<InitAccount>(eventMessage);
                            OnInitAccountForMediaService(conn, jsonReq);
                            break;
                        }

                    case "Register":
                        {
                            var jsonReq = JsonConvert.DeserializeObject<Register>(eventMessage);
                            OnRegister(conn, jsonReq);
                            break;
                        }
                    case "AnswerCall":
                        {
                            var jsonReq = JsonConvert.DeserializeObject<AnswerCall>(eventMessage);
                            OnAnswerCall(conn, jsonReq);
                            break;
                        }
                    case "ClearCall":
                        {
                            var jsonReq = JsonConvert.DeserializeObject<ClearCall>(eventMessage);
                            OnClearCall(conn, jsonReq);
                            break;
                        }
                    case "MakeCall":
                        {
                            var jsonReq = JsonConvert.DeserializeObject<MakeCall>(eventMessage);
                            OnMakeCall(conn, jsonReq);
                            break;
                        }
                    case "DivertCall":
                        {
                            var jsonReq = JsonConvert.DeserializeObject<DivertCall>(eventMessage);
                            OnDivertCall(conn, jsonReq);
                            break;
                        }
                    case "SingleStepTrans":
                        {
                            var jsonReq = JsonConvert.DeserializeObject<SingleStepTrans>(eventMessage);
                            OnSingleStepTrans(conn, jsonReq);
                            break;
                        }
                    case "PlayFileSendStart":
                        {
                            var jsonReq = JsonConvert.DeserializeObject<PlayFileSendStart>(eventMessage);
                            OnPlayFile(conn, jsonReq);
                            break;
                        }
                    case "RecordStart":
                        {
                            var jsonReq = JsonConvert.DeserializeObject<RecordStart>(eventMessage);
                            OnRecordStart(conn, jsonReq);
                            break;
                        }

                    case "RecordStop":
                        {
                            var jsonReq = JsonConvert.DeserializeObject<RecordStop>(eventMessage);
                            OnRecordStop(conn, jsonReq);
                            break;
                        }

                    case "Init":
                    {

                        break;
                    }

                }

            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }

        }

        #endregion

        #region actions
        /// <summary>
        /// Registers an account that replies over the given socket. TryAdd keeps the first account
        /// stored under an id, while the new object is still marked and initialized.
        /// </summary>
        public void OnInitAccountForMediaService(ISocketConnection socket, InitAccount obj)
        {
            try
            {
                MyAccount acc = new MyAccount(ep, socket, obj);
                acc.useGenericEventProvider = false;
                if (!myAccounts.ContainsKey(obj.AccountId)) // if new account
                    myAccounts.TryAdd(obj.AccountId, acc);
                acc.isMediaServiceAccount = true;
                // InitAccount runs on the action thread, like all account work queued from this
                // class.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    acc.InitAccount();
                }));


            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }


        }

        /// <summary>
        /// Monitor-side account: it has no socket, is tied to the given CProvider, and has
        /// useGenericEventProvider set to true.
        /// </summary>
        public void OnInitAccountForMonitorService(InitAccount obj, CProvider provider)
        {
            try
            {
                MyAccount acc = new MyAccount(ep, obj);
                acc.provider = provider;
                acc.useGenericEventProvider = true;
                if (!myAccounts.ContainsKey(obj.AccountId)) // if new account
                    myAccounts.TryAdd(obj.AccountId, acc);
                acc.isMediaServiceAccount = false;
                dispatcher.BeginInvoke(new Action(() =>
                {
                    acc.InitAccount();
                }));

            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Queue-side account built without the endpoint; it reports through the two delegates
        /// instead of a socket or a provider.
        /// </summary>
        public void OnInitAccountForQueue(InitAccount obj, OnConnectionEventDelegate onConnectionEvent, OnCommandEventDelegate onCommandEvent)
        {
            try
            {
                MyAccount acc = new MyAccount(obj, onConnectionEvent, onCommandEvent);
                acc.isMediaServiceAccount = false;
                acc.useGenericEventProvider = false;
                if (!myAccounts.ContainsKey(obj.AccountId)) // if new account
                    myAccounts.TryAdd(obj.AccountId, acc);
                dispatcher.BeginInvoke(new Action(() =>
                {
                    acc.InitAccount();
                }));
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Waits 10 seconds on a pool thread, then disposes the call on the action thread; the
        /// caller is not blocked.
        /// </summary>
        public void DisposeCall(MyCall call)
        {
            Task.Run(async () =>
            {
                await Task.Delay(10000);
                CLogger.Info($"MyCall()-OnDispose()");
                // Awaiting the DispatcherOperation waits until Dispose has run on the action
                // thread.
                await dispatcher.BeginInvoke(new Action(() =>
                {
                    call.Dispose();
                }));

            });
        }
        /// <summary>
        /// Pattern shared by the action handlers below: an unknown AccountId is ignored with no
        /// reply, and the account work runs later on the action thread, so its exceptions never
        /// reach this catch.
        /// </summary>
        public void OnRegister(ISocketConnection socket, Register obj)
        {
            try
            {
                if (myAccounts.ContainsKey(obj.AccountId))  //if the key (id) exists in the dictionary 
                {
                    var acc = myAccounts[obj.AccountId];
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        acc.Register();

                    }));

                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Passes the request to the account unchanged.
        /// </summary>
        public void OnAnswerCall(ISocketConnection socket, AnswerCall obj)
        {
            try
            {
                if (myAccounts.ContainsKey(obj.AccountId))  //if the key (id) exists in the dictionary 
                {
                    var acc = myAccounts[obj.AccountId];
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        acc.AnswerCall(obj);

                    }));

                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Same lookup and queue steps; the ClearCall request goes to the account as received.
        /// </summary>
        public void OnClearCall(ISocketConnection socket, ClearCall obj)
        {
            try
            {
                if (myAccounts.ContainsKey(obj.AccountId))  //if the key (id) exists in the dictionary 
                {
                    var acc = myAccounts[obj.AccountId];
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        acc.ClearCall(obj);
                    }));

                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Same as the handlers above, for DivertCall requests arriving over the socket.
        /// </summary>
        public void OnDivertCall(ISocketConnection socket, DivertCall obj)
        {
            try
            {
                if (myAccounts.ContainsKey(obj.AccountId))  //if the key (id) exists in the dictionary 
                {
                    var acc = myAccounts[obj.AccountId];
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        acc.DivertCall(obj);

                    }));

                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Returns the account's genericCCos values as an array, or null when the id is unknown or
        /// an error occurs. It reads on the calling thread and, as a side effect, sets
        /// useGenericEventProvider to false on that account.
        /// </summary>
        public CGenericCCo[] OnQueryCCo(ISocketConnection socket,GetCCo obj)
        {
            CGenericCCo[] ccos = null;
            try
            {
                if (myAccounts.ContainsKey(obj.AccountId))  //if the key (id) exists in the dictionary 
                {
                    var acc = myAccounts[obj.AccountId];
                    acc.useGenericEventProvider = false;

                    ccos = acc?.genericCCos?.Values?.ToArray() ?? null;
                   
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }

            return ccos;
        }

        /// <summary>
        /// Asks the account directly on the calling thread, not through the dispatcher; returns
        /// (EDeviceWorkType)0 when the id is unknown or the call throws.
        /// </summary>
        public EDeviceWorkType OnQueryPlayState(object p,GetPlayState obj)
        {
            EDeviceWorkType state = (EDeviceWorkType)0;
            try
            {
                if (myAccounts.ContainsKey(obj.AccountId))  //if the key (id) exists in the dictionary 
                {
                    var acc = myAccounts[obj.AccountId];
                    state = acc.GetPlayState(obj);


                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }

            return state;
        }

        /// <summary>
        /// When the call is disconnected, it first queues an AnswerCall for the same Cid, waits 250
        /// ms, then queues the divert; otherwise it queues only the divert. A null result from
        /// getCall ends in the catch.
        /// </summary>
        public void DivertCallFromQueue(ISocketConnection socket, DivertCall obj)
        {
            try
            {
                if (myAccounts.ContainsKey(obj.AccountId))  //if the key (id) exists in the dictionary 
                {
                    var acc = myAccounts[obj.AccountId];
                    var call = acc.getCall(obj.Cid);
                    if (call.connectionState == EConnectionState.eDisconnected)
                    {
                        dispatcher.BeginInvoke(new Action(() =>
                        {
                            AnswerCall answerCall = new AnswerCall();
                            answerCall.AccountId = acc.myInitAccount.AccountId;
                            answerCall.Cid = obj.Cid;
                            acc.AnswerCall(answerCall);
                        }));

                        // Wait() blocks the calling thread for the full 250 ms before the divert
                        // is queued behind the answer.
                        Task.Run(async () =>
                        {
                            await Task.Delay(250);
                        }).Wait();
                        dispatcher.BeginInvoke(new Action(() =>
                        {
                            acc.DivertCallFromQueue(obj);
                        }));
                    }
                    else
                    {
                        dispatcher.BeginInvoke(new Action(() =>
                        {
                            acc.DivertCallFromQueue(obj);
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Single-step transfer, queued to the account in the same way.
        /// </summary>
        public void OnSingleStepTrans(ISocketConnection socket, SingleStepTrans obj)
        {
            try
            {
                if (myAccounts.ContainsKey(obj.AccountId))  //if the key (id) exists in the dictionary 
                {
                    var acc = myAccounts[obj.AccountId];
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        acc.SingleStepTrans(obj);

                    }));

                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Same lookup and queue steps as the other action handlers.
        /// </summary>
        public void OnMakeCall(ISocketConnection socket, MakeCall obj)
        {
            try
            {
                if (myAccounts.ContainsKey(obj.AccountId))  //if the key (id) exists in the dictionary 
                {
                    var acc = myAccounts[obj.AccountId];
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        acc.MakeCall(obj);

                    }));

                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }

        }

        /// <summary>
        /// Reached for the PlayFileSendStart command; the whole request goes to PlayFile.
        /// </summary>
        public void OnPlayFile(ISocketConnection socket, PlayFileSendStart obj)
        {
            try
            {
                if (myAccounts.ContainsKey(obj.AccountId))  //if the key (id) exists in the dictionary 
                {
                    var acc = myAccounts[obj.AccountId];
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        acc.PlayFile(obj);

                    }));

                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// Queues the recording start for the account.
        /// </summary>
        public void OnRecordStart(ISocketConnection socket, RecordStart obj)
        {
            try
            {
                if (myAccounts.ContainsKey(obj.AccountId))  //if the key (id) exists in the dictionary 
                {
                    var acc = myAccounts[obj.AccountId];
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        acc.RecordStart(obj);

                    }));

                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);

            }
        }

        /// <summary>
        /// Counterpart of OnRecordStart, with the same lookup and queue steps.
        /// </summary>
        public void OnRecordStop(ISocketConnection socket, RecordStop obj)
        {
            try
            {
                if (myAccounts.ContainsKey(obj.AccountId)) //if the key (id) exists in the dictionary 
                {
                    var acc = myAccounts[obj.AccountId];
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        acc.RecordStop(obj);

                    }));

                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);

            }
        }

        /// <summary>
        /// Passes the event to the provider given to Start; does nothing while that provider is
        /// null.
        /// </summary>
        public void SendGenericEvent(CGenericEvent ge)
        {
            lock (providerLock)
            {
                if (genericEventProvider != null)
                {
                    genericEventProvider.sendGenericEvent(ge);
                }
            }
        }
        #endregion
    }
}
