/*
 * Receives call-state notifications from desk phones as WCF web GET operations, keeps track of
 * each phone and its calls in static sorted lists, and turns the notifications into CSTA event
 * PDUs that it raises through the owning CProvider's OnEvent. offkook registers a phone by device
 * name with its ip, and the call handlers later find that registration by the caller's ip to
 * decide which device line an event belongs to. updateHttpConnection keeps one record per
 * device-and-call-id key and remembers the last updated record for each device, which
 * transferfinished reads back. In the other direction, SendYealinkPDU maps CSTA requests such as
 * MakeCall or ClearConnection onto authenticated HTTP GETs to the phone's ip, and SendHTTPPDU
 * sends a URL the caller has already built. MyProvider must be assigned before any event handler
 * runs, because every event is raised through it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Linq;
using System.IO;
using TWS_Logger;
using TWS_Constants;

using CSTAp3XMLEd3;
using CSTAp3XMLEd3.Ed3;
using CSTAp3XMLEd3.PDUS;
using Telvirex.TWS.GenericClass;

using  Telvirex.TWS.Server.CTI;

namespace Telvirex.TWS.Server.CTI
{
    /// <summary>
    /// WCF service contract whose [WebGet] operations are the HTTP entry points. The query-string
    /// parameters bind by name onto the method arguments.
    /// </summary>
    [ServiceContract]
    public class CYealinkProvider
    {
        /// <summary>
        /// Phone registrations keyed by device name and filled by offkook. The list is static, so
        /// every instance of the class shares one registry however many instances the host creates.
        /// The handlers search its values by ip.
        /// </summary>
        static SortedList<string, CHTTPDialog> dicHTTPDialog;
        /// <summary>
        /// Per-call records keyed by getConnectionKey(device, callid). This list is also the lock
        /// object for connection updates and for getCallNumber.
        /// </summary>
        static SortedList<string, CHTTPConnection> dicHTTPConnections;
        /// <summary>
        /// Most recently updated connection for each device, keyed by device name.
        /// updateHttpConnection adds or replaces entries here and transferfinished reads them.
        /// </summary>
        static SortedList<string, CHTTPConnection> dicActiveConnections;
        
        /// <summary>
        /// Owning provider. It supplies the id, PBX type, link address and HTTP credentials, and it
        /// receives every event through OnEvent. If it is not assigned before the web operations
        /// run, the handlers throw inside their try blocks and only log the message.
        /// </summary>
        private CProvider myProvider;
        public CProvider MyProvider
        {
            get { return myProvider; }
            set { myProvider = value; }
        }

        /// <summary>
        /// Creates the three shared lists on the first construction only. The null check on
        /// dicHTTPDialog covers all three because they are created together here.
        /// </summary>
        public CYealinkProvider()
        {
            if (dicHTTPDialog == null)
            {
                dicHTTPDialog = new SortedList<string, CHTTPDialog>();
                dicHTTPConnections = new SortedList<string, CHTTPConnection>();
                dicActiveConnections = new SortedList<string, CHTTPConnection>();
            }
        }

        /// <summary>
        /// Joins device and call id with an underscore: device 201 and call id abc give 201_abc. A
        /// null callid concatenates as empty, giving 201_.
        /// </summary>
        public string getConnectionKey(string device, string callid)
        {
            return device + "_" + callid;
        }

        /// <summary>
        /// Returns the zero-based position of callid among this device's calls, ordered by creation
        /// tick. Example: with calls A, B and C created in that order, callid B gives 1. A callid
        /// that is not in the list gives the full count, 3.
        /// </summary>
        public int getCallNumber(string device, string callid)
        {

            int count=0;
            // Taking the same lock as updateHttpConnection keeps the list from changing while the
            // device's calls are read.
            lock (dicHTTPConnections)
            {
                // ToArray takes a snapshot while the lock is held, so the loop walks a fixed array
                // instead of a live query over the list.
                foreach (string key in dicHTTPConnections.Values.Where(c => c.device == device).OrderBy(c => c.created).Select(c => c.callid).ToArray())
                {
                    if (key == callid)
                        break;

                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Central state update for call records, run under the dicHTTPConnections lock. State
        /// cleared removes the one record for the key, state idle removes every record of the
        /// device, and both return null. Any other state creates the record if needed or reuses the
        /// existing one, overwrites its fields, marks it as the device's active connection and
        /// returns it. Exceptions are swallowed, and the method then returns whatever http held at
        /// that point.
        /// </summary>
        public CHTTPConnection updateHttpConnection(string device, string callid,string remote,EHttpState state)
        {

            CHTTPConnection http = null;
            lock (dicHTTPConnections)
            {
                try
                {
                    if (state == EHttpState.cleared)
                    {
                        string key = getConnectionKey(device, callid);

                        if (dicHTTPConnections.ContainsKey(key) == true)
                        {
                            // Removing an absent key is skipped, so clearing the same call twice
                            // is harmless.
                            dicHTTPConnections.Remove(key);
                        }
                    }
                    else if (state == EHttpState.idle)
                    {
                        // The keys are copied into an array first, because removing from the
                        // SortedList while enumerating its Values would throw.
                        foreach (string key in dicHTTPConnections.Values.Where(c => c.device == device).Select(c => c.key).ToArray())
                        {
                            dicHTTPConnections.Remove(key);
                        }
                    }
                    else
                    {
                        string key = getConnectionKey(device, callid);
                        if (dicHTTPConnections.ContainsKey(key) == false)
                        {
                            http = new CHTTPConnection();
                            // created is stamped only on the first insert, so getCallNumber orders
                            // calls by when they were first seen, not by their latest update.
                            http.created = DateTime.Now.Ticks;
                            dicHTTPConnections.Add(key, http);
                        }
                        else
                        {
                            http = dicHTTPConnections[key];
                        }

                        // Every field except created is overwritten on each update, so a later
                        // notification for the same key replaces remote and state.
                        http.key = key;
                        http.device = device;
                        http.callid = callid;
                        http.remote = remote;
                        http.state = state;
                        http.updated = DateTime.Now.Ticks;

                        // Points the device at this record and replaces any earlier call, so the
                        // most recently updated call wins. The cleared and idle branches leave
                        // this list as it is.
                        if (dicActiveConnections.ContainsKey(device) == false)
                        {
                            dicActiveConnections.Add(device, http);
                        }
                        else
                        {
                            dicActiveConnections[device]=http;
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }

            return http;
        }

        /// <summary>
        /// Extracts the text between the first colon and the next colon or semicolon, but only when
        /// the input contains a semicolon. Example: sip:201@host;tag=x splits into sip:201@host and
        /// tag=x, then on the colon into sip and 201@host, giving 201@host. Input with a semicolon
        /// but no colon before it is returned whole. Input with no semicolon is returned unchanged.
        /// Null or whitespace gives an empty string.
        /// </summary>
        public string telFromTelURI(string telURI)
        {
            if (String.IsNullOrWhiteSpace(telURI) == true)
                return String.Empty;

            string[] elements = telURI.Split("#".ToCharArray());
            string ip = String.Empty;
            string tel = String.Empty;

            string[] arayard = null;
            string telOut = String.Empty;

            arayard = telURI.Split(";".ToCharArray());
            if (arayard.Length > 1)
            {
                string[] arayardtel = arayard[0].Split(":".ToCharArray());
                if (arayardtel.Length > 1)
                    telOut = arayardtel[1];
                else
                    telOut = telURI;
                return telOut;
            }
            return telURI;
        }

        // Helper method
        public string getDeviceByIp(string ip)
        {
            // Returns the device of the first registration whose ip equals the argument, in
            // device-name key order. Returns null when no registration matches or the scan throws.
            try
            {
                foreach (CHTTPDialog http in dicHTTPDialog.Values)
                {
                    if (http.ip == ip)
                    {
                        return http.device;
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// Handles a ringing incoming call. It resolves the device line, records the call as
        /// incomming and raises a DeliveredEvent in which the phone is the alerting and called
        /// device and remote is the caller.
        /// </summary>
        [WebGet]
        [OperationContract]
        public void incommingcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("Got HTTP INVITE ({0}:{1}) Call-ID:({2}) To:({3}) From:({4})", device, ip, callid, local, remote);

            try
            {
                // Device-line resolution shared by the call handlers: start from the parsed local
                // URI, then prefer the device name of a registration with the same ip. The ip
                // match wins even when the two names differ. Without a match, the handler carries
                // on with the parsed value after a trace line.
                string deviceLine = telFromTelURI(local);
                CHTTPDialog dialog = dicHTTPDialog.Values.Where(d => d.ip == ip).FirstOrDefault();
                if (dialog == null)
                {
                    ClTrace.WriteLine("Could not found active dial");
                }
                if (dialog != null)
                    deviceLine = dialog.device; 
                CHTTPConnection http = updateHttpConnection(deviceLine, callid, remote, EHttpState.incomming);

                // Each handler builds a new EventPDU and fills only the event branch it raises.
                CSTAp3XMLEd3.PDUS.EventPDU response = new CSTAp3XMLEd3.PDUS.EventPDU();
                response.DeliveredEvent.MonitorCrossRefID = deviceLine;
                response.DeliveredEvent.Connection.Choice.Sequence.CallID = callid;
                response.DeliveredEvent.Connection.Choice.DeviceID.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.DeliveredEvent.Connection.Choice.DeviceID.Number = deviceLine;
                response.DeliveredEvent.AlertingDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.DeliveredEvent.AlertingDevice.Choice.DeviceIdentifier.Number = deviceLine;
                response.DeliveredEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.DeliveredEvent.CallingDevice.Choice.DeviceIdentifier.Number = remote;
                response.DeliveredEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.DeliveredEvent.CalledDevice.Choice.DeviceIdentifier.Number = deviceLine;
                response.DeliveredEvent.LastRedirectionDevice.Choice.NotKnown.Empty = null;
                response.DeliveredEvent.LocalConnectionInfo = LOCAL_CONNECTION_STATE_CHOICE.connected;
                response.DeliveredEvent.Cause = LOCAL_CALL_STATE_CAUSE_CHOICE.normal;

                // The device argument passed to ProviderEventArgs is the parsed local value, not
                // deviceLine. It can therefore differ from MonitorCrossRefID when a registration
                // was found by ip.
                ProviderEventArgs provficheE = new ProviderEventArgs(this.myProvider.m_Id, myProvider.m_pbxType, this.myProvider.m_pbxLink.Ip, telFromTelURI(local), 0, response);
                this.myProvider.OnEvent(provficheE);
            }
            catch (Exception ex)
            {
                // Any failure, including an unassigned provider, is logged by message only, and
                // the HTTP operation still returns normally.
                ClTrace.WriteLine(ex.Message);

            }
        }
        /// <summary>
        /// Reports a call placed from the phone as two events, in order: an OriginatedEvent first,
        /// then a DeliveredEvent in which remote is the alerting and called party. The call record
        /// is stored as outgoing before either event is raised.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void outgoingcall(string device, string ip, string callid, string local, string remote)
        {

            ClTrace.WriteLine("Got HTTP INVITE ({0}:{1}) Call-ID:({2}) To:({3}) From:({4})", device, ip, callid, local, remote);

            try
            {
                string deviceLine = telFromTelURI(local);
                CHTTPDialog dialog = dicHTTPDialog.Values.Where(d => d.ip == ip).FirstOrDefault();
                if (dialog == null)
                {
                    ClTrace.WriteLine("Could not found active dial");
                }
                if (dialog != null)
                    deviceLine = dialog.device; 


                CHTTPConnection http = updateHttpConnection(deviceLine, callid, remote, EHttpState.outgoing);

                CSTAp3XMLEd3.PDUS.EventPDU response = new CSTAp3XMLEd3.PDUS.EventPDU();
                response.OriginatedEvent.MonitorCrossRefID = deviceLine;
                response.OriginatedEvent.OriginatedConnection.Choice.Sequence.CallID = callid;
                response.OriginatedEvent.OriginatedConnection.Choice.DeviceID.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.OriginatedEvent.OriginatedConnection.Choice.DeviceID.Number = deviceLine;
                // OriginatingDevice is given the remote number, while CallingDevice below is the
                // phone's line.
                response.OriginatedEvent.OriginatingDevice.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.OriginatedEvent.OriginatingDevice.Number = remote;
                response.OriginatedEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.OriginatedEvent.CallingDevice.Choice.DeviceIdentifier.Number = deviceLine;
                response.OriginatedEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.OriginatedEvent.CalledDevice.Choice.DeviceIdentifier.Number = remote;
                response.OriginatedEvent.LocalConnectionInfo = LOCAL_CONNECTION_STATE_CHOICE.connected;
                response.OriginatedEvent.Cause = LOCAL_CALL_STATE_CAUSE_CHOICE.normal;
                
                ProviderEventArgs provficheE = new ProviderEventArgs(this.myProvider.m_Id, myProvider.m_pbxType, this.myProvider.m_pbxLink.Ip, telFromTelURI(local), 0, response);
                this.myProvider.OnEvent(provficheE);

                // A new PDU is built for the second event instead of reusing the first one, which
                // has already been handed to OnEvent.
                response = new CSTAp3XMLEd3.PDUS.EventPDU();
                response.DeliveredEvent.MonitorCrossRefID = deviceLine;
                response.DeliveredEvent.Connection.Choice.Sequence.CallID = callid;
                response.DeliveredEvent.Connection.Choice.DeviceID.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.DeliveredEvent.Connection.Choice.DeviceID.Number = deviceLine;
                response.DeliveredEvent.AlertingDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.DeliveredEvent.AlertingDevice.Choice.DeviceIdentifier.Number = remote;
                response.DeliveredEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.DeliveredEvent.CallingDevice.Choice.DeviceIdentifier.Number = deviceLine;
                response.DeliveredEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.DeliveredEvent.CalledDevice.Choice.DeviceIdentifier.Number = remote;
                response.DeliveredEvent.LastRedirectionDevice.Choice.NotKnown.Empty = null;
                response.DeliveredEvent.LocalConnectionInfo = LOCAL_CONNECTION_STATE_CHOICE.connected;
                response.DeliveredEvent.Cause = LOCAL_CALL_STATE_CAUSE_CHOICE.normal;

                provficheE = new ProviderEventArgs(this.myProvider.m_Id, myProvider.m_pbxType, this.myProvider.m_pbxLink.Ip, telFromTelURI(local), 0, response);
                this.myProvider.OnEvent(provficheE);
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Clears a call that rang without being answered. It drops the call's record and raises a
        /// ConnectionClearedEvent with a null local state and the normalClearing cause. rejectcall
        /// also reaches this method.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void missedcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("Got HTTP INVITE ({0}:{1}) Call-ID:({2}) To:({3}) From:({4})", device, ip, callid, local, remote);

            try
            {
                string deviceLine = telFromTelURI(local);
                CHTTPDialog dialog = dicHTTPDialog.Values.Where(d => d.ip == ip).FirstOrDefault();
                if (dialog == null)
                {
                    ClTrace.WriteLine("Could not found active dial");
                }
                if (dialog != null)
                    deviceLine = dialog.device; 


                string key = getConnectionKey(deviceLine, callid);
                if (dicHTTPConnections.ContainsKey(key) == true)
                {
                    dicHTTPConnections.Remove(key);
                }

                // With state cleared, updateHttpConnection returns null and does not touch
                // dicActiveConnections, so the device's active entry can still refer to this call
                // afterwards.
                CHTTPConnection http = updateHttpConnection(deviceLine, callid, remote, EHttpState.cleared);

                CSTAp3XMLEd3.PDUS.EventPDU response = new CSTAp3XMLEd3.PDUS.EventPDU();
                response.ConnectionClearedEvent.MonitorCrossRefID = deviceLine;
                response.ConnectionClearedEvent.DroppedConnection.Choice.Sequence.CallID = callid;
                response.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.Number = deviceLine;
                response.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.Number = deviceLine;
                response.ConnectionClearedEvent.LocalConnectionInfo = LOCAL_CONNECTION_STATE_CHOICE.@null;
                response.ConnectionClearedEvent.Cause = LOCAL_CALL_STATE_CAUSE_CHOICE.normalClearing;

                ProviderEventArgs provficheE = new ProviderEventArgs(this.myProvider.m_Id, myProvider.m_pbxType, this.myProvider.m_pbxLink.Ip, telFromTelURI(local), 0, response);
                this.myProvider.OnEvent(provficheE);
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Same clearing path as missedcall, for a call that ended. transferfinished also calls it
        /// with the stored call id and remote of the device's active connection.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void terminatedcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("Got HTTP INVITE ({0}:{1}) Call-ID:({2}) To:({3}) From:({4})", device, ip, callid, local, remote);
            try
            {
                string deviceLine = telFromTelURI(local);
                CHTTPDialog dialog = dicHTTPDialog.Values.Where(d => d.ip == ip).FirstOrDefault();
                if (dialog == null)
                {
                    ClTrace.WriteLine("Could not found active dial");
                }
                if (dialog != null)
                    deviceLine = dialog.device; 

                string key = getConnectionKey(deviceLine, callid);
                if (dicHTTPConnections.ContainsKey(key) == true)
                {
                    dicHTTPConnections.Remove(key);
                }

                CHTTPConnection http = updateHttpConnection(deviceLine, callid, remote, EHttpState.cleared);

                CSTAp3XMLEd3.PDUS.EventPDU response = new CSTAp3XMLEd3.PDUS.EventPDU();
                response.ConnectionClearedEvent.MonitorCrossRefID = deviceLine;
                response.ConnectionClearedEvent.DroppedConnection.Choice.Sequence.CallID = callid;
                response.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.Number = deviceLine;
                response.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.Number = deviceLine;
                response.ConnectionClearedEvent.LocalConnectionInfo = LOCAL_CONNECTION_STATE_CHOICE.@null;
                response.ConnectionClearedEvent.Cause = LOCAL_CALL_STATE_CAUSE_CHOICE.normalClearing;

                ProviderEventArgs provficheE = new ProviderEventArgs(this.myProvider.m_Id, myProvider.m_pbxType, this.myProvider.m_pbxLink.Ip, telFromTelURI(local), 0, response);
                this.myProvider.OnEvent(provficheE);
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Raises an EstablishedEvent, with direction deciding the roles. Only the exact string
        /// outbound makes remote the answering and called device and the phone the caller. Any
        /// other value, including null or a different letter case, is treated as inbound with the
        /// roles reversed.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void establishedcall(string device, string ip, string callid, string local, string remote, string direction)
        {
            // The format string places argument 4 (remote) before argument 3 (local), so the trace
            // reads From remote To local.
            ClTrace.WriteLine("Got HTTP INVITE ({0}:{1}) Call-ID:({2}) From:({4}) To:({3}) Direction:({5})", device, ip, callid, local, remote, direction);

            try
            {

                string deviceLine = telFromTelURI(local);
                CHTTPDialog dialog = dicHTTPDialog.Values.Where(d => d.ip == ip).FirstOrDefault();
                if (dialog == null)
                {
                    ClTrace.WriteLine("Could not found active dial");
                }
                if (dialog != null)
                    deviceLine = dialog.device; 

                // unholdcall also sets the established state, so this state covers both a newly
                // answered call and a retrieved one.
                CHTTPConnection http = updateHttpConnection(deviceLine, callid,remote,EHttpState.established);
                
                CSTAp3XMLEd3.PDUS.EventPDU response = new CSTAp3XMLEd3.PDUS.EventPDU();
                response.EstablishedEvent.MonitorCrossRefID = deviceLine;
                response.EstablishedEvent.EstablishedConnection.Choice.Sequence.CallID = callid;
                response.EstablishedEvent.EstablishedConnection.Choice.DeviceID.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.EstablishedEvent.EstablishedConnection.Choice.DeviceID.Number = deviceLine;
                if (direction != "outbound")
                {
                    response.EstablishedEvent.AnsweringDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                    response.EstablishedEvent.AnsweringDevice.Choice.DeviceIdentifier.Number = deviceLine;
                    response.EstablishedEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                    response.EstablishedEvent.CallingDevice.Choice.DeviceIdentifier.Number = remote;
                    response.EstablishedEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                    response.EstablishedEvent.CalledDevice.Choice.DeviceIdentifier.Number = deviceLine;
                }
                else
                {
                    response.EstablishedEvent.AnsweringDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                    response.EstablishedEvent.AnsweringDevice.Choice.DeviceIdentifier.Number = remote;
                    response.EstablishedEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                    response.EstablishedEvent.CallingDevice.Choice.DeviceIdentifier.Number = deviceLine;
                    response.EstablishedEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                    response.EstablishedEvent.CalledDevice.Choice.DeviceIdentifier.Number = remote;
                }
                response.EstablishedEvent.LastRedirectionDevice.Choice.NotKnown.Empty = null;
                response.EstablishedEvent.LocalConnectionInfo = LOCAL_CONNECTION_STATE_CHOICE.connected;
                response.EstablishedEvent.Cause = LOCAL_CALL_STATE_CAUSE_CHOICE.normal;
                ProviderEventArgs provficheE = new ProviderEventArgs(this.myProvider.m_Id, myProvider.m_pbxType, this.myProvider.m_pbxLink.Ip, telFromTelURI(local), 0, response);
                this.myProvider.OnEvent(provficheE);
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }

        }
        /// <summary>
        /// Marks the call as held and raises a HeldEvent in which the phone is the holding device
        /// and the connection state is held.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void holdcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("Got HTTP INVITE ({0}:{1}) Call-ID:({2}) To:({3}) From:({4})", device, ip, callid, local, remote);
            
            try
            {
                string deviceLine = telFromTelURI(local);
                CHTTPDialog dialog = dicHTTPDialog.Values.Where(d => d.ip == ip).FirstOrDefault();
                if (dialog == null)
                {
                    ClTrace.WriteLine("Could not found active dial");
                }
                if (dialog != null)
                    deviceLine = dialog.device; 


                CHTTPConnection http = updateHttpConnection(deviceLine, callid, remote, EHttpState.hold);

                CSTAp3XMLEd3.PDUS.EventPDU response = new CSTAp3XMLEd3.PDUS.EventPDU();
                response.HeldEvent.MonitorCrossRefID = deviceLine;
                response.HeldEvent.HeldConnection.Choice.Sequence.CallID = callid;
                response.HeldEvent.HeldConnection.Choice.DeviceID.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.HeldEvent.HeldConnection.Choice.DeviceID.Number = deviceLine;
                response.HeldEvent.HoldingDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.HeldEvent.HoldingDevice.Choice.DeviceIdentifier.Number = deviceLine;
                // The held connection state is what separates this event from the connected state
                // that the other call events report.
                response.HeldEvent.LocalConnectionInfo = LOCAL_CONNECTION_STATE_CHOICE.held;
                response.HeldEvent.Cause = LOCAL_CALL_STATE_CAUSE_CHOICE.normal;

                ProviderEventArgs provficheE = new ProviderEventArgs(this.myProvider.m_Id, myProvider.m_pbxType, this.myProvider.m_pbxLink.Ip, telFromTelURI(local), 0, response);
                this.myProvider.OnEvent(provficheE);
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Returns the call record to established and raises a RetrievedEvent in which the phone is
        /// the retrieving device and the state is connected again.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void unholdcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("Got HTTP INVITE ({0}:{1}) Call-ID:({2}) To:({3}) From:({4})", device, ip, callid, local, remote);
            try
            {
                string deviceLine = telFromTelURI(local);
                CHTTPDialog dialog = dicHTTPDialog.Values.Where(d => d.ip == ip).FirstOrDefault();
                if (dialog == null)
                {
                    ClTrace.WriteLine("Could not found active dial");
                }
                if (dialog != null)
                    deviceLine = dialog.device; 

                CHTTPConnection http = updateHttpConnection(deviceLine, callid, remote, EHttpState.established);

                CSTAp3XMLEd3.PDUS.EventPDU response = new CSTAp3XMLEd3.PDUS.EventPDU();
                response.RetrievedEvent.MonitorCrossRefID = deviceLine;
                response.RetrievedEvent.RetrievedConnection.Choice.Sequence.CallID = callid;
                response.RetrievedEvent.RetrievedConnection.Choice.DeviceID.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.RetrievedEvent.RetrievedConnection.Choice.DeviceID.Number = deviceLine;
                response.RetrievedEvent.RetrievingDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                response.RetrievedEvent.RetrievingDevice.Choice.DeviceIdentifier.Number = deviceLine;
                response.RetrievedEvent.LocalConnectionInfo = LOCAL_CONNECTION_STATE_CHOICE.connected;
                response.RetrievedEvent.Cause = LOCAL_CALL_STATE_CAUSE_CHOICE.normal;
                
                ProviderEventArgs provficheE = new ProviderEventArgs(this.myProvider.m_Id, myProvider.m_pbxType, this.myProvider.m_pbxLink.Ip, telFromTelURI(local), 0, response);
                this.myProvider.OnEvent(provficheE);
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Writes to the console only. It neither updates a call record nor raises an event.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void answsercall(string device, string ip, string callid, string local, string remote)
        {
            Console.WriteLine("{0}({1}) Callid:{2} N° {3} answer", device, ip, callid, remote);
        }
        /// <summary>
        /// Registers a phone under its device name, or refreshes an existing registration with the
        /// latest ip, model and firmware. A phone that changes ip keeps its entry because the key
        /// is the device name. Two device names reporting the same ip both remain, and ip lookups
        /// return the first one in device-name order.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void offkook(string device, string ip, string model, string firmware)
        {
            ClTrace.WriteLine("Device:{0} Ip:{1} Model:{2} Firmware:{3}", device, ip, model, firmware);

            CHTTPDialog http = null;

            // ContainsKey followed by Add is not under any lock, so two simultaneous registrations
            // of a new device can both reach Add and the second throws.
            if (dicHTTPDialog.ContainsKey(device) == false)
            {
                ClTrace.WriteLine("Device:{0} Ip:{1} Add Http connection", device, ip);

                http = new CHTTPDialog();
                http.device = device;
                http.ip = ip;
                http.model = model;
                http.firmware = firmware;
                dicHTTPDialog.Add(device, http);
                // A new registration is complete at this point. The code below only refreshes an
                // existing entry.
                return;
            }

            http = dicHTTPDialog[device];
            http.device = device;
            http.ip = ip;
            http.model = model;
            http.firmware = firmware;                        
        }
        /// <summary>
        /// Only traced. Registrations and call records are left as they are.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void onkook(string ip)
        {
            ClTrace.WriteLine("Device:{0} On hook", ip);
        }

        /// <summary>
        /// Transfer, blind transfer, attended transfer and forward notifications are only traced.
        /// No call record changes and no event is raised.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void transfercall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("Got HTTP INVITE ({0}:{1}) Call-ID:({2}) From:({3})", device, ip, callid, remote);
        }
        [OperationContract]
        [WebGet]
        public void blindtransfer(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("Got HTTP INVITE ({0}:{1}) Call-ID:({2}) From:({3})", device, ip, callid, remote);
        }
        [OperationContract]
        [WebGet]
        public void attendedtransfer(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("Got HTTP INVITE ({0}:{1}) Call-ID:({2}) From:({3})", device, ip, callid, remote);
        }
        [OperationContract]
        [WebGet]
        public void forwardcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("Got HTTP INVITE ({0}:{1}) Call-ID:({2}) From:({3})", device, ip, callid, remote);
        }

        /// <summary>
        /// Handled as a missed call, so a rejected ring produces the same record removal and
        /// ConnectionClearedEvent.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void rejectcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("Got HTTP INVITE ({0}:{1}) Call-ID:({2}) From:({3})", device, ip, callid, remote);

            this.missedcall(device, ip, callid, local, remote);            
        }
        
        /// <summary>
        /// Ends the device's last active call after a transfer. The call to clear is the device's
        /// entry in dicActiveConnections, with its stored call id and remote, not the callid
        /// carried by the request.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void transferfinished(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("Yealink:Got HTTP INVITE ({0}:{1}) Call-ID:({2}) From:({3})", device, ip, callid, remote);
            
            string deviceLine = telFromTelURI(local);
            CHTTPDialog dialog = dicHTTPDialog.Values.Where(d => d.ip == ip).FirstOrDefault();
            if (dialog == null)
            {
                ClTrace.WriteLine("Could not found active dial");
                // Without a registration for the ip, nothing is cleared and no event is raised.
                // The other handlers fall back to the parsed local value instead.
                return;
            }
            deviceLine = dialog.device;

            // terminatedcall takes this same lock again through updateHttpConnection. C# locks are
            // reentrant on the same thread, so the nested lock does not deadlock.
            lock (dicHTTPConnections)
            {
                CHTTPConnection connection = null;

                if (dicActiveConnections.ContainsKey(deviceLine))
                {
                    connection = dicActiveConnections[deviceLine];

                    // terminatedcall resolves the device line again from ip, and its remote
                    // argument is the remote stored on the active connection.
                    terminatedcall(deviceLine, ip, connection.callid, local, connection.remote);

                }

            }

        }
        /// <summary>
        /// Only traced. The call record keeps whatever state it already had.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void transferfailed(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("Got HTTP INVITE ({0}:{1}) Call-ID:({2}) From:({3})", device, ip, callid, remote);
        }
        
        // Idle Events
        [OperationContract]
        [WebGet]
        public void idlebusy(string ip)
        {
        }
        /// <summary>
        /// Handles the phone going idle. It removes every call record of the phone's device and
        /// then raises a single ConnectionClearedEvent with call id "0", however many records were
        /// removed, including none.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void busyidle(string ip)
        {
            ClTrace.WriteLine("Device:{0} Idle", ip);

            try
            {
                // The device found here is overwritten on the following lines by the dialog's
                // device, which comes from the same first-match search by ip. If no registration
                // matches, reading dialog.device throws and the catch logs the message, so no
                // event is raised.
                string device = getDeviceByIp(ip);
                CHTTPDialog dialog = dicHTTPDialog.Values.Where(d => d.ip == ip).FirstOrDefault();
                if (dialog == null)
                {
                    ClTrace.WriteLine("Could not found active dial");
                }
                device = dialog.device;
                if (device != null)
                {

                    // The idle state ignores callid and remote, so nulls are passed.
                    updateHttpConnection(device, null, null, EHttpState.idle);

                    CSTAp3XMLEd3.PDUS.EventPDU response = new CSTAp3XMLEd3.PDUS.EventPDU();
                    response.ConnectionClearedEvent.MonitorCrossRefID = device;
                    response.ConnectionClearedEvent.DroppedConnection.Choice.Sequence.CallID = "0";
                    response.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.TypeOfNumber = TYPE_OF_NUMBER.locn;
                    response.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.Number = device;
                    response.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                    response.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.Number = device;
                    response.ConnectionClearedEvent.LocalConnectionInfo = LOCAL_CONNECTION_STATE_CHOICE.@null;
                    response.ConnectionClearedEvent.Cause = LOCAL_CALL_STATE_CAUSE_CHOICE.normalClearing;

                    // This handler passes the device name itself to ProviderEventArgs, because
                    // there is no local URI to parse.
                    ProviderEventArgs provficheE = new ProviderEventArgs(this.myProvider.m_Id, myProvider.m_pbxType, this.myProvider.m_pbxLink.Ip, device, 0, response);
                    this.myProvider.OnEvent(provficheE);
                }

            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }
        }


        // Logs
        [OperationContract]
        [WebGet]
        public void method(string name)
        {
            Console.WriteLine("Method call {0}", name);
        }

        /// <summary>
        /// Returns the registered ip for the device. When the device has not registered through
        /// offkook, it writes a trace line and returns null.
        /// </summary>
        public string getMyHTTPAddress(string device)
        {
            if (dicHTTPDialog.ContainsKey(device) == false)
            {
                ClTrace.WriteLine("Device:{0} not found HTTP connection", device);

                return null;
            }

            return dicHTTPDialog[device].ip;
        }
        /// <summary>
        /// Returns the registration's version field, or 0 for an unknown device. offkook does not
        /// assign version.
        /// </summary>
        public int getMyVersion(string device)
        {

            if (dicHTTPDialog.ContainsKey(device) == false)
            {
                ClTrace.WriteLine("Device:{0} not found HTTP connection", device);
                return 0;
            }

            return dicHTTPDialog[device].version;
        }
        /// <summary>
        /// Translates an outgoing CSTA request into an HTTP GET against the registered phone's ip.
        /// Returns -1 when the device has no registration and 0 otherwise. The 0 result also covers
        /// request types with no branch, which send nothing, and failed requests, whose exceptions
        /// go to CLogger.Error.
        /// </summary>
        public Int64 SendYealinkPDU(string device, object objPdu)
        {
            if (dicHTTPDialog.ContainsKey(device) == false)
            {
                ClTrace.WriteLine("Device:{0} not found HTTP connection", device);
                return -1;
            }

            CHTTPDialog dialog = dicHTTPDialog[device];

            try
            {
                if (objPdu is CSTAp3XMLEd3.Ed3.MakeCall)
                {
                    // MakeCall appends the called number to the key query parameter as it stands,
                    // so for number 201 the URL ends in servlet?key=201.
                    string number = (objPdu as CSTAp3XMLEd3.Ed3.MakeCall).CalledDirectoryNumber.Number;
                    // Make call

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(@"http://{ip}/servlet?key=".Replace("{ip}", dialog.ip) + number);
                    request.Method = "GET";

                    // Every branch authenticates with the provider link's username and password,
                    // not with per-phone credentials.
                    request.Credentials = new NetworkCredential(myProvider.m_pbxLink.Username, myProvider.m_pbxLink.Password);

                    ClTrace.WriteLine(@"Send Call {0} to :{1}", device, number);

                    // GetResponse throws a WebException on a network error or an error status. The
                    // catch handles it and the method still returns 0.
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    Stream objResStream = response.GetResponseStream();
                    StreamReader objSR = new StreamReader(objResStream);
                    string result = objSR.ReadToEnd();
                }
                else if (objPdu is CSTAp3XMLEd3.Ed3.ClearConnection)
                {
                    // Send Hook
                    CSTAp3XMLEd3.Ed3.ClearConnection clear = (objPdu as CSTAp3XMLEd3.Ed3.ClearConnection);

                   

                    // The busyidle command URL carries no call id. The CSTA call id is used only
                    // in the trace lines and in the event raised below.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(@"http://{ip}/servlet?command=busyidle".Replace("{ip}", dialog.ip));
                    request.Method = "GET";

                    request.Credentials = new NetworkCredential(myProvider.m_pbxLink.Username, myProvider.m_pbxLink.Password);

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    ClTrace.WriteLine("{0} Clear call {1}", device, clear.ConnectionToBeCleared.Choice.Sequence.CallID);

                    Stream objResStream = response.GetResponseStream();
                    StreamReader objSR = new StreamReader(objResStream);
                    string result = objSR.ReadToEnd();

                    ClTrace.WriteLine("{0} Clear call success:{1}", device, clear.ConnectionToBeCleared.Choice.Sequence.CallID);

                    // Once the HTTP call has returned, a ConnectionClearedEvent is raised here
                    // directly from the request's device number and call id, without waiting for a
                    // notification from the phone. An exception earlier in this branch skips the
                    // event.
                    string deviceLine = clear.ConnectionToBeCleared.Choice.Sequence.DeviceID.Number;

                    CSTAp3XMLEd3.PDUS.EventPDU response2 = new CSTAp3XMLEd3.PDUS.EventPDU();
                    response2.ConnectionClearedEvent.MonitorCrossRefID = deviceLine;
                    response2.ConnectionClearedEvent.DroppedConnection.Choice.Sequence.CallID = clear.ConnectionToBeCleared.Choice.Sequence.CallID;
                    response2.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.TypeOfNumber = TYPE_OF_NUMBER.locn;
                    response2.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.Number = deviceLine;
                    response2.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.TypeOfNumber = TYPE_OF_NUMBER.locn;
                    response2.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.Number = deviceLine;
                    response2.ConnectionClearedEvent.LocalConnectionInfo = LOCAL_CONNECTION_STATE_CHOICE.@null;
                    response2.ConnectionClearedEvent.Cause = LOCAL_CALL_STATE_CAUSE_CHOICE.normalClearing;

                    ProviderEventArgs provficheE = new ProviderEventArgs(this.myProvider.m_Id, myProvider.m_pbxType, this.myProvider.m_pbxLink.Ip, deviceLine, 0, response2);
                    this.myProvider.OnEvent(provficheE);


                }
                else if (objPdu is CSTAp3XMLEd3.Ed3.HoldCall)
                {
                    // Hold

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(@"http://{ip}/servlet?line=1&action=hold".Replace("{ip}", dialog.ip));
                    request.Method = "GET";

                    request.Credentials = new NetworkCredential(myProvider.m_pbxLink.Username, myProvider.m_pbxLink.Password);

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    Stream objResStream = response.GetResponseStream();
                    StreamReader objSR = new StreamReader(objResStream);
                    string result = objSR.ReadToEnd();
                }
                else if (objPdu is CSTAp3XMLEd3.Ed3.RetrieveCall)
                {
                    // Retrieve

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(@"http://{ip}/servlet?line=1&action=hold".Replace("{ip}", dialog.ip));
                    // Issues the line=1 hold action request to the phone.
                    request.Method = "GET";

                    request.Credentials = new NetworkCredential(myProvider.m_pbxLink.Username, myProvider.m_pbxLink.Password);

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    Stream objResStream = response.GetResponseStream();
                    StreamReader objSR = new StreamReader(objResStream);
                    string result = objSR.ReadToEnd();
                }
                else if (objPdu is CSTAp3XMLEd3.Ed3.AnswerCall)
                {
                    // Answer call

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(@"http://{ip}/servlet?action=answercall".Replace("{ip}", dialog.ip));
                    // The answer request names no line and no call id.
                    request.Method = "GET";

                    request.Credentials = new NetworkCredential(myProvider.m_pbxLink.Username, myProvider.m_pbxLink.Password);

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    Stream objResStream = response.GetResponseStream();
                    StreamReader objSR = new StreamReader(objResStream);
                    string result = objSR.ReadToEnd();
                }

            }
            catch (Exception ex)
            {
                CLogger.Error(ex,true);
            }
            return 0;
        }
        /// <summary>
        /// Sends objPdu as a ready-made URL using credentials supplied by the caller. The device
        /// must be registered, although the URL does not have to point at the device's ip. Returns
        /// -1 only for an unregistered device and 0 otherwise.
        /// </summary>
        public Int64 SendHTTPPDU(string device, object objPdu,string user,string password)
        {
            if (dicHTTPDialog.ContainsKey(device) == false)
            {
                ClTrace.WriteLine("Device:{0} not found HTTP connection", device);
                return -1;
            }

            CHTTPDialog dialog = dicHTTPDialog[device];

            try
            {
                // A non-string objPdu becomes null through the as cast, so WebRequest.Create
                // throws, the error is logged and the method still returns 0.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create((objPdu as string));
                request.Method = "GET";

                request.Credentials = new NetworkCredential(user, password);

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                Stream objResStream = response.GetResponseStream();
                StreamReader objSR = new StreamReader(objResStream);
                string result = objSR.ReadToEnd();
            }
            catch (Exception ex)
            {
                CLogger.Error(ex, true);
            }
            return 0;
        }

    }
}
