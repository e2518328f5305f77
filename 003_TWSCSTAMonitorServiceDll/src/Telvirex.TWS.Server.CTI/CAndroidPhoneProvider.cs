/*
 * Exposes a WCF web endpoint that Android phones call with plain HTTP GET requests to report their
 * state and call activity, and turns each report into a CSTA event raised through the owning
 * CProvider. Three static sorted lists are shared by every instance: phone dialogs keyed by
 * device, call connections keyed by device plus call id, and the latest connection per device. The
 * handlers onready, ondisconnect and offkook register or refresh a phone's dialog. The call
 * handlers update the connection tables through updateHttpConnection before building the matching
 * event, and busyidle first maps the caller's IP back to a device through the dialog table.
 * MyProvider must be set before any handler that raises an event runs.
 */
using System;
using System.Collections.Generic;
using TWS_Constants;
using TWS_Logger;
using TWS_Interfaces;
using Telvirex.TWS.GenericClass;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Net.Sockets;
using System.ServiceModel.Web;
using System.Linq;

namespace Telvirex.TWS.Server.CTI
{
    /// <summary>
    /// ServiceContract on the class with WebGet on each operation means WCF binds each operation's
    /// parameters by name from the query string of a GET request.
    /// </summary>
    [ServiceContract]
    public class CAndroidPhoneProvider
    {
        /// <summary>
        /// Phone dialogs keyed by the device string as the phone sent it. onready, ondisconnect and
        /// offkook create or update entries, and the lookup helpers and getDeviceByIp read them.
        /// </summary>
        private  static SortedList<string,CHTTPDialog>	m_httpDialogs;
        /// <summary>
        /// Holds only the most recent connection for each device, keyed by the device and not by a
        /// dialog id; updateHttpConnection writes it while holding the m_httpConnectionsByDevice
        /// lock.
        /// </summary>
        private  static SortedList<string, CHTTPConnection>	m_httpConnectionsByDialogId;
        /// <summary>
        /// Active call connections keyed by getConnectionKey(device, callid), so each device can
        /// have several calls at the same time.
        /// </summary>
        private  static SortedList<string, CHTTPConnection>	m_httpConnectionsByDevice;
        /// <summary>
        /// Provider that receives every event built here; its id, PBX type and PBX link IP are
        /// copied into each ProviderEventArgs.
        /// </summary>
        private CProvider m_myProvider;
        public CProvider MyProvider { get { return m_myProvider; } set { m_myProvider = value; } }

