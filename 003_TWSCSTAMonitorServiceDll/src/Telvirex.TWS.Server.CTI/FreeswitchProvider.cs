/*
 * Connects to a PBX event socket over plain text and turns its channel events into CSTA events for
 * the owning CProvider. Start builds a socket client whose service gets onBasicMessageEvenHandler
 * as its message callback; that handler adds each message to an observable collection, and an Rx
 * pipeline republishes every Add as an item on MessageSourceObservable. Start then runs the login
 * handshake by awaiting matching replies on that stream, subscribes to channel events, sets a
 * context filter, and routes later plain events through OnPlainEvent to OnChannelCallState.
 * Ringing and hangup states become Delivered, Originated and ConnectionCleared PDUs passed to
 * CProvider.OnEvent, and TranslateAndSendPDU turns CSTA requests into socket commands.
 */
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.SocketsEx;
using CSTAp3XMLEd3.Ed3;
using CSTAp3XMLEd3.PDUS;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using TWS_Logger;

namespace Telvirex.TWS.Server.CTI
{
    public partial class FreeswitchProvider
    {
        /// <summary>
        /// Socket client created in Start. Stop shuts it down, and Start also stops it when
        /// authentication is refused.
        /// </summary>
        SocketClient agentClient;
        FreeswitchSocketService agentSocketService;
        /// <summary>
        /// Connection taken from the most recent incoming message in onBasicMessageEvenHandler.
        /// Every outgoing command is sent on it, so nothing can be sent until at least one message
        /// has arrived.
        /// </summary>
        ISocketConnection conn1;
        /// <summary>
        /// Hot stream of messages made from Add notifications on MessageObservable. It stays null
        /// until Start runs.
        /// </summary>
        IObservable<BasicMessage> MessageSourceObservable;
        /// <summary>
        /// Serves as the event source. The socket handler adds messages, and consumers remove them
        /// once handled; Remove notifications are filtered out of MessageSourceObservable, so
        /// removing a message does not publish it again.
        /// </summary>
        ObservableCollection<BasicMessage> MessageObservable;
        /// <summary>
        /// Set to true only after the authentication, event subscription and filter steps in Start
        /// have all run.
        /// </summary>
        bool booConnected = false;
        /// <summary>
        /// Owning provider whose id, PBX type and link IP are copied into every ProviderEventArgs,
        /// and whose OnEvent receives the built PDUs.
        /// </summary>
        CProvider myPBXProvider;

        public bool Connected
        {
            get
            {
                return booConnected;
            }
        }
        /// <summary>
        /// Wraps the stream with AsObservable so callers cannot cast it back to its source. Reading
        /// it before Start fails because the field is still null.
        /// </summary>
        public IObservable<BasicMessage> Messages
        {
            get
            {
                return MessageSourceObservable.AsObservable();
            }
        }

        /// <summary>
        /// Creates only the collection. The socket and the Rx stream are built later in Start.
        /// </summary>
        public FreeswitchProvider(CProvider provider)
        {
            myPBXProvider = provider;
            MessageObservable = new ObservableCollection<BasicMessage>();
            booConnected = false;
        }

