/*
 * Receives phone call notifications as HTTP GET operations and turns them into CSTA event PDUs
 * that are raised through MyProvider.OnEvent. Each call handler first reduces the local party to a
 * number with telFromTelURI, then records the call state with updateHttpConnection, then fills one
 * or two PDUs and hands them to the provider. Call state lives in static sorted lists shared by
 * every instance, so it survives if the host creates a new instance per request. offkook registers
 * a device and its IP, which busyidle and the AGENT helpers later look up. MyProvider must be set
 * before any event-raising handler runs; otherwise the handler only traces the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;


using TWS_Logger;
using TWS_Database;
using TWS_Constants;
using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.Server.CTI
{
    /// <summary>
    /// Service class whose operations are exposed as web GET endpoints; query parameters map to
    /// method arguments by name.
    /// </summary>
    [ServiceContract]
    public class CAastraPhoneProvider
    {
        // attributes
        static SortedList<string,CHTTPDialog> m_deviceDictionary;
        /// <summary>
        /// Open calls keyed by getConnectionKey ("number~callid"); static, so every instance sees
        /// the same table, and it also serves as the lock object for connection and last-updated
        /// changes.
        /// </summary>
        static SortedList<string,CHTTPConnection> m_connectionDictionary;
        /// <summary>
        /// Most recently updated connection per device number; cleared and idle updates do not
        /// remove entries here, so an entry can point at a call already removed from
        /// m_connectionDictionary.
        /// </summary>
        static SortedList<string, CHTTPConnection> m_lastUpdatedDictionary;
        /// <summary>
        /// Provider that receives the generated events and supplies its id, PBX type and link IP
        /// for every ProviderEventArgs.
        /// </summary>
        CProvider m_myProvider;
        public CProvider MyProvider { get => m_myProvider; set => m_myProvider = value; }
        #region constructeur
        /// <summary>
        /// Creates the shared lists only on first construction, so later instances reuse the same
        /// call and device state.
        /// </summary>
        public CAastraPhoneProvider()
            : base()
        {
            // Only m_deviceDictionary is tested because all three lists are created together in
            // this block.
            if (m_deviceDictionary == null)
            {
                m_deviceDictionary = new SortedList<string, CHTTPDialog>();
                m_connectionDictionary = new SortedList<string, CHTTPConnection>();
                m_lastUpdatedDictionary = new SortedList<string, CHTTPConnection>();
            }
        }
        #endregion
        #region functions
        /// <summary>
        /// Builds the connection key, e.g. device "201" and callid "17" give "201~17"; a null
        /// callid just contributes an empty string.
        /// </summary>
        public String getConnectionKey(String device, string callid)
        {
            return device + "~" + callid;
        }
        /// <summary>
        /// Returns the zero-based position of callid among the device's open calls, ordered by
        /// creation time. Example: calls A, B, C created in that order for "201" give 1 for B. If
        /// callid is not found, the result equals the number of open calls, e.g. 3.
        /// </summary>
        public int getCallNumber(String device, string callid)
        {
            int callnumber = 0;
            // Locked because the handlers add and remove connections from other request threads.
            lock (m_connectionDictionary)
            {
                // Snapshot of the device's call ids, taken in creation order, so the loop below
                // counts positions against a stable array.
                string[] callids = m_connectionDictionary.Values.Where(c => c.device == device)
                            .OrderBy(c => c.created)
                            .Select(c => c.callid)
                            .ToArray();
                foreach (string c in callids)
                {
                    if (c == callid)
                        break;
                    callnumber++;
                }
            }
            return callnumber;
        }
        /// <summary>
        /// Applies one state change to the connection table. cleared removes a single call, idle
        /// removes every call of the device, and any other state creates or refreshes the call.
        /// Returns the connection for create/refresh; returns null for cleared, idle, or when an
        /// exception is swallowed.
        /// </summary>
        public CHTTPConnection updateHttpConnection(String device, string callid, string remote, EHttpState state)
        {
            CHTTPConnection connection = null;
            lock (m_connectionDictionary)
            {
                try
                {
                    // Clearing a call that is not in the table is a no-op, so repeated clear
                    // notifications are harmless.
                    if (state == EHttpState.cleared)
                    {
                        string k = getConnectionKey(device, callid);
                        if (m_connectionDictionary.ContainsKey(k)) m_connectionDictionary.Remove(k);
                    }
                    else if (state == EHttpState.idle)
                    {
                        // Keys are copied to an array first because removing from the SortedList
                        // while enumerating its Values would throw InvalidOperationException.
                        string[] connections = m_connectionDictionary.Values.Where(c => c.device == device)
                                        .Select(c => c.key)
                                        .ToArray();
                        foreach (string k in connections)
                        {
                            m_connectionDictionary.Remove(k);
                        }
                    }
                    else
                    {
                        // A connection is created only on first sight of the key, so created keeps
                        // the first notification time and getCallNumber ordering does not change
                        // on later updates such as hold or unhold.
                        string k = getConnectionKey(device, callid);
                        if (!m_connectionDictionary.ContainsKey(k))
                        {
                            connection = new CHTTPConnection();
                            connection.created = DateTime.Now.Ticks;
                            m_connectionDictionary.Add(k, connection);
                        }
                        else
                        {
                            connection = m_connectionDictionary[k];
                        }
                        // All descriptive fields are rewritten on every update, so remote and
                        // state always reflect the latest notification for this call.
                        connection.key = k;
                        connection.device = device;
                        connection.callid = callid;
                        connection.remote = remote;
                        connection.state = state;
                        connection.updated = DateTime.Now.Ticks;
                        // Remembers this call as the device's most recent one; transferfinished
                        // relies on it to find which call to terminate.
                        if (!m_lastUpdatedDictionary.ContainsKey(device))
                            m_lastUpdatedDictionary.Add(device, connection);
                        else
                            m_lastUpdatedDictionary[device] = connection;
                    }
                }
                catch (Exception)
                {

                }
            }
            return connection;
        }
        /// <summary>
        /// Extracts a number from a tel-style URI. Null or blank gives "". With a ';', the part
        /// before it is split on '=' and the text after the first '=' is taken, e.g.
        /// "num=201;tag=x" gives "201"; if that part has no '=', the whole input is returned, e.g.
        /// "201;tag=x" stays as is. Without ';', the input is returned unchanged, e.g.
        /// "sip:201@host".
        /// </summary>
        public string telFromTelURI(string telURI)
        {
            if (string.IsNullOrWhiteSpace(telURI)) return string.Empty;
            char[] spliter = { '_', ':', '@' };
            string[] split = telURI.Split(spliter);
            string info_number = string.Empty;
            // verify if we have infos
            split = telURI.Split(';');
            // Only a parameterised URI is split further; a plain value falls through to the final
            // return unchanged.
            if (split.Length > 1)
            {
                // part0 : number / part 1 tag
                string[] numberOrInfo = split[0].Split('=');
                if (numberOrInfo.Length > 1)
                {
                    info_number = numberOrInfo[1];
                }
                else
                {
                    info_number = telURI;
                }
                return info_number;
            }
            return telURI;
        }

        /// <summary>
        /// Linear search over registered devices; the first match in key order wins if several
        /// share an IP. Returns null when nothing matches or when the enumeration throws.
        /// </summary>
        public string getDeviceByIp(string ip)
        {
            try
            {
                foreach (CHTTPDialog d in m_deviceDictionary.Values)
                {
                    if (d.ip == ip)
                        return d.device;
                }
            }
            catch (Exception) { }
            return null;
        }
        #endregion

        #region INFO
        /// <summary>
        /// Incoming call notification: records the call as incomming and raises a Delivered event
        /// in which the local number is alerting and called while remote is calling. device and ip
        /// are only traced.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void incommingcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("incommingcall " + device + " " + ip + " " + callid + " " + local + " " + remote);
            try
            {
                string number = telFromTelURI(local);
                // The table key uses the parsed local number, not the device parameter, so every
                // later handler must parse local the same way to find this call.
                updateHttpConnection(number, callid, remote, EHttpState.incomming);

                CSTAp3XMLEd3.PDUS.EventPDU EvtPdu = new CSTAp3XMLEd3.PDUS.EventPDU();

                EvtPdu.DeliveredEvent.MonitorCrossRefID = number;
                EvtPdu.DeliveredEvent.Connection.Choice.Sequence.CallID = callid;
                // The connection id uses the upper device id type while the device identifiers
                // below use the lower one; both are set to ATTPrivate.
                EvtPdu.DeliveredEvent.Connection.Choice.DeviceID.TypeOfNumber = (int)TWS_Constants.ETypeOfUpperDeviceId.ATTPrivate;
                EvtPdu.DeliveredEvent.Connection.Choice.DeviceID.Number = number;
                EvtPdu.DeliveredEvent.AlertingDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                EvtPdu.DeliveredEvent.AlertingDevice.Choice.DeviceIdentifier.Number = number;
                EvtPdu.DeliveredEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                EvtPdu.DeliveredEvent.CallingDevice.Choice.DeviceIdentifier.Number = remote;
                EvtPdu.DeliveredEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                EvtPdu.DeliveredEvent.CalledDevice.Choice.DeviceIdentifier.Number = number;
                EvtPdu.DeliveredEvent.LastRedirectionDevice.Choice.NotKnown.Empty = null;
                EvtPdu.DeliveredEvent.LocalConnectionInfo = (int)ELocalConnectionInfo.alerting;
                EvtPdu.DeliveredEvent.Cause = (int)ETypeOfEventCause.newCall;
                // Dereferences MyProvider and its PBX link; if either is null the
                // NullReferenceException is caught below and only its message is traced.
                ProviderEventArgs eventArgs = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, EvtPdu);


                MyProvider.OnEvent(eventArgs);

            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }


        }

        /// <summary>
        /// Outgoing call notification: records the call as outgoing and raises two events in order,
        /// first Originated and then Delivered, where the remote party is alerting and called.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void outgoingcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("outgoingcall " + device + " " + ip + " " + callid + " " + local + " " + remote);
            try
            {
                string number = telFromTelURI(local);
                updateHttpConnection(number, callid, remote, EHttpState.outgoing);

                CSTAp3XMLEd3.PDUS.EventPDU EvtPdu = new CSTAp3XMLEd3.PDUS.EventPDU();
                EvtPdu.OriginatedEvent.MonitorCrossRefID = number;
                EvtPdu.OriginatedEvent.OriginatedConnection.Choice.Sequence.CallID = callid;
                EvtPdu.OriginatedEvent.OriginatedConnection.Choice.DeviceID.TypeOfNumber = (int)ETypeOfUpperDeviceId.ATTPrivate;
                EvtPdu.OriginatedEvent.OriginatedConnection.Choice.DeviceID.Number = number;
                EvtPdu.OriginatedEvent.OriginatingDevice.TypeOfNumber = (int)ETypeOfUpperDeviceId.ATTPrivate;
                EvtPdu.OriginatedEvent.OriginatingDevice.Number = remote;
                EvtPdu.OriginatedEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                EvtPdu.OriginatedEvent.CallingDevice.Choice.DeviceIdentifier.Number = number;
                EvtPdu.OriginatedEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                EvtPdu.OriginatedEvent.CalledDevice.Choice.DeviceIdentifier.Number = remote;
                EvtPdu.OriginatedEvent.LocalConnectionInfo = (int)ELocalConnectionInfo.alerting;
                EvtPdu.OriginatedEvent.Cause = (int)ETypeOfEventCause.newCall;
                ProviderEventArgs eventArgs = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, EvtPdu);

                MyProvider.OnEvent(eventArgs);

                // A fresh PDU is built for the second event so no field of the Originated event is
                // carried into the Delivered event.
                EvtPdu = new CSTAp3XMLEd3.PDUS.EventPDU();
                EvtPdu.DeliveredEvent.MonitorCrossRefID = number;
                EvtPdu.DeliveredEvent.Connection.Choice.Sequence.CallID = callid;
                EvtPdu.DeliveredEvent.Connection.Choice.DeviceID.TypeOfNumber = (int)ETypeOfUpperDeviceId.ATTPrivate;
                EvtPdu.DeliveredEvent.Connection.Choice.DeviceID.Number = number;
                EvtPdu.DeliveredEvent.AlertingDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                EvtPdu.DeliveredEvent.AlertingDevice.Choice.DeviceIdentifier.Number = remote;
                EvtPdu.DeliveredEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                EvtPdu.DeliveredEvent.CallingDevice.Choice.DeviceIdentifier.Number = number;
                EvtPdu.DeliveredEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                EvtPdu.DeliveredEvent.CalledDevice.Choice.DeviceIdentifier.Number = remote;
                EvtPdu.DeliveredEvent.LastRedirectionDevice.Choice.NotKnown.Empty = null;
                EvtPdu.DeliveredEvent.LocalConnectionInfo = (int)ELocalConnectionInfo.alerting;
                EvtPdu.DeliveredEvent.Cause = (int)ETypeOfEventCause.newCall;
                eventArgs = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, EvtPdu);
                MyProvider.OnEvent(eventArgs);

            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }

        }

        /// <summary>
        /// Missed call notification: removes the call from the table and raises a ConnectionCleared
        /// event for the local number with cause callCancelled. rejectcall also ends up here.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void missedcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("missedcall " + device + " " + ip + " " + callid + " " + local + " " + remote);
            try
            {
                string number = telFromTelURI(local);
                string k = getConnectionKey(number, callid);
                if (m_connectionDictionary.ContainsKey(k))
                    m_connectionDictionary.Remove(k);
                // Marking the call cleared after the removal above finds no key and changes
                // nothing further; the event is raised either way.
                updateHttpConnection(number, callid, remote, EHttpState.cleared);

                CSTAp3XMLEd3.PDUS.EventPDU EvtPdu = new CSTAp3XMLEd3.PDUS.EventPDU();
                EvtPdu.ConnectionClearedEvent.MonitorCrossRefID = number;
                EvtPdu.ConnectionClearedEvent.DroppedConnection.Choice.Sequence.CallID = callid;
                EvtPdu.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.TypeOfNumber = (int)ETypeOfUpperDeviceId.ATTPrivate;
                EvtPdu.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.Number = number;
                EvtPdu.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                EvtPdu.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.Number = number;
                EvtPdu.ConnectionClearedEvent.LocalConnectionInfo = (int)ELocalConnectionInfo.connectionCleared;
                EvtPdu.ConnectionClearedEvent.Cause = (int)ETypeOfEventCause.callCancelled;
                ProviderEventArgs eventArgs = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, EvtPdu);

                MyProvider.OnEvent(eventArgs);

            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }

        }

        /// <summary>
        /// Terminated call notification: same table removal and the same ConnectionCleared PDU as
        /// missedcall, including cause callCancelled. transferfinished also routes through here.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void terminatedcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("terminatedcall " + device + " " + ip + " " + callid + " " + local + " " + remote);
            try
            {
                string number = telFromTelURI(local);
                string k = getConnectionKey(number, callid);
                if (m_connectionDictionary.ContainsKey(k))
                    m_connectionDictionary.Remove(k);
                updateHttpConnection(number, callid, remote, EHttpState.cleared);

                CSTAp3XMLEd3.PDUS.EventPDU EvtPdu = new CSTAp3XMLEd3.PDUS.EventPDU();
                EvtPdu.ConnectionClearedEvent.MonitorCrossRefID = number;
                EvtPdu.ConnectionClearedEvent.DroppedConnection.Choice.Sequence.CallID = callid;
                EvtPdu.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.TypeOfNumber = (int)ETypeOfUpperDeviceId.ATTPrivate;
                EvtPdu.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.Number = number;
                EvtPdu.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                EvtPdu.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.Number = number;
                EvtPdu.ConnectionClearedEvent.LocalConnectionInfo = (int)ELocalConnectionInfo.connectionCleared;
                EvtPdu.ConnectionClearedEvent.Cause = (int)ETypeOfEventCause.callCancelled;
                ProviderEventArgs eventArgs = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, EvtPdu);

                MyProvider.OnEvent(eventArgs);

            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }

        }

        /// <summary>
        /// Established call notification. direction is compared case-sensitively with "Incoming";
        /// any other value, null included, is treated as outgoing.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void establishedcall(string device, string ip, string callid, string local, string remote, string direction)
        {
            ClTrace.WriteLine("establishedcall " + device + " " + ip + " " + callid + " " + local + " " + remote + " " + direction);
            try
            {
                string number = telFromTelURI(local);
                updateHttpConnection(number, callid, remote, EHttpState.established);

                CSTAp3XMLEd3.PDUS.EventPDU EvtPdu = new CSTAp3XMLEd3.PDUS.EventPDU();
                EvtPdu.EstablishedEvent.MonitorCrossRefID = number;
                EvtPdu.EstablishedEvent.EstablishedConnection.Choice.Sequence.CallID = callid;
                EvtPdu.EstablishedEvent.EstablishedConnection.Choice.DeviceID.TypeOfNumber = (int)ETypeOfUpperDeviceId.ATTPrivate;
                EvtPdu.EstablishedEvent.EstablishedConnection.Choice.DeviceID.Number = number;
                // Incoming: the local number answered and is the called party, remote is calling.
                // Otherwise the roles are swapped and remote is answering and called.
                if (direction == "Incoming")
                {
                    EvtPdu.EstablishedEvent.AnsweringDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                    EvtPdu.EstablishedEvent.AnsweringDevice.Choice.DeviceIdentifier.Number = number;
                    EvtPdu.EstablishedEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                    EvtPdu.EstablishedEvent.CallingDevice.Choice.DeviceIdentifier.Number = remote;
                    EvtPdu.EstablishedEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                    EvtPdu.EstablishedEvent.CalledDevice.Choice.DeviceIdentifier.Number = number;
                }
                else
                {
                    EvtPdu.EstablishedEvent.AnsweringDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                    EvtPdu.EstablishedEvent.AnsweringDevice.Choice.DeviceIdentifier.Number = remote;
                    EvtPdu.EstablishedEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                    EvtPdu.EstablishedEvent.CallingDevice.Choice.DeviceIdentifier.Number = number;
                    EvtPdu.EstablishedEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                    EvtPdu.EstablishedEvent.CalledDevice.Choice.DeviceIdentifier.Number = remote;
                }
                EvtPdu.EstablishedEvent.LastRedirectionDevice.Choice.NotKnown.Empty = null;
                EvtPdu.EstablishedEvent.LocalConnectionInfo = (int)ELocalConnectionInfo.connected;
                EvtPdu.EstablishedEvent.Cause = (int)ETypeOfEventCause.newCall;
                ProviderEventArgs eventArgs = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, EvtPdu);

                MyProvider.OnEvent(eventArgs);

            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }

        }

        /// <summary>
        /// Hold notification: state becomes hold and a Held event is raised with the local number
        /// as the holding device.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void holdcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("holdcall " + device + " " + ip + " " + callid + " " + local + " " + remote);
            try
            {
                string number = telFromTelURI(local);
                updateHttpConnection(number, callid, remote, EHttpState.hold);

                CSTAp3XMLEd3.PDUS.EventPDU EvtPdu = new CSTAp3XMLEd3.PDUS.EventPDU();
                EvtPdu.HeldEvent.MonitorCrossRefID = number;
                EvtPdu.HeldEvent.HeldConnection.Choice.Sequence.CallID = callid;
                EvtPdu.HeldEvent.HeldConnection.Choice.DeviceID.TypeOfNumber = (int)ETypeOfUpperDeviceId.ATTPrivate;
                EvtPdu.HeldEvent.HeldConnection.Choice.DeviceID.Number = number;
                EvtPdu.HeldEvent.HoldingDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                EvtPdu.HeldEvent.HoldingDevice.Choice.DeviceIdentifier.Number = number;
                EvtPdu.HeldEvent.LocalConnectionInfo = (int)ELocalConnectionInfo.holding;
                EvtPdu.HeldEvent.Cause = (int)ETypeOfEventCause.newCall;
                ProviderEventArgs eventArgs = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, EvtPdu);

                MyProvider.OnEvent(eventArgs);

            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }

        }

        /// <summary>
        /// Retrieve notification: state returns to established and a Retrieved event is raised; the
        /// connection keeps its created time, so its position in getCallNumber is unchanged.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void unholdcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("holdcall " + device + " " + ip + " " + callid + " " + local + " " + remote);
            try
            {
                string number = telFromTelURI(local);
                updateHttpConnection(number, callid, remote, EHttpState.established);

                CSTAp3XMLEd3.PDUS.EventPDU EvtPdu = new CSTAp3XMLEd3.PDUS.EventPDU();
                EvtPdu.RetrievedEvent.MonitorCrossRefID = number;
                EvtPdu.RetrievedEvent.RetrievedConnection.Choice.Sequence.CallID = callid;
                EvtPdu.RetrievedEvent.RetrievedConnection.Choice.DeviceID.TypeOfNumber = (int)ETypeOfUpperDeviceId.ATTPrivate;
                EvtPdu.RetrievedEvent.RetrievedConnection.Choice.DeviceID.Number = number;
                EvtPdu.RetrievedEvent.RetrievingDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                EvtPdu.RetrievedEvent.RetrievingDevice.Choice.DeviceIdentifier.Number = number;
                EvtPdu.RetrievedEvent.LocalConnectionInfo = (int)ELocalConnectionInfo.connected;
                EvtPdu.RetrievedEvent.Cause = (int)ETypeOfEventCause.newCall;
                ProviderEventArgs eventArgs = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, EvtPdu);

                MyProvider.OnEvent(eventArgs);

            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }

        }

        /// <summary>
        /// Only written to the console; no state change and no event.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void answsercall(string device, string ip, string callid, string local, string remote)
        {
            Console.WriteLine("answsercall " + device + " " + ip + " " + callid + " " + remote);
        }

        /// <summary>
        /// Registers a device, or refreshes it when the same device key arrives again, overwriting
        /// its ip, model and firmware; later lookups by device or IP depend on this.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void offkook(string device, string ip, string model, string firmware)
        {
            ClTrace.WriteLine("offkook " + device + " " + ip + " " + model + " " + firmware);
            CHTTPDialog dialog = null;
            // Keyed by the device parameter, not by a parsed number, so busyidle reports the
            // device under this key.
            if (!m_deviceDictionary.ContainsKey(device))
            {
                ClTrace.WriteLine("new dialog : " + device + " " + ip);
                dialog = new CHTTPDialog();
                dialog.device = device;
                dialog.ip = ip;
                dialog.model = model;
                dialog.firmware = firmware;
                m_deviceDictionary.Add(device, dialog);
            }
            else
            {
                dialog = m_deviceDictionary[device];
                dialog.device = device;
                dialog.ip = ip;
                dialog.model = model;
                dialog.firmware = firmware;
            }
        }
        /// <summary>
        /// Trace only; the device table is not updated here.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void onkook(string ip)
        {
            ClTrace.WriteLine("onkook " + ip);
        }

        /// <summary>
        /// Trace only; transfers take no action until transferfinished.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void transfercall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("transfercall " + device + " " + ip + " " + callid + " " + remote);
        }

        /// <summary>
        /// Trace only.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void blindtransfer(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("blindtransfer " + device + " " + ip + " " + callid + " " + remote);
        }


        /// <summary>
        /// Trace only.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void attendedtransfer(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("attendedtransfer " + device + " " + ip + " " + callid + " " + remote);
        }



        /// <summary>
        /// Trace only; forwarding leaves the call table untouched.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void forwardcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("forwardcall " + device + " " + ip + " " + callid + " " + remote);
        }

        /// <summary>
        /// A rejected call is reported exactly like a missed call, so it produces a
        /// ConnectionCleared event with cause callCancelled.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void rejectcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("rejectcall " + device + " " + ip + " " + callid + " " + remote);
            missedcall(device, ip, callid, local, remote);
        }

        /// <summary>
        /// Ends the device's most recently updated call, whatever callid was passed. Nothing
        /// happens if the parsed local number has no last-updated entry.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void transferfinished(string device, string ip, string callid, string local, String remote)
        {
            ClTrace.WriteLine("transferfinished " + device + " " + ip + " " + callid + " " + remote);
            string number = telFromTelURI(local);
            // terminatedcall re-enters this lock through updateHttpConnection on the same thread;
            // C# Monitor locks are reentrant, so this does not deadlock.
            lock (m_connectionDictionary)
            {
                CHTTPConnection connection = null;
                if (m_lastUpdatedDictionary.ContainsKey(number))
                {
                    connection = m_lastUpdatedDictionary[number];
                    // Uses the stored call's id and remote party; terminatedcall parses local
                    // again for its own key, so the number passed as device is only traced.
                    terminatedcall(number, ip, connection.callid, local, connection.remote);
                }
            }
        }

        [OperationContract]
        [WebGet]
        public void transferfailed(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("transferfailed " + device + " " + ip + " " + callid + " " + remote);
        }

        /// <summary>
        /// Accepted but does nothing.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void idlebusy(string ip)
        {
        }

        /// <summary>
        /// Device returned to idle: every call of the device is removed and one ConnectionCleared
        /// event is raised for the whole device. An IP not registered through offkook does nothing.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void busyidle(string ip)
        {
            ClTrace.WriteLine("busyidle " + ip);
            // cleanup all connections for device
            try
            {
                String device = getDeviceByIp(ip);
                if (device != null)
                {
                    // Calls are removed by the offkook device key; they match only when that key
                    // equals the number parsed from local by the call handlers.
                    updateHttpConnection(device, null, null, EHttpState.idle);

                    CSTAp3XMLEd3.PDUS.EventPDU EvtPdu = new CSTAp3XMLEd3.PDUS.EventPDU();
                    EvtPdu.ConnectionClearedEvent.MonitorCrossRefID = device;
                    // No single call is being cleared, so the literal "-1" is sent instead of a
                    // real call id.
                    EvtPdu.ConnectionClearedEvent.DroppedConnection.Choice.Sequence.CallID = "-1";
                    EvtPdu.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.TypeOfNumber = (int)ETypeOfUpperDeviceId.ATTPrivate;
                    EvtPdu.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.Number = device;
                    EvtPdu.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.TypeOfNumber = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
                    EvtPdu.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.Number = device;
                    EvtPdu.ConnectionClearedEvent.LocalConnectionInfo = (int)ELocalConnectionInfo.connectionCleared;
                    EvtPdu.ConnectionClearedEvent.Cause = (int)ETypeOfEventCause.callCancelled;
                    ProviderEventArgs eventArgs = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, device, 0, EvtPdu);

                    MyProvider.OnEvent(eventArgs);

                }
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine(ex.Message);
            }


        }

        /// <summary>
        /// Console trace only.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void method(string name)
        {
            Console.WriteLine("method " + name);
        }

        #endregion

        #region AGENT
        /// <summary>
        /// Returns the IP registered by offkook for the device, or null with a trace when the
        /// device is unknown.
        /// </summary>
        public string getMyHTTPAddress(string device)
        {
            if (!m_deviceDictionary.ContainsKey(device))
            {
                ClTrace.WriteLine("erreur obtention device pour :" + device);
                return null;
            }
            return m_deviceDictionary[device].ip;
        }
        /// <summary>
        /// Returns the registered device's version field, or 0 with a trace when the device is
        /// unknown.
        /// </summary>
        public int getMyVersion(string device)
        {
            if (!m_deviceDictionary.ContainsKey(device))
            {
                ClTrace.WriteLine("erreur obtention device pour :" + device);
                return 0;
            }
            return m_deviceDictionary[device].version;
        }
        /// <summary>
        /// Returns -1 with a trace when the device is not registered, otherwise 0.
        /// </summary>
        public long SendPDU(string device, Object objPdu)
        {
            if (!m_deviceDictionary.ContainsKey(device))
            {
                ClTrace.WriteLine("erreur obtention device pour :" + device);
                return -1;
            }
            return 0;
        }
        #endregion
    }
}