        /// <summary>
        /// Because the lists are static, only the first constructed instance creates them, and
        /// later instances share the same tables.
        /// </summary>
        public CAndroidPhoneProvider()
        {
            // The three lists are created together, so a null m_httpDialogs stands for all three
            // being uninitialised.
            if (m_httpDialogs == null)
            {
                m_httpDialogs = new SortedList<string, CHTTPDialog>();
                m_httpConnectionsByDialogId = new SortedList<string, CHTTPConnection>();
                m_httpConnectionsByDevice = new SortedList<string, CHTTPConnection>();
            }
        }
        /// <summary>
        /// Composite key for m_httpConnectionsByDevice; for example device "1234" and callid "7"
        /// give "1234_7".
        /// </summary>
        public string getConnectionKey(string device, string callid)
        {
            return device + "_" + callid;
        }
        /// <summary>
        /// Returns the zero-based position of callid among the device's connections ordered by
        /// creation time. For example, if calls A and B were created in that order, B gives 1, and
        /// a callid not present gives the total count, here 2.
        /// </summary>
        public int getCallNumber(string device, string callid)
        {
            int i = 0;
            lock (m_httpConnectionsByDevice)
            {
                // The query is copied into an array with ToArray while the lock is held, and the
                // loop counts entries until it meets the matching call id.
                foreach (string o in (from c in m_httpConnectionsByDevice.Values
                              where c.device == device
                              orderby c.created
                              select c.callid).ToArray())
                {
                    if (o == callid) break;
                    i++;
                }
            }
            return i;
        }
        /// <summary>
        /// Keeps the connection table in step with a call state and returns the affected
        /// connection, or null for cleared and idle. An exception inside is caught, and the method
        /// returns whatever was assigned before it.
        /// </summary>
        public CHTTPConnection updateHttpConnection(string device, string callid, string remote, EHttpState state)
        {
            CHTTPConnection cHTTPConnection = null;
            lock (m_httpConnectionsByDevice)
            {
                try
                {
                    // A cleared state removes only the one call for this device and callid, and
                    // leaves m_httpConnectionsByDialogId unchanged.
                    if (state == EHttpState.cleared)
                    {
                        // A missing key is tolerated, so repeated clear reports for the same call
                        // have no effect after the first.
                        var _key = getConnectionKey(device, callid);
                        if (m_httpConnectionsByDevice.ContainsKey(_key))
                        {
                            m_httpConnectionsByDevice.Remove(_key);
                        }
                    }
                    else if (state == EHttpState.idle)
                    {
                        // remove all http connections from device
                        foreach (string key in (from c in m_httpConnectionsByDevice.Values
                                                where c.device == device
                                                select c.key).ToArray())
                        {
                            // The idle state removes every call of the device. The keys are
                            // collected into an array first so that the list is not changed while
                            // it is being enumerated.
                            m_httpConnectionsByDevice.Remove(key);
                        }
                    }
                    else
                    {
                        // Any other state inserts or updates the connection for this device and
                        // callid.
                        string key = getConnectionKey(device, callid);
                        if (!m_httpConnectionsByDevice.ContainsKey(key))
                        {
                            // The creation time is stamped only on insert, so getCallNumber's
                            // ordering keeps the order in which calls first appeared even after
                            // later updates.
                            cHTTPConnection = new CHTTPConnection();
                            cHTTPConnection.created = DateTime.Now.Ticks;
                            m_httpConnectionsByDevice.Add(key, cHTTPConnection);
                        }
                        else
                        {
                            cHTTPConnection = m_httpConnectionsByDevice[key];
                        }
                        // These fields are overwritten on every update, so remote and state always
                        // reflect the latest report for the call.
                        cHTTPConnection.key = key;
                        cHTTPConnection.device = device;
                        cHTTPConnection.callid = callid;
                        cHTTPConnection.remote = remote;
                        cHTTPConnection.state = state;
                        cHTTPConnection.updated = DateTime.Now.Ticks;
                        // The per-device entry is replaced by whichever connection was touched
                        // last, whatever its call id.
                        if (!m_httpConnectionsByDialogId.ContainsKey(device))
                        {
                            m_httpConnectionsByDialogId.Add(device, cHTTPConnection);
                        }
                        else
                        {
                            m_httpConnectionsByDialogId[device] = cHTTPConnection;
                        }
                    }
                }
                catch (Exception ee)
                {

                }
            }
            // Null on cleared or idle states, and also when an exception was caught before
            // assignment.
            return cHTTPConnection;
        }
        /// <summary>
        /// Extracts the user part from a URI of the form scheme:user@host. Traces: "sip:1234@host"
        /// gives "1234", "tel:1234" (no @) gives the whole input unchanged, "1234" (no colon) gives
        /// "1234", and null or whitespace gives an empty string.
        /// </summary>
        public string telFromTelURI(string telURI)
        {
            // Guards the Split calls below against null input.
            if (String.IsNullOrWhiteSpace(telURI)) return string.Empty;
            string[] split = telURI.Split(";".ToCharArray());


            string telURIInfo = string.Empty;
            string tel = string.Empty;

            // Splitting on ':' means anything after a second colon, such as a port in
            // "sip:1234@host:5060", lands in later elements and is ignored, since only split[1] is
            // read.
            split = telURI.Split(":".ToCharArray());
            if (split.Length > 1)
            {
                // Only the part before the first @ is kept as the number.
                string[] split1 = split[1].Split("@".ToCharArray());
                if (split1.Length > 1)
                {
                    tel = split1[0];
                }
                else
                {
                    // Without an @, the full original string is returned, scheme included, not
                    // just the text after the colon.
                    tel = telURI;
                }
                return tel;
            }
            else
            {
                // Input with no colon is treated as already being a plain number.
                return telURI;
            }
        }
        /// <summary>
        /// Reverse lookup from IP to device that returns the first dialog, in device-key order,
        /// whose ip matches. It returns null when none matches or the scan throws.
        /// </summary>
        public string getDeviceByIp(string ip)
        {
            try
            {
                // The lock covers the whole foreach, since a lock without braces applies to the
                // next statement.
                lock (m_httpDialogs)
                foreach (CHTTPDialog cHTTPDialog in m_httpDialogs.Values)
                {
                    if ((cHTTPDialog.ip == ip))
                    {
                        return cHTTPDialog.device;
                    }
                }
            }
            catch (Exception ee)
            {

            }
            return null;
        }
        /// <summary>
        /// Registers or refreshes the phone's dialog with its current IP and then reports the
        /// device back in service to the provider.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void onready(string device, string ip)
        {
            ClTrace.WriteLine("onready: device={0} ip={1}", device, ip);
            try
            {
                CHTTPDialog cHTTPDialog = null;
                // Only the if/else below is inside the lock; the event is built and raised after
                // the lock is released.
                lock (m_httpDialogs)
                if (!m_httpDialogs.ContainsKey(device))
                {
                    ClTrace.WriteLine("onready: create new dialog for {0} with address {1}", device, ip);
                    cHTTPDialog = new CHTTPDialog();
                    cHTTPDialog.device = device;
                    cHTTPDialog.ip = ip;
                    m_httpDialogs.Add(device, cHTTPDialog);
                }
                else
                {
                    cHTTPDialog = m_httpDialogs[device];
                    cHTTPDialog.device = device;
                    cHTTPDialog.ip = ip;
                }

                string s = telFromTelURI(device);
                // The monitor cross-reference and the device number use the raw device string,
                // while the ProviderEventArgs below carries telFromTelURI(device).
                CSTAp3XMLEd3.PDUS.EventPDU evt = new CSTAp3XMLEd3.PDUS.EventPDU();
                evt.BackInServiceEvent.MonitorCrossRefID = device;
                evt.BackInServiceEvent.Device.Choice.DeviceIdentifier.Number = device;
                evt.BackInServiceEvent.Cause = 3;
                // Throws if MyProvider or its link is not set; the catch below then only traces
                // the message.
                ProviderEventArgs args = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(device), 0, evt);
                MyProvider.OnEvent(args);
            }
            catch (Exception ee)
            {
                ClTrace.WriteLine(ee.Message);
            }
        }
        /// <summary>
        /// Mirrors onready, also creating the dialog if it is unknown, but raises an out-of-service
        /// event for the device.
        /// </summary>
        [WebGet]
        [OperationContract]
        public void ondisconnect(string device, string ip)
        {
            ClTrace.WriteLine("ondisconnect: device={0} ip={1}", device, ip);
            try
            {
                CHTTPDialog cHTTPDialog = null;
                // The trace text below reads "onready" although it is written from ondisconnect.
                lock (m_httpDialogs)
                if (!m_httpDialogs.ContainsKey(device))
                {
                    ClTrace.WriteLine("onready: create new dialog for {0} with address {1}", device, ip);
                    cHTTPDialog = new CHTTPDialog();
                    cHTTPDialog.device = device;
                    cHTTPDialog.ip = ip;
                    m_httpDialogs.Add(device, cHTTPDialog);
                }
                else
                {
                    cHTTPDialog = m_httpDialogs[device];
                    cHTTPDialog.device = device;
                    cHTTPDialog.ip = ip;
                }

                string s = telFromTelURI(device);
                CSTAp3XMLEd3.PDUS.EventPDU evt = new CSTAp3XMLEd3.PDUS.EventPDU();
                evt.OutOfServiceEvent.MonitorCrossRefID = device;
                evt.OutOfServiceEvent.Device.Choice.DeviceIdentifier.Number = device;
                evt.OutOfServiceEvent.Cause = 99;
                ProviderEventArgs args = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(device), 0, evt);
                MyProvider.OnEvent(args);
            }
            catch (Exception ee)
            {
                ClTrace.WriteLine(ee.Message);
            }
        }
        /// <summary>
        /// Reports a ringing incoming call: it records the connection as incoming and raises a
        /// delivered event in which the local number is alerting and called, and the remote is
        /// calling.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void incommingcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("incommingcall: device={0} ip=' {1}' callid='{2}' local='{3}' remote='{4}'", device, ip, callid, local, remote);
            try
            {
                // Connections are keyed by the number taken from local, not by the device
                // parameter, so a device must report the same local URI across the call's handlers
                // for updates to hit the same entry.
                string s = telFromTelURI(local);
                CHTTPConnection cHTTPConnection = updateHttpConnection(s, callid, remote, EHttpState.incomming);
                CSTAp3XMLEd3.PDUS.EventPDU evt = new CSTAp3XMLEd3.PDUS.EventPDU();
                evt.DeliveredEvent.MonitorCrossRefID = s;
                evt.DeliveredEvent.Connection.Choice.Sequence.CallID = callid;
                evt.DeliveredEvent.Connection.Choice.DeviceID.TypeOfNumber = 1;
                evt.DeliveredEvent.Connection.Choice.DeviceID.Number = s;
                evt.DeliveredEvent.AlertingDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                evt.DeliveredEvent.AlertingDevice.Choice.DeviceIdentifier.Number = s;
                evt.DeliveredEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                // The remote value is used as given, without telFromTelURI, unlike the local
                // number.
                evt.DeliveredEvent.CallingDevice.Choice.DeviceIdentifier.Number = remote;
                evt.DeliveredEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                evt.DeliveredEvent.CalledDevice.Choice.DeviceIdentifier.Number = s;
                evt.DeliveredEvent.LastRedirectionDevice.Choice.NotKnown.Empty = null;
                evt.DeliveredEvent.LocalConnectionInfo = 1;
                evt.DeliveredEvent.Cause = 77;
                ProviderEventArgs args = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, evt);
                MyProvider.OnEvent(args);
            }
            catch (Exception ee)
            {
                ClTrace.WriteLine(ee.Message);
            }
        }
        /// <summary>
        /// Reports a call placed from the phone by raising two events in order: an originated event
        /// and then a delivered event for the same call id.
        /// </summary>
        [WebGet]
        [OperationContract]
        public void outgoingcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("outgoingcall: device={0} ip=' {1}' callid='{2}' local='{3}' remote='{4}'", device, ip, callid, local, remote);
            try
            {
                string s = telFromTelURI(local);
                CHTTPConnection cHTTPConnection = updateHttpConnection(s, callid, remote, EHttpState.outgoing);
                // In the originated event the originating device is the remote and the calling
                // device is the local number.
                CSTAp3XMLEd3.PDUS.EventPDU evt = new CSTAp3XMLEd3.PDUS.EventPDU();
                evt.OriginatedEvent.MonitorCrossRefID = s;
                evt.OriginatedEvent.OriginatedConnection.Choice.Sequence.CallID = callid;
                evt.OriginatedEvent.OriginatedConnection.Choice.DeviceID.TypeOfNumber = 1;
                evt.OriginatedEvent.OriginatedConnection.Choice.DeviceID.Number = s;
                evt.OriginatedEvent.OriginatingDevice.TypeOfNumber = 1;
                evt.OriginatedEvent.OriginatingDevice.Number = remote;
                evt.OriginatedEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                evt.OriginatedEvent.CallingDevice.Choice.DeviceIdentifier.Number = s;
                evt.OriginatedEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                evt.OriginatedEvent.CalledDevice.Choice.DeviceIdentifier.Number = remote;
                evt.OriginatedEvent.LocalConnectionInfo = 1;
                evt.OriginatedEvent.Cause = 77;
                ProviderEventArgs args = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, evt);
                MyProvider.OnEvent(args);

                // A fresh EventPDU is used for the second event, so the originated event object
                // already handed to the provider is not changed afterwards.
                evt = new CSTAp3XMLEd3.PDUS.EventPDU();
                evt.DeliveredEvent.MonitorCrossRefID = s;
                evt.DeliveredEvent.Connection.Choice.Sequence.CallID = callid;
                evt.DeliveredEvent.Connection.Choice.DeviceID.TypeOfNumber = 1;
                evt.DeliveredEvent.Connection.Choice.DeviceID.Number = s;
                evt.DeliveredEvent.AlertingDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                // Here the remote is the alerting and called party, the reverse of incommingcall.
                evt.DeliveredEvent.AlertingDevice.Choice.DeviceIdentifier.Number = remote;
                evt.DeliveredEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                evt.DeliveredEvent.CallingDevice.Choice.DeviceIdentifier.Number = s;
                evt.DeliveredEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                evt.DeliveredEvent.CalledDevice.Choice.DeviceIdentifier.Number = remote;
                evt.DeliveredEvent.LastRedirectionDevice.Choice.NotKnown.Empty = null;
                evt.DeliveredEvent.LocalConnectionInfo = 1;
                evt.DeliveredEvent.Cause = 77;
                args = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, evt);
                MyProvider.OnEvent(args);
            }
            catch (Exception ee)
            {
                ClTrace.WriteLine(ee.Message);
            }
        }
        /// <summary>
        /// Removes the call from the connection table and raises a connection cleared event for the
        /// local number and call id.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void clearedcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("clearedcall: device={0} ip=' {1}' callid='{2}' local='{3}' remote='{4}'", device, ip, callid, local, remote);
            try
            {
                string s = telFromTelURI(local);
                // The key is built from the converted local number so that it matches what the
                // earlier call handlers stored.
                string key = getConnectionKey(s, callid);
                // The entry is removed directly under the lock first, so the cleared update below
                // finds no key and changes nothing further.
                lock (m_httpConnectionsByDevice) if (m_httpConnectionsByDevice.ContainsKey(key)) m_httpConnectionsByDevice.Remove(key);
                updateHttpConnection(s, callid, remote, EHttpState.cleared);
                CSTAp3XMLEd3.PDUS.EventPDU evt = new CSTAp3XMLEd3.PDUS.EventPDU();
                evt.ConnectionClearedEvent.MonitorCrossRefID = s;
                evt.ConnectionClearedEvent.DroppedConnection.Choice.Sequence.CallID = callid;
                evt.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.TypeOfNumber = 1;
                evt.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.Number = s;
                evt.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                evt.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.Number = s;
                evt.ConnectionClearedEvent.LocalConnectionInfo = 5;
                evt.ConnectionClearedEvent.Cause = 78;
                ProviderEventArgs args = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, evt);
                MyProvider.OnEvent(args);
            }
            catch (Exception ee)
            {
                ClTrace.WriteLine(ee.Message);
            }
        }
        /// <summary>
        /// Reports an answered call and sets the connection state to established. The direction
        /// string selects which party is recorded as answering, calling and called.
        /// </summary>
        [WebGet]
        [OperationContract]
        public void establishedcall(string device, string ip, string callid, string local, string remote, string direction)
        {
            ClTrace.WriteLine("establishedcall: device={0} ip=' {1}' callid='{2}' local='{3}' remote='{4}' direction='{5}'", device, ip, callid, local, remote, direction);
            try
            {
                string s = telFromTelURI(local);
                CHTTPConnection cHTTPConnection = updateHttpConnection(s, callid, remote, EHttpState.established);
                CSTAp3XMLEd3.PDUS.EventPDU evt = new CSTAp3XMLEd3.PDUS.EventPDU();
                evt.EstablishedEvent.MonitorCrossRefID = s;
                evt.EstablishedEvent.EstablishedConnection.Choice.Sequence.CallID = callid;
                evt.EstablishedEvent.EstablishedConnection.Choice.DeviceID.TypeOfNumber = 1;
                evt.EstablishedEvent.EstablishedConnection.Choice.DeviceID.Number = s;
                // The comparison is exact and case-sensitive, so any other value, including null,
                // takes the else branch.
                if (direction == "CSTA_OUTGOING")
                {
                    evt.EstablishedEvent.AnsweringDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                    evt.EstablishedEvent.AnsweringDevice.Choice.DeviceIdentifier.Number = s;
                    evt.EstablishedEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                    evt.EstablishedEvent.CallingDevice.Choice.DeviceIdentifier.Number = remote;
                    evt.EstablishedEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                    evt.EstablishedEvent.CalledDevice.Choice.DeviceIdentifier.Number = s;
                }
                else
                {
                    // In this branch the remote answers and the local number is calling, which is
                    // the reverse of the CSTA_OUTGOING branch.
                    evt.EstablishedEvent.AnsweringDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                    evt.EstablishedEvent.AnsweringDevice.Choice.DeviceIdentifier.Number = remote;
                    evt.EstablishedEvent.CallingDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                    evt.EstablishedEvent.CallingDevice.Choice.DeviceIdentifier.Number = s;
                    evt.EstablishedEvent.CalledDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                    evt.EstablishedEvent.CalledDevice.Choice.DeviceIdentifier.Number = remote;
                }
                evt.EstablishedEvent.LastRedirectionDevice.Choice.NotKnown.Empty = null;
                evt.EstablishedEvent.LocalConnectionInfo = 1;
                evt.EstablishedEvent.Cause = 77;
                ProviderEventArgs args = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, evt);
                MyProvider.OnEvent(args);
            }
            catch (Exception ee)
            {
                ClTrace.WriteLine(ee.Message);
            }
        }
        /// <summary>
        /// Marks the call as held and raises a held event in which the local number is both the
        /// held connection's device and the holding device.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void holdcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("holdcall: device={0} ip=' {1}' callid='{2}' local='{3}' remote='{4}'", device, ip, callid, local, remote);
            try
            {
                string s = telFromTelURI(local);
                // The state becomes hold; unholdcall later returns it to established.
                CHTTPConnection cHTTPConnection = updateHttpConnection(s, callid, remote, EHttpState.hold);
                CSTAp3XMLEd3.PDUS.EventPDU evt = new CSTAp3XMLEd3.PDUS.EventPDU();
                evt.HeldEvent.MonitorCrossRefID = s;
                evt.HeldEvent.HeldConnection.Choice.Sequence.CallID = callid;
                evt.HeldEvent.HeldConnection.Choice.DeviceID.TypeOfNumber = 1;
                evt.HeldEvent.HeldConnection.Choice.DeviceID.Number = s;
                evt.HeldEvent.HoldingDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                evt.HeldEvent.HoldingDevice.Choice.DeviceIdentifier.Number = s;
                evt.HeldEvent.LocalConnectionInfo = 3;
                evt.HeldEvent.Cause = 77;
                ProviderEventArgs args = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, evt);
                MyProvider.OnEvent(args);
            }
            catch (Exception ee)
            {
                ClTrace.WriteLine(ee.Message);
            }
        }
        /// <summary>
        /// Retrieving a held call sets the stored state back to established and raises a retrieved
        /// event for the local number.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void unholdcall(string device, string ip, string callid, string local, string remote)
        {
            ClTrace.WriteLine("unholdcall: device={0} ip=' {1}' callid='{2}' local='{3}' remote='{4}'", device, ip, callid, local, remote);
            try
            {
                string s = telFromTelURI(local);
                // There is no separate retrieved state, so after this the connection looks the
                // same as one that was never held.
                CHTTPConnection cHTTPConnection = updateHttpConnection(s, callid, remote, EHttpState.established);
                CSTAp3XMLEd3.PDUS.EventPDU evt = new CSTAp3XMLEd3.PDUS.EventPDU();
                evt.RetrievedEvent.MonitorCrossRefID = s;
                evt.RetrievedEvent.RetrievedConnection.Choice.Sequence.CallID = callid;
                evt.RetrievedEvent.RetrievedConnection.Choice.DeviceID.TypeOfNumber = 1;
                evt.RetrievedEvent.RetrievedConnection.Choice.DeviceID.Number = s;
                evt.RetrievedEvent.RetrievingDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                evt.RetrievedEvent.RetrievingDevice.Choice.DeviceIdentifier.Number = s;
                evt.RetrievedEvent.LocalConnectionInfo = 1;
                evt.RetrievedEvent.Cause = 77;
                ProviderEventArgs args = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, telFromTelURI(local), 0, evt);
                MyProvider.OnEvent(args);
            }
            catch (Exception ee)
            {
                ClTrace.WriteLine(ee.Message);
            }
        }
        /// <summary>
        /// Stores or refreshes the phone's IP, model and firmware in its dialog; it raises no
        /// event.
        /// </summary>
        [OperationContract]
        [WebGet]
        public void offkook(string device, string ip, string model, string firmware)
        {
            ClTrace.WriteLine("offkook: device={0} ip={1} model={2} firmware={3}", device, ip, model, firmware);

            // This handler has no try/catch, so an exception here propagates to the WCF dispatcher
            // instead of being traced.
            CHTTPDialog cHTTPDialog = null;
            // The lock covers only the if/else that follows.
            lock (m_httpDialogs)
            if (!m_httpDialogs.ContainsKey(device))
            {
                ClTrace.WriteLine("offkook: create new ConnectionInfo for {0} with ip {1}", device, ip);
                cHTTPDialog = new CHTTPDialog();
                cHTTPDialog.device = device;
                cHTTPDialog.ip = ip;
                cHTTPDialog.model = model;
                cHTTPDialog.firmware = firmware;
                m_httpDialogs.Add(device, cHTTPDialog);
            }
            else
            {
                cHTTPDialog = m_httpDialogs[device];
                cHTTPDialog.device = device;
                cHTTPDialog.ip = ip;
                cHTTPDialog.model = model;
                cHTTPDialog.firmware = firmware;
            }
        }
        /// <summary>
        /// Only traces the IP; no table or event is touched.
        /// </summary>
        [WebGet]
        [OperationContract]
        public void onkook(string ip)
        {
            ClTrace.WriteLine("onkook: ip={0}", ip);
        }
        /// <summary>
        /// Treats the phone at this IP as idle: it drops all of its calls and raises a single
        /// connection cleared event with call id "0".
        /// </summary>
        [OperationContract]
        [WebGet]
        public void busyidle(string ip)
        {
            ClTrace.WriteLine("busyidle: ip={0}", ip);
            try
            {
                // A null result, meaning no dialog with this IP, ends the handler silently.
                string s = getDeviceByIp(ip);
                if ((s != null))
                {
                    // The device string comes from the dialog table, so only connections stored
                    // under exactly that string are removed; the key is the raw device, while the
                    // call handlers key connections by telFromTelURI(local).
                    CHTTPConnection cHTTPConnection = updateHttpConnection(s, null, null, EHttpState.idle);
                    CSTAp3XMLEd3.PDUS.EventPDU evt = new CSTAp3XMLEd3.PDUS.EventPDU();
                    evt.ConnectionClearedEvent.MonitorCrossRefID = s;
                    // "0" is used as the call id because no specific call is known for an idle
                    // report.
                    evt.ConnectionClearedEvent.DroppedConnection.Choice.Sequence.CallID = "0";
                    evt.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.TypeOfNumber = 1;
                    evt.ConnectionClearedEvent.DroppedConnection.Choice.DeviceID.Number = s;
                    evt.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.TypeOfNumber = 1;
                    evt.ConnectionClearedEvent.ReleasingDevice.Choice.DeviceIdentifier.Number = s;
                    evt.ConnectionClearedEvent.LocalConnectionInfo = 5;
                    evt.ConnectionClearedEvent.Cause = 78;
                    ProviderEventArgs args = new ProviderEventArgs(MyProvider.m_Id, MyProvider.m_pbxType, MyProvider.m_pbxLink.Ip, s, 0, evt);
                    MyProvider.OnEvent(args);
                }
            }
            catch (Exception ee)
            {
                ClTrace.WriteLine(ee.Message);
            }
        }
        /// <summary>
        /// Returns the IP recorded for the device, or null after tracing when the device has no
        /// dialog.
        /// </summary>
        public string getMyHTTPAddress(string device)
        {
            if (m_httpDialogs.ContainsKey(device) == false)
            {
                ClTrace.WriteLine("device {0} not found", device);
                return null;
            }
            return (m_httpDialogs[device]).ip;
        }
        /// <summary>
        /// Returns the dialog's version field, or 0 after tracing when the device is unknown.
        /// </summary>
        public int getMyVersion(string device)
        {
            if (m_httpDialogs.ContainsKey(device) == false)
            {
                ClTrace.WriteLine("device {0} not found", device);
                return 0;
            }
            return (m_httpDialogs[device]).version;
        }
        /// <summary>
        /// Returns -1 when the device has no dialog.
        /// </summary>
        public Int64 SendPDU(string device, object objPdu)
        {
            if (m_httpDialogs.ContainsKey(device) == false)
            {
                ClTrace.WriteLine("device {0} not found", device);
                return -1;
            }
            CHTTPDialog ci = (m_httpDialogs[device]);
            // For a known device the dialog is looked up and 0 is returned; objPdu is not used in
            // the shown code.
            return 0;
        }
    }
}