        /// <summary>
        /// Returns true when the password is accepted and the subscription commands have been sent.
        /// It returns false on a rude rejection or a failed auth reply.
        /// </summary>
        public async Task<bool> Start(string ip, int port, string password, string context)
        {
            int headerSize = 2048;
            // Two line feeds, the blank line that ends each text message on this socket, used by
            // the client as its frame delimiter.
            byte[] PacketDelimiter = new byte[] { 0x0A, 0x0A };


            agentSocketService = new FreeswitchSocketService(new OnBasicMessageEvenHandler(onBasicMessageEvenHandler));
            // Each subscriber attaches its own CollectionChanged handler, keeps only Add actions,
            // and flattens NewItems so that every added BasicMessage is emitted on its own.
            MessageSourceObservable = Observable.FromEventPattern<NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                                                                            ev => new NotifyCollectionChangedEventHandler(ev),
                                                                            h => MessageObservable.CollectionChanged += h,
                                                                            h => MessageObservable.CollectionChanged -= h)
                                                                            .Where(e => e.EventArgs.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                                                                            .SelectMany(e => e.EventArgs.NewItems.Cast<BasicMessage>().ToObservable(), (e, m) => m);
            agentClient = new SocketClient(agentSocketService, DelimiterType.Bytes, PacketDelimiter, headerSize, 65536, 1200000, -1);
            // Registers a single connector with no encryption or compression. Connection starts
            // only when agentClient.Start is called.
            agentClient.AddConnector("PBXClient", new IPEndPoint(IPAddress.Parse(ip), port), EncryptType.None, CompressionType.None, null, 65000, 30000);

            // Rx GetAwaiter subscribes at once, so the awaiter is created before the client
            // starts, and the greeting cannot arrive before anyone is listening. Only these two
            // content types match, so the await ends with one of them.
            var responseMsg = MessageSourceObservable.Where(x => x.ContenType == "auth/request" || x.ContenType == "text/rude-rejection").FirstAsync().GetAwaiter();

            agentClient.Start();

            var vhrd = await responseMsg;
            // Removes the consumed greeting from the collection. The Remove notification is
            // ignored by the stream's Add filter.
            MessageObservable.Remove(vhrd);
            if (vhrd.ContenType == "text/rude-rejection")
            {
                System.Console.WriteLine("incorrect IP login");
            }

            if (vhrd.ContenType == "auth/request")
            {
                System.Console.WriteLine("AUTH-REQUEST............................");


                // Line breaks are stripped so the password cannot end the command early, because a
                // blank line terminates each command.
                byte[] bytesPacket = Encoding.ASCII.GetBytes($"auth {StripLineBreaks(password)}\n\n");
                // The reply awaiter is set up before BeginSend so a fast reply cannot be missed.
                // The same order is used for each later command.
                responseMsg = MessageSourceObservable.Where(x => x.ContenType == "command/reply").FirstAsync().GetAwaiter();

                // conn1 was assigned when the greeting was received, so it is set by the time of
                // this first send.
                conn1.BeginSend(bytesPacket);



                var rezAuth = await responseMsg;
                System.Console.WriteLine("RESPONSE:\n {0}", rezAuth.ToString());

                MessageObservable.Remove(rezAuth);

                // A reply that idOk does not accept stops the client and returns false, leaving
                // Connected false.
                if (!rezAuth.idOk())
                {
                    agentClient.Stop();
                    return false;
                }

                // Asks for plain-text events named by passing EventName.ChannelState through
                // MessageParser.ToUpperWithUnderscores. The reply is printed but not checked.
                bytesPacket = Encoding.ASCII.GetBytes($"event plain {MessageParser.ToUpperWithUnderscores(EventName.ChannelState.ToString())}\n\n");
                responseMsg = MessageSourceObservable.Where(x => x.ContenType == "command/reply").FirstAsync().GetAwaiter();
                conn1.BeginSend(bytesPacket);
                var rezReplay = await responseMsg;
                System.Console.WriteLine("RESPONSE:\n {0}", rezReplay.ToString());



                // Limits delivered events to those whose Event-Calling-Context header matches the
                // given context. The reply is printed but not checked.
                bytesPacket = Encoding.ASCII.GetBytes($"filter Event-Calling-Context {StripLineBreaks(context)}\n\n");
                responseMsg = MessageSourceObservable.Where(x => x.ContenType == "command/reply").FirstAsync().GetAwaiter();
                conn1.BeginSend(bytesPacket);
                var rezReplay1 = await responseMsg;
                System.Console.WriteLine("RESPONSE:\n {0}", rezReplay1.ToString());

                booConnected = true;
                // From this point each plain event goes to OnPlainEvent. The subscription is not
                // kept, so it stays active for as long as the stream does.
                MessageSourceObservable.Where(z => z.ContenType == "text/event-plain").Subscribe(message => OnPlainEvent(message));

            }
            // After a rude rejection this is still false, because only the auth branch sets it.
            return booConnected;
        }

        public void Stop()
        {
            // The null-conditional makes a call to Stop before Start do nothing.
            agentClient?.Stop();
        }


        /// <summary>
        /// Logs the main headers and then dispatches on Channel-Call-State. RINGING builds ringing
        /// events, HANGUP builds a cleared event, and any other state is only logged. In every case
        /// the message is removed from the collection afterwards.
        /// </summary>
        public void OnChannelCallState(BasicMessage message)
        {
            System.Console.WriteLine("OnChannelCallState");
            System.Console.WriteLine("Content-Type: {0}", message.GetEventheader("Event-Name"));
            System.Console.WriteLine("Unique-ID: {0}", message.GetEventheader("Unique-ID"));
            System.Console.WriteLine("Event-Calling-Context: {0}", message.GetEventheader("Event-Calling-Context"));
            System.Console.WriteLine("Channel-Call-State: {0}", message.GetEventheader("Channel-Call-State"));

            if (message.GetEventheader("Channel-Call-State") == "RINGING")
            {
                OnChannelRinging(message);
            }
            else if (message.GetEventheader("Channel-Call-State") == "HANGUP")
            {
                OnChannelHangup(message);
            }
            
            MessageObservable.Remove(message);
        }

        /// <summary>
        /// Returns the third '/'-separated segment. For example, "a/b/c@d" gives "c@d". A name with
        /// fewer than three segments throws IndexOutOfRangeException.
        /// </summary>
        public string GetDeviceNumber(string ChannelName)
        {
            return ChannelName.Split('/')[2];
        }

        /// <summary>
        /// Uses Original-Channel-Call-State to tell the two ringing cases apart. DOWN produces one
        /// Delivered event with the caller ID as the calling device. Any other value produces an
        /// Originated event followed by a Delivered event, with the destination number as the
        /// called device. Exceptions are written to the trace by message only.
        /// </summary>
        public void OnChannelRinging(BasicMessage message)
        {
            CSTAp3XMLEd3.PDUS.EventPDU oPkg;

            try
            {
                string strDevice = message.Device;
                if (message.GetEventheader("Original-Channel-Call-State") == "DOWN")
                {
                    // In the Delivered event, the monitor cross-reference, the connection device,
                    // the alerting device and the called device are all the channel's own device.
                    // The call ID is the channel call UUID, and the calling device is
                    // CallerCallerIDNumber.
                    oPkg = new CSTAp3XMLEd3.PDUS.EventPDU();

                    ((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).MonitorCrossRefID = strDevice;
                    ((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).Connection).Choice.Sequence.CallID = message.ChannelCallUUID;
                    ((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).Connection).Choice.Sequence.DeviceID).Number = strDevice;
                    ((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).Connection).Choice.DeviceID).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                    ((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).Connection).Choice.DeviceID).Number = strDevice;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.SubjectDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).AlertingDevice).Choice.DeviceIdentifier).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.SubjectDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).AlertingDevice).Choice.DeviceIdentifier).Number = strDevice;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.CallingDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).CallingDevice).Choice.DeviceIdentifier).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.CallingDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).CallingDevice).Choice.DeviceIdentifier).Number = message.CallerCallerIDNumber;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.CalledDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).CalledDevice).Choice.DeviceIdentifier).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.CalledDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).CalledDevice).Choice.DeviceIdentifier).Number = strDevice;
                    ((CSTAp3XMLEd3.Ed3.Empty_derivations)((CSTAp3XMLEd3.Ed3.RedirectionDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).LastRedirectionDevice).Choice.NotKnown).Empty = null;
                    ((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).LocalConnectionInfo = CSTAp3XMLEd3.Ed3.LocalConnectionInfo.alerting;
                    ((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).Cause = CSTAp3XMLEd3.Ed3.Cause.normalCallClearing;
                    ProviderEventArgs myEvent = new ProviderEventArgs(myPBXProvider.m_Id, myPBXProvider.m_pbxType, myPBXProvider.m_pbxLink.Ip, strDevice, 0, oPkg);
                    myPBXProvider.OnEvent(myEvent);
                }
                else
                {
                    // In the Originated event, the originating and called devices are
                    // CallerDestinationNumber, while the calling device and the connection device
                    // are the channel's device.
                    oPkg = new CSTAp3XMLEd3.PDUS.EventPDU();

                    ((CSTAp3XMLEd3.Ed3.OriginatedEvent)(oPkg.OriginatedEvent)).MonitorCrossRefID = strDevice;
                    ((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.OriginatedEvent)(oPkg.OriginatedEvent)).OriginatedConnection).Choice.Sequence.CallID = message.ChannelCallUUID;
                    ((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.OriginatedEvent)(oPkg.OriginatedEvent)).OriginatedConnection).Choice.Sequence.DeviceID).Number = strDevice;
                    ((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.OriginatedEvent)(oPkg.OriginatedEvent)).OriginatedConnection).Choice.DeviceID).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                    ((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.OriginatedEvent)(oPkg.OriginatedEvent)).OriginatedConnection).Choice.DeviceID).Number = strDevice;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.OriginatedEvent)(oPkg.OriginatedEvent)).OriginatingDevice).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.OriginatedEvent)(oPkg.OriginatedEvent)).OriginatingDevice).Number = message.CallerDestinationNumber;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.SubjectDeviceID)((CSTAp3XMLEd3.Ed3.OriginatedEvent)(oPkg.OriginatedEvent)).CallingDevice).Choice.DeviceIdentifier).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.SubjectDeviceID)((CSTAp3XMLEd3.Ed3.OriginatedEvent)(oPkg.OriginatedEvent)).CallingDevice).Choice.DeviceIdentifier).Number = strDevice;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.CalledDeviceID)((CSTAp3XMLEd3.Ed3.OriginatedEvent)(oPkg.OriginatedEvent)).CalledDevice).Choice.DeviceIdentifier).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.CalledDeviceID)((CSTAp3XMLEd3.Ed3.OriginatedEvent)(oPkg.OriginatedEvent)).CalledDevice).Choice.DeviceIdentifier).Number = message.CallerDestinationNumber;
                    ((CSTAp3XMLEd3.Ed3.OriginatedEvent)(oPkg.OriginatedEvent)).LocalConnectionInfo = CSTAp3XMLEd3.Ed3.LocalConnectionInfo.alerting;
                    ((CSTAp3XMLEd3.Ed3.OriginatedEvent)(oPkg.OriginatedEvent)).Cause = CSTAp3XMLEd3.Ed3.Cause.normalCallClearing;
                    ProviderEventArgs myEvent = new ProviderEventArgs(myPBXProvider.m_Id, myPBXProvider.m_pbxType, myPBXProvider.m_pbxLink.Ip, strDevice, 0, oPkg);
                    myPBXProvider.OnEvent(myEvent);

                    // A fresh PDU is built for the second event, so the Originated PDU already
                    // passed to OnEvent is left unchanged.
                    oPkg = new CSTAp3XMLEd3.PDUS.EventPDU();

                    ((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).MonitorCrossRefID = strDevice;
                    ((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).Connection).Choice.Sequence.CallID = message.ChannelCallUUID;
                    ((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).Connection).Choice.Sequence.DeviceID).Number = strDevice;
                    ((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).Connection).Choice.DeviceID).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                    ((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).Connection).Choice.DeviceID).Number = strDevice;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.SubjectDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).AlertingDevice).Choice.DeviceIdentifier).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.SubjectDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).AlertingDevice).Choice.DeviceIdentifier).Number = message.CallerDestinationNumber;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.CallingDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).CallingDevice).Choice.DeviceIdentifier).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.CallingDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).CallingDevice).Choice.DeviceIdentifier).Number = strDevice;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.CalledDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).CalledDevice).Choice.DeviceIdentifier).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                    ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.CalledDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).CalledDevice).Choice.DeviceIdentifier).Number = message.CallerDestinationNumber;
                    ((CSTAp3XMLEd3.Ed3.Empty_derivations)((CSTAp3XMLEd3.Ed3.RedirectionDeviceID)((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).LastRedirectionDevice).Choice.NotKnown).Empty = null;
                    ((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).LocalConnectionInfo = CSTAp3XMLEd3.Ed3.LocalConnectionInfo.alerting;
                    ((CSTAp3XMLEd3.Ed3.DeliveredEvent)(oPkg.DeliveredEvent)).Cause = CSTAp3XMLEd3.Ed3.Cause.normalCallClearing;
                    myEvent = new ProviderEventArgs(myPBXProvider.m_Id, myPBXProvider.m_pbxType, myPBXProvider.m_pbxLink.Ip, strDevice, 0, oPkg);
                    myPBXProvider.OnEvent(myEvent);
                }

            }
            catch (Exception e)
            {
                ClTrace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Builds one ConnectionCleared event in which the channel's device is both the dropped
        /// connection device and the releasing device, keyed by the channel call UUID. Exceptions
        /// are written to the trace by message only.
        /// </summary>
        public void OnChannelHangup(BasicMessage message)
        {
            try
            {
                String strDevice = message.Device;
                CSTAp3XMLEd3.PDUS.EventPDU oPkg = new CSTAp3XMLEd3.PDUS.EventPDU();

                ((CSTAp3XMLEd3.Ed3.ConnectionClearedEvent)(oPkg.ConnectionClearedEvent)).MonitorCrossRefID = strDevice;
                ((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.ConnectionClearedEvent)(oPkg.ConnectionClearedEvent)).DroppedConnection).Choice.Sequence.CallID = message.ChannelCallUUID;
                ((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.ConnectionClearedEvent)(oPkg.ConnectionClearedEvent)).DroppedConnection).Choice.Sequence.DeviceID).Number = strDevice;
                ((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.ConnectionClearedEvent)(oPkg.ConnectionClearedEvent)).DroppedConnection).Choice.DeviceID).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                ((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.ConnectionClearedEvent)(oPkg.ConnectionClearedEvent)).DroppedConnection).Choice.DeviceID).Number = strDevice;
                ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.SubjectDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionClearedEvent)(oPkg.ConnectionClearedEvent)).ReleasingDevice).Choice.DeviceIdentifier).TypeOfNumber = CSTAp3XMLEd3.Ed3.TypeOfNumber.unknown;
                ((CSTAp3XMLEd3.Ed3.DeviceID)((CSTAp3XMLEd3.Ed3.SubjectDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionClearedEvent)(oPkg.ConnectionClearedEvent)).ReleasingDevice).Choice.DeviceIdentifier).Number = strDevice;
                ((CSTAp3XMLEd3.Ed3.ConnectionClearedEvent)(oPkg.ConnectionClearedEvent)).LocalConnectionInfo = CSTAp3XMLEd3.Ed3.LocalConnectionInfo.generalE;
                ((CSTAp3XMLEd3.Ed3.ConnectionClearedEvent)(oPkg.ConnectionClearedEvent)).Cause = CSTAp3XMLEd3.Ed3.Cause.requestTimeout;

                ProviderEventArgs myEvent = new ProviderEventArgs(myPBXProvider.m_Id, myPBXProvider.m_pbxType, myPBXProvider.m_pbxLink.Ip, strDevice, 0, oPkg);
                myPBXProvider.OnEvent(myEvent);
            }
            catch (Exception e)
            {
                ClTrace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Sends an originate command without waiting for its reply. For calling 1001 and called
        /// 1002, the first line is "api originate [origination_caller_id_number=1001]user/1001 1002
        /// XML default", followed by a new Job-UUID header and a blank line.
        /// </summary>
        public void MakeCall(CSTAp3XMLEd3.Ed3.MakeCall o)
        {
            // Line breaks are removed from both numbers so that neither can split the command or
            // add extra lines.
            String strCallingDevice = StripLineBreaks(((CSTAp3XMLEd3.Ed3.DeviceID)o.CallingDevice).Number);
            String strCalledDevice = StripLineBreaks(((CSTAp3XMLEd3.Ed3.DeviceID)o.CalledDirectoryNumber).Number);

            String myOriginationValue = string.Format("[origination_caller_id_number={0}]user/{1} {2} XML default", strCallingDevice, strCallingDevice, strCalledDevice);

            StringBuilder ApiOrigination = new StringBuilder();
            ApiOrigination.Append("api originate " + myOriginationValue);
            ApiOrigination.Append("\n");
            ApiOrigination.Append(string.Format("Job-UUID: {0}", Guid.NewGuid().ToString()));
            ApiOrigination.Append("\n\n");

            byte[] bytesPacket = Encoding.ASCII.GetBytes(ApiOrigination.ToString());
            conn1.BeginSend(bytesPacket);
        }

        /// <summary>
        /// Callback given to FreeswitchSocketService. Adding the message raises an Add
        /// notification, which pushes it to every current subscriber of MessageSourceObservable,
        /// including pending awaiters in Start.
        /// </summary>
        public void onBasicMessageEvenHandler(ISocketConnection conn, BasicMessage eventMessage)
        {
            conn1 = conn;
            MessageObservable.Add(eventMessage);
        }

        /// <summary>
        /// Reads the call ID and agent extension from the connection and writes them to the
        /// console. No command is sent on the socket.
        /// </summary>
        public void AnswerCall(CSTAp3XMLEd3.Ed3.AnswerCall o)
        {
            String strChannelID = ((CSTAp3XMLEd3.Ed3.ConnectionID)o.CallToBeAnswered).Choice.Sequence.CallID;
            String strAgentExtension = (((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)o.CallToBeAnswered).Choice.Sequence.DeviceID).Number);
            Console.WriteLine("conn1:{0}  strChannelID:{1}", strAgentExtension, strChannelID);
        }

        /// <summary>
        /// Dispatches on the runtime type of the request and ignores any other type. Exceptions
        /// from the handlers are caught here, and 0 is returned in every case.
        /// </summary>
        public long TranslateAndSendPDU(object objPdu)
        {
            try
            {
                if (objPdu is CSTAp3XMLEd3.Ed3.AnswerCall)
                {
                    AnswerCall(objPdu as CSTAp3XMLEd3.Ed3.AnswerCall);
                }
                else if (objPdu is CSTAp3XMLEd3.Ed3.MakeCall)
                {
                    MakeCall(objPdu as CSTAp3XMLEd3.Ed3.MakeCall);
                }
            }
            catch (Exception q)
            {
            }
            return 0;
        }

        private void OnPlainEvent(BasicMessage message)
        {
            OnChannelCallState(message);
        }

        /// <summary>
        /// Removes every CR and LF, so "ab\r\ncd" becomes "abcd". Null is passed through unchanged.
        /// </summary>
        private static string StripLineBreaks(string value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }
    }
}
