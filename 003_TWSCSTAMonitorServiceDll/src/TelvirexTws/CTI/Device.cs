/*
 * Maps CSTA connection identifiers from several protocol variants to this device's own connection
 * keys: the binary phase 1, 2 and 3 forms and the XML editions 3 and 4. It also rewrites stored
 * call identifiers when the switch reports that a call's identifier has changed, and turns
 * identifiers into strings. The per-variant service-initiated and originated handlers take the
 * call id from the event, trace it, and drop the event if the upper-cased id equals resource
 * string 274. Otherwise they find the generic connection, record its CSTA id and pass control to
 * shared generic methods. The lookups and rewrites all read m_CSTAConnectionIDs, whose keys are
 * returned as connection ids and whose values are the variant-specific ConnectionID objects.
 */
using Telvirex.TWS.GenericClass;
using System;
using System.Collections;
using System.Xml.Serialization;
using Unigone.Asn1RT.Type;
using TWS_Constants;
using TWS_Interfaces;
using TWS_Logger;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {

        #region CSTAConnectionIDs

        /// <summary>
        /// Scans the table and returns the key of the first entry, in enumeration order, whose call
        /// part equals the argument's call part. The device part is never compared, so two
        /// connections on the same call resolve to whichever matching entry is reached first.
        /// Returns null when the table or the argument is null, or when nothing matches.
        /// </summary>
        private string getConnectionId(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID cstaConnectionID)
        {
            if (this.m_CSTAConnectionIDs == null || cstaConnectionID == null) return null;
            // The table object itself is the lock, so this scan is serialized with other code that
            // locks the same object. Every value is cast to this variant's ConnectionID, so a
            // value of another type would throw InvalidCastException.
            lock (this.m_CSTAConnectionIDs)
                foreach (DictionaryEntry entry in this.m_CSTAConnectionIDs)
                {
                    CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID._call call = ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)entry.Value).call();
                    // A stored entry may have no call part, so it is checked for null before
                    // Equals is called on it.
                    if (call != null && call.Equals(cstaConnectionID.call())) return (string)entry.Key;
                }
            return null;
        }

        /// <summary>
        /// A phase 3 identifier is a choice between a bare callID and Both, which holds a call and
        /// a device. Each stored entry and the argument are reduced to the string form of their
        /// callID, and those strings are compared. So a Both entry matches a bare callID argument
        /// with the same value, and a bare callID entry matches a Both argument.
        /// </summary>
        private string getConnectionId(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID cstaConnectionID)
        {
            if (this.m_CSTAConnectionIDs == null || cstaConnectionID == null) return null;
            lock (this.m_CSTAConnectionIDs)
                foreach (DictionaryEntry entry in this.m_CSTAConnectionIDs)
                {
                    CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID tmp = (CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)entry.Value;

                    // id stays null when the stored entry is neither a bare callID nor a Both.
                    String id = null;
                    if (tmp.IsBoth())
                    {
                        id = ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)entry.Value).Both.callID().ToString();
                    }
                    else if (tmp.IsCallID())
                    {
                        id = ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)entry.Value).callID().ToString();
                    }
                    // If the argument is neither form, no branch can return, and the method ends
                    // with null after the scan.
                    if (cstaConnectionID.IsBoth())
                    {
                        if (cstaConnectionID.Both.callID().ToString() == id) return (string)entry.Key;
                    }
                    else if (cstaConnectionID.IsCallID())
                    {
                        if (cstaConnectionID.callID().ToString() == id) return (string)entry.Key;
                    }
                }
            return null;
        }

        /// <summary>
        /// Compares the argument's CallID string with each entry's CallID using string equality.
        /// Choice.Sequence must be present on the argument and on every stored entry for this
        /// comparison to run.
        /// </summary>
        private string getConnectionId(CSTAp3XMLEd3.Ed3.ConnectionID cstaConnectionID)
        {
            if (this.m_CSTAConnectionIDs == null || cstaConnectionID == null) return null;
            lock (this.m_CSTAConnectionIDs)
                foreach (DictionaryEntry entry in this.m_CSTAConnectionIDs)
                    if (cstaConnectionID.Choice.Sequence.CallID.Equals(((CSTAp3XMLEd3.Ed3.ConnectionID)entry.Value).Choice.Sequence.CallID)) return (string)entry.Key;
            return null;
        }

        /// <summary>
        /// Same lookup as the Ed3 overload, applied to Ed4 identifiers.
        /// </summary>
        private string getConnectionId(CSTAp3XMLEd4.Ed4.ConnectionID cstaConnectionID)
        {
            if (this.m_CSTAConnectionIDs == null || cstaConnectionID == null) return null;
            lock (this.m_CSTAConnectionIDs)
                foreach (DictionaryEntry entry in this.m_CSTAConnectionIDs)
                    if (cstaConnectionID.Choice.Sequence.CallID.Equals(((CSTAp3XMLEd4.Ed4.ConnectionID)entry.Value).Choice.Sequence.CallID)) return (string)entry.Key;
            return null;
        }

        /// <summary>
        /// Handles a reported change of call identifier. The new call comes from the first element
        /// of the new list: the first connection in the Connections form, or the first endpoint in
        /// the Callinformation form. Every stored entry whose call equals the old identifier's call
        /// then has its call bytes overwritten, and each rewrite is traced. If the list is empty or
        /// is neither form, newCall stays null and no entry changes.
        /// </summary>
        private void changeCSTAConnectionIDCall(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID oldConnectionID,
                                           CSTAp1V3.CSTA_connection_states.ConnectionList newConnections)
        {
            if (oldConnectionID == null || newConnections == null) return;
            CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID._call newCall = null;
            if (newConnections.IsConnections() && (newConnections.Connections).Count > 0) newCall = ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)(newConnections.Connections[0])).call();
            else if (newConnections.IsCallinformation() && (newConnections.Callinformation).Count > 0) newCall = ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)(newConnections.Callinformation[0].Endpoint)).call();
            // Entries are changed in place through the Values collection. No key is added or
            // removed, so the enumeration is not invalidated.
            foreach (object o in this.m_CSTAConnectionIDs.Values)
            {
                // Example: the old call is 0x01 and the first new connection's call is 0x02. Every
                // stored entry whose call is 0x01 gets the bytes of 0x02, and all other entries
                // are left alone.
                if (newCall != null && ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)o).call().Equals(oldConnectionID.call()))
                {
                    ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)o).Call = newCall.ByteArrayValue;
                    // Trace message 266 receives the device, the old call's hex string and the
                    // rewritten entry's hex string.
                    TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(266), this.m_Device, oldConnectionID.call().HexStringValue, ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)o).call().HexStringValue);
                }
            }
        }

        /// <summary>
        /// A phase 2 list element is a choice of four forms, each carrying a new connection. The
        /// first form whose new connection has a call supplies newCall. Only the first list element
        /// is examined.
        /// </summary>
        private void changeCSTAConnectionIDCall(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID oldConnectionID,
                                          CSTAp2V3.CSTA_connection_states.ConnectionList newConnections)
        {
            if (oldConnectionID == null || newConnections == null) return;
            CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID._call newCall = null;
            if (newConnections.Count > 0)
            {
                CSTAp2V3.CSTA_connection_states.ConnectionList._element_ connexion = newConnections[0];
                if (connexion.IsNewConnectionOnly() && connexion.NewConnectionOnly.HasCall()) newCall = connexion.NewConnectionOnly.call();
                else if (connexion.IsNewConnectionAndDeviceID() && connexion.NewConnectionAndDeviceID.NewConnection.HasCall()) newCall = connexion.NewConnectionAndDeviceID.NewConnection.call();
                else if (connexion.IsNewAndOldConnections() && connexion.NewAndOldConnections.NewConnection.HasCall()) newCall = connexion.NewAndOldConnections.NewConnection.call();
                else if (connexion.IsAllInformation() && connexion.AllInformation.NewConnection.HasCall()) newCall = connexion.AllInformation.NewConnection.call();
                // The scan runs only when the list has at least one element. Matching and
                // rewriting then work as in the phase 1 overload.
                foreach (object o in this.m_CSTAConnectionIDs.Values)
                {
                    if (newCall != null && ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)o).call().Equals(oldConnectionID.call()))
                    {
                        ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)o).Call = newCall.ByteArrayValue;
                        TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(266), this.m_Device, oldConnectionID.call().HexStringValue, ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)o).call().HexStringValue);
                    }
                }
            }
        }

        /// <summary>
        /// newCall is the callID of the first element's new connection, whether that connection is
        /// a bare callID or a Both. Each stored entry is then matched according to its own form: a
        /// bare callID entry against the old identifier's callID, a Both entry against the old
        /// identifier's Both callID.
        /// </summary>
        private void changeCSTAConnectionIDCall(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID oldConnectionID,
                                          CSTAp3V3.CSTA_connection_states.ConnectionList newConnections)
        {
            if (oldConnectionID == null || newConnections == null) return;
            CSTAp3V3.CSTA_call_connection_identifiers.CallID newCall = null;
            if (newConnections.Count > 0)
            {
                CSTAp3V3.CSTA_connection_states.ConnectionList._element_ connexion = newConnections[0];
                if (connexion.HasNewConnection() && ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)(connexion.NewConnection)).IsCallID()) newCall = ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)(connexion.NewConnection)).callID();
                else if (connexion.HasNewConnection() && ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)(connexion.NewConnection)).IsBoth()) newCall = ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)(connexion.NewConnection)).Both.callID();
                foreach (object o in this.m_CSTAConnectionIDs.Values)
                {
                    // A bare callID entry that matches while there is no new call is left as it
                    // is, with no trace.
                    if (((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)o).IsCallID())
                    {
                        if (newCall != null && ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)o).callID().Equals(oldConnectionID.callID()))
                        {
                            ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)o).CallID = newCall.ByteArrayValue;
                            TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(266), this.m_Device, oldConnectionID.callID().HexStringValue, ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)o).callID().HexStringValue);
                        }
                    }
                    else if (((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)o).IsBoth() && ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)o).Both.callID().Equals(oldConnectionID.Both.callID()))
                    {
                        // A matching Both entry with no new call keeps its old callID, and message
                        // 267 is traced instead of the rewrite message.
                        if (newCall != null)
                        {
                            ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)o).Both.CallID = newCall.ByteArrayValue;
                            TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(266), this.m_Device, oldConnectionID.Both.callID().HexStringValue, ((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)o).Both.callID().HexStringValue);
                        }
                        else TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(267), this.m_Device);
                    }
                }
            }
        }

        /// <summary>
        /// newCall is the CallID of the first list item's new connection. Every stored entry whose
        /// CallID equals the old identifier's CallID is rewritten with it. If the new CallID is
        /// null, empty or whitespace, the entry is given the old CallID again, so it stays exactly
        /// as it was but is still traced.
        /// </summary>
        private void changeCSTAConnectionIDCall(CSTAp3XMLEd3.Ed3.ConnectionID oldConnectionID,
                                        CSTAp3XMLEd3.Ed3.ConnectionList newConnections)
        {
            if (oldConnectionID == null || newConnections == null) return;
            String newCall = null;
            if (newConnections.ConnectionListItem_list.Count > 0)
            {
                newCall = ((CSTAp3XMLEd3.Ed3.ConnectionID)((CSTAp3XMLEd3.Ed3.ConnectionListItem)(newConnections.ConnectionListItem_list.Get(0))).NewConnection).Choice.Sequence.CallID;
                foreach (object o in this.m_CSTAConnectionIDs.Values)
                {
                    // Entries with a null CallID are skipped before Equals is called on them.
                    if (((CSTAp3XMLEd3.Ed3.ConnectionID)o).Choice.Sequence.CallID != null && ((CSTAp3XMLEd3.Ed3.ConnectionID)o).Choice.Sequence.CallID.Equals(oldConnectionID.Choice.Sequence.CallID))
                    {
                        if (String.IsNullOrWhiteSpace(newCall)) ((CSTAp3XMLEd3.Ed3.ConnectionID)o).Choice.Sequence.CallID = oldConnectionID.Choice.Sequence.CallID;
                        else ((CSTAp3XMLEd3.Ed3.ConnectionID)o).Choice.Sequence.CallID = newCall;
                        TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(266), this.m_Device, oldConnectionID.Choice.Sequence.CallID, ((CSTAp3XMLEd3.Ed3.ConnectionID)o).Choice.Sequence.CallID);
                    }
                }
            }
        }

        /// <summary>
        /// Same rewrite as the Ed3 overload, applied to Ed4 identifiers.
        /// </summary>
        private void changeCSTAConnectionIDCall(CSTAp3XMLEd4.Ed4.ConnectionID oldConnectionID,
                                       CSTAp3XMLEd4.Ed4.ConnectionList newConnections)
        {
            if (oldConnectionID == null || newConnections == null) return;
            String newCall = null;
            if (newConnections.ConnectionListItem_list.Count > 0)
            {
                newCall = ((CSTAp3XMLEd4.Ed4.ConnectionID)((CSTAp3XMLEd4.Ed4.ConnectionListItem)(newConnections.ConnectionListItem_list.Get(0))).NewConnection).Choice.Sequence.CallID;
                foreach (object o in this.m_CSTAConnectionIDs.Values)
                {
                    if (((CSTAp3XMLEd4.Ed4.ConnectionID)o).Choice.Sequence.CallID != null && ((CSTAp3XMLEd4.Ed4.ConnectionID)o).Choice.Sequence.CallID.Equals(oldConnectionID.Choice.Sequence.CallID))
                    {
                        if (String.IsNullOrWhiteSpace(newCall)) ((CSTAp3XMLEd4.Ed4.ConnectionID)o).Choice.Sequence.CallID = oldConnectionID.Choice.Sequence.CallID;
                        else ((CSTAp3XMLEd4.Ed4.ConnectionID)o).Choice.Sequence.CallID = newCall;
                        TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(266), this.m_Device, oldConnectionID.Choice.Sequence.CallID, ((CSTAp3XMLEd4.Ed4.ConnectionID)o).Choice.Sequence.CallID);

                    }
                }
            }
        }

        #endregion

        #region ConnectionIDToString

        /// <summary>
        /// Returns the call part as a hex string, or null when the identifier has no call part. The
        /// device part never appears in the result.
        /// </summary>
        private string getConnectionIdToString(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID cstaConnectionID)
        {
            if (cstaConnectionID.Call != null) return cstaConnectionID.call().HexStringValue;
            return null;
        }

        private string getConnectionIdToString(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID cstaConnectionID)
        {
            if (cstaConnectionID.Call != null) return cstaConnectionID.call().HexStringValue;
            return null;
        }

        /// <summary>
        /// A bare callID gives its hex string, a Both gives the hex string of its callID, and any
        /// other form gives null.
        /// </summary>
        private string getConnectionIdToString(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID cstaConnectionID)
        {
            if (cstaConnectionID.IsCallID())
                return cstaConnectionID.callID().HexStringValue;
            if (cstaConnectionID.IsBoth()) return cstaConnectionID.Both.callID().HexStringValue;
            return null;
        }

        /// <summary>
        /// The XML editions already carry the CallID as a string, so it is returned unchanged and
        /// may be null.
        /// </summary>
        private string getConnectionIdToString(CSTAp3XMLEd3.Ed3.ConnectionID cstaConnectionID)
        {
            return cstaConnectionID.Choice.Sequence.CallID;
        }

        private string getConnectionIdToString(CSTAp3XMLEd4.Ed4.ConnectionID cstaConnectionID)
        {
            return cstaConnectionID.Choice.Sequence.CallID;
        }

        /// <summary>
        /// Gives the same result as the phase 3 getConnectionIdToString. The phase 3 event handlers
        /// call this name when they extract the call id to filter on.
        /// </summary>
        private string getCSTAp3ConnectionIdToString(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID cstaConnectionID)
        {
            if (cstaConnectionID.IsCallID())
                return cstaConnectionID.callID().HexStringValue;
            if (cstaConnectionID.IsBoth()) return cstaConnectionID.Both.callID().HexStringValue;
            return null;
        }

        private string getCSTAp3ConnectionIdToString(CSTAp3XMLEd3.Ed3.ConnectionID cstaConnectionID)
        {
            return cstaConnectionID.Choice.Sequence.CallID;
        }

        private string getCSTAp3ConnectionIdToString(CSTAp3XMLEd4.Ed4.ConnectionID cstaConnectionID)
        {
            return cstaConnectionID.Choice.Sequence.CallID;
        }

        #endregion

        #region ProcessCSTAEvent

        #region serviceInitiatedEvent
        /// <summary>
        /// Traitement des événement d'initiation de service CSTA pour les PBX CSTAp1
        /// </summary>
        /// <param name="e"></param>
        public void onCSTAp1serviceInitiatedEvent(CSTAp1V3.CSTA_service_initiated_event.ServiceInitiatedEventInfo e)
        {
            // vérification que l'évènement n'est pas déjà connu ou déjà traité
            string callId = ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)e.InitiatedConnection).call().HexStringValue;
            // The call id is traced before filtering, so dropped events still appear in the trace.
            TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(426), this.m_Device, callId);
            // An event whose upper-cased call id equals resource string 274 is traced and ignored
            // before any connection is looked up or changed. callId must be non-null at this
            // point, because ToUpper is called on it.
            if (callId.ToUpper() == cRes.Resources.getResourceString(274))
            {
                TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(428), this.m_Device, callId);
                return;
            }

            // on détermine la connexion associée à l'évènement
            CGenericConnection connection = getConnection((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)e.InitiatedConnection);
            // The same identifier is stored on the connection as m_cstaId, as the hex string of
            // its call part.
            connection.m_cstaId = this.getConnectionIdToString((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)e.InitiatedConnection);

            // on traite la suite en appelant la méthode générique
            this.serviceInitiatedEvent(connection, this.getStateReason(e.Cause));

        }
        /// <summary>
        /// Traitement des événement d'initiation de service CSTA pour les PBX CSTAp2
        /// </summary>
        /// <param name="e"></param>
        public void onCSTAp2serviceInitiatedEvent(CSTAp2V3.CSTA_service_initiated_event.ServiceInitiatedEvent e)
        {
            // vérification que l'évènement n'est pas déjà connu ou déjà traité
            string callId = ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)e.InitiatedConnection).call().HexStringValue;
            // Same trace and filter as the phase 1 handler, using the phase 2 message numbers.
            TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(429), this.m_Device, callId);
            if (callId.ToUpper() == cRes.Resources.getResourceString(274))
            {
                TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(431), this.m_Device, callId);
                return;
            }

            // on détermine la connexion associée à l'évènement
            CGenericConnection connection = getConnection((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)e.InitiatedConnection);
            // m_cstaId is set before the correlator data and the timestamp are applied.
            connection.m_cstaId = this.getConnectionIdToString((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)e.InitiatedConnection);

            // correction à la volée pour certaine connexion (problème PBX?)
            if (this.lastCorrelatorData != null)
            {
                setCorrelatorData(connection, this.lastCorrelatorData);
            }

            // The connection receives its event timestamp before the generic handler runs.
            setEventTimeStamp(connection);

            // on traite la suite en appelant la méthode générique
            this.serviceInitiatedEvent(connection, this.getStateReason(e.Cause));
        }
        /// <summary>
        /// Traitement des événement d'initiation de service CSTA pour les PBX CSTAp3
        /// </summary>
        /// <param name="e"></param>
        public void onCSTAp3serviceInitiatedEvent(CSTAp3V3.CSTA_service_initiated_event.ServiceInitiatedEvent e)
        {
            // vérification que l'évènement n'est pas déjà connu ou déjà traité
            string callId = this.getCSTAp3ConnectionIdToString((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)e.InitiatedConnection);
            TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(432), this.m_Device, callId);
            if (callId.ToUpper() == cRes.Resources.getResourceString(274))
            {
                TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(433), this.m_Device, callId);
                return;
            }

            // The connection is looked up before the filter can no longer apply and before
            // m_cstaId is assigned below.
            CGenericConnection connection = getConnection((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)e.InitiatedConnection);

            if (this.m_pbxType == EPbxType.XIVO)
            {
                if (e.HasCallLinkageData() && ((CSTAp3V3.CSTA_call_control.CallLinkageData)e.CallLinkageData).HasThreadData())
                {
                    String threadId = ((CSTAp3V3.CSTA_call_control.ThreadLinkageID)((CSTAp3V3.CSTA_call_control.ThreadData)((CSTAp3V3.CSTA_call_control.CallLinkageData)e.CallLinkageData).ThreadData).ThreadLinkageID).GloballyUniqueThreadID.ToString();
                }
            }

            // m_cstaId is set from the same initiating identifier, and then the generic handler
            // takes over.
            connection.m_cstaId = getConnectionIdToString((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)e.InitiatedConnection);
            serviceInitiatedEvent(connection, this.getStateReason(e.Cause));
        }

        /// <summary>
        /// Traitement des événement d'initiation de service CSTA pour les PBX CSTAp3xml
        /// </summary>
        /// <param name="e"></param>
        public void onCSTAp3serviceInitiatedEvent(CSTAp3XMLEd3.Ed3.ServiceInitiatedEvent e)
        {

            // vérification que l'évènement n'est pas déjà connu ou déjà traité
            string callId = this.getCSTAp3ConnectionIdToString((CSTAp3XMLEd3.Ed3.ConnectionID)e.InitiatedConnection);
            // The XML editions reuse the phase 3 trace and filter message numbers.
            TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(432), this.m_Device, callId);
            if (callId.ToUpper() == cRes.Resources.getResourceString(274))
            {
                TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(433), this.m_Device, callId);
                return;
            }

            // For IPODYSSEE switches, the number of the initiating connection's device is kept as
            // the current phone set. This cast requires the DeviceID to be a LocalDeviceID.
            if (this.m_pbxType == EPbxType.IPODYSSEE)
            {
                this.m_currentPhoneSet = ((CSTAp3XMLEd3.Ed3.LocalDeviceID)((CSTAp3XMLEd3.Ed3.ConnectionID)e.InitiatedConnection).Choice.Sequence.DeviceID).Number;
            }

            CGenericConnection connection = getConnection((CSTAp3XMLEd3.Ed3.ConnectionID)e.InitiatedConnection);
            // The event cause is mapped by the XML-specific reason converter, not by
            // getStateReason.
            this.serviceInitiatedEvent(connection, this.CSTAp3XMLEd3_getStateReason(e.Cause));
        }

        /// <summary>
        /// Traitement des événement d'initiation de service CSTA pour les PBX CSTAp3xml Ed4
        /// </summary>
        /// <param name="e"></param>
        public void onCSTAp3serviceInitiatedEvent(CSTAp3XMLEd4.Ed4.ServiceInitiatedEvent e)
        {
            // vérification que l'évènement n'est pas déjà connu ou déjà traité
            string callId = this.getCSTAp3ConnectionIdToString((CSTAp3XMLEd4.Ed4.ConnectionID)e.InitiatedConnection);
            // Ed4 events pass through the same trace and filter as Ed3 events.
            TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(432), this.m_Device, callId);
            if (callId.ToUpper() == cRes.Resources.getResourceString(274))
            {
                TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(433), this.m_Device, callId);
                return;
            }

            CGenericConnection connection = getConnection((CSTAp3XMLEd4.Ed4.ConnectionID)e.InitiatedConnection);
            // The Ed4 call id string is stored on the connection before the generic handler runs.
            connection.m_cstaId = this.getConnectionIdToString((CSTAp3XMLEd4.Ed4.ConnectionID)e.InitiatedConnection);
            // The Ed4 cause is also mapped by CSTAp3XMLEd3_getStateReason.
            this.serviceInitiatedEvent(connection, this.CSTAp3XMLEd3_getStateReason(e.Cause));
        }


        /// <summary>
        /// Méthode générique de traitement des événements indiquant l'initiation d'un service
        /// Traite notamment les transfert
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="reason"></param>
        private void serviceInitiatedEvent(CGenericConnection connection, TWS_Constants.EStateReason reason)
        {
            // On OMNI_ONE switches this method returns at once, so the connection, the CCos and
            // the clients are all left untouched.
            if (this.m_pbxType == EPbxType.OMNI_ONE) return;

            // Message 434 traces the event's reason next to the connection's reason, the device's
            // pending action and the connection's state, all as they were before this method
            // changed them.
            TWS_Logger.CLogger.Info(cRes.Resources.getResourceString(434), reason, connection.m_currentReason, m_currentAction, connection.m_currentState);

            // définition de l'appel comme initié et échange
            connection.m_currentState = EConnectionState.CONNECTION_STATE_INITIATED;
            // Initiated becomes both the current and the last state. Direction and sub-state are
            // set to the forward-event marker, and the next action is set to resource string 436.
            // That next action is cleared again near the end of this method.
            connection.m_lastState = connection.m_currentState;
            connection.m_connectionDirection = EConnectionDirection.CONNECTION_STATE_EVENT_FORWARD;
            connection.m_currentReason = reason;
            connection.m_currentSubState = EConnectionState.CONNECTION_STATE_EVENT_FORWARD;
            connection.m_NextActionCall = cRes.Resources.getResourceString(436);

            // This runs after the state fields are assigned. It receives the connection by
            // reference, so it may replace it.
            updateConnectionInfo(ref connection, null, null);

            // recupere ancien cco de la connexion
            CGenericCCo newCCo = null;
            // The currently active CCo is the candidate parent for a transfer, and only its first
            // connection is examined.
            CGenericCCo oldCCo = getGenericActiveCco();
            if (oldCCo != null)
            {
                // This indexing requires the active CCo's connection array to have at least one
                // slot.
                CGenericConnection oldCCoConnection = oldCCo.m_Connections[0];
                if (oldCCoConnection != null)
                {
                    TWS_Logger.CLogger.Info(cRes.Resources.getResourceString(437), oldCCoConnection.m_currentState.ToString(), oldCCoConnection.m_currentReason, reason, connection.m_currentReason, m_currentAction, connection.m_currentState);
                }
                else
                {
                    TWS_Logger.CLogger.Info(cRes.Resources.getResourceString(438), reason, connection.m_currentReason, m_currentAction, connection.m_currentState);
                }

                if (oldCCoConnection != null)
                {
                    // Grouping is considered only when that first connection is in the null or
                    // connected state and the CCo holds a single connection. That means an array
                    // of length 1, or a second slot that is null.
                    if (oldCCoConnection.m_currentState == TWS_Constants.EConnectionState.CONNECTION_STATE_NULL ||
                        oldCCoConnection.m_currentState == TWS_Constants.EConnectionState.CONNECTION_STATE_CONNECTED)
                    {
                        if (oldCCo.m_Connections.Length == 1 || oldCCo.m_Connections[1] == null)
                        {
                            // A transfer is recognized from the old connection's reason, the
                            // event's reason or the device's pending action. Example: the device's
                            // pending action is DEVICE_ACTION_TRANSFER_CALL and the old connection
                            // is connected alone. The new connection then becomes the old one's
                            // child, shares its CCo and is marked as transferring.
                            if (oldCCoConnection.m_currentReason == TWS_Constants.EStateReason.STATE_REASON_TRANSFERRING ||
                            reason == TWS_Constants.EStateReason.STATE_REASON_TRANSFERRING ||
                            m_currentAction == EDeviceAction.DEVICE_ACTION_TRANSFER_CALL)
                            {
                                // Root and child links are set in both directions, each side
                                // holding the other's connection id.
                                connection.connectionRoot = oldCCoConnection.m_connectionId;
                                oldCCoConnection.connectionChild = connection.m_connectionId;
                                newCCo = oldCCo;
                                connection.m_currentReason = TWS_Constants.EStateReason.STATE_REASON_TRANSFERRING;
                            }
                            else
                            {
                                // Transfert client
                                // On envoie Transferring sur serviceInitiatedEvent pour l'IVR puis sur originatedEvent pour l'humain
                                // Il y a donc Transfert avant l'établissment de la connexion, il faut donc regrouper les deux connexions
                                if (m_pbxType == EPbxType.OMNI_SIP && reason == EStateReason.STATE_REASON_SINGLE_STEP_TRANSFER || m_pbxType == EPbxType.SKYPRO)
                                {
                                    connection.connectionRoot = oldCCoConnection.m_connectionId;
                                    oldCCoConnection.connectionChild = connection.m_connectionId;
                                    newCCo = oldCCo;
                                    connection.m_currentReason = TWS_Constants.EStateReason.STATE_REASON_TRANSFERRING;

                                }
                            }
                        }
                    }
                }
            }

            // When no grouping was chosen, the connection gets its CCo from getCco.
            if (newCCo == null)
            {
                newCCo = getCco(connection);
            }

            // Both the connection and the CCo are passed by reference, so updateCCo may replace
            // either one.
            updateCCo(ref connection, ref newCCo);

            if (connection != null)
            {
                // The device's queueGuid, when it is set, is copied onto the connection.
                if (queueGuid != null)
                {
                    connection.m_queueGuid = this.queueGuid;
                }

                // The connection refreshes its state, then the conversation speakers and the
                // generic user are updated, and finally the connection is sent to web clients.
                connection.setCurrentState();
                updateConversationSpeakers(connection);

                connection.updateGenericUser();

                if (this != null)
                {
                    WebClientSendConnectionEvent(connection);
                }
            }

            // envoi de l'événement au CCO
            sendGenericEvent(genericCCos);
            // Generic events go to all CCos first. Then a supervision event is sent carrying the
            // state of the CCo chosen above.
            sendGenericSupervisionEvent(connection, newCCo.m_ccoState);

            // The next-action marker set at the start therefore lasts only through the
            // notifications above.
            connection.m_NextActionCall = string.Empty;

            // Active info is refreshed last, using the CCo and connection as the earlier steps
            // left them.
            updateActiveInfo(ref newCCo, ref connection);
        }
        #endregion serviceInitiatedEvent

        #region originatedEvent
        /// <summary>
        /// Traitement des événement d'originated Event pour les PBX CSTAp1
        /// </summary>
        /// <param name="e"></param>
        public void onCSTAp1originatedEvent(CSTAp1V3.CSTA_originated_event.OriginatedEventInfo e)
        {
            // vérification que l'évènement n'est pas déjà connu ou déjà traité
            string callId = ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)e.OriginatedConnection).call().HexStringValue;
            // Originated events use the same trace and filter pattern, with their own message
            // numbers.
            TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(439), this.m_Device, callId);
            if (callId.ToUpper() == cRes.Resources.getResourceString(274))
            {
                TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(441), this.m_Device, callId);
                return;
            }

            // on détermine la connexion associée à l'évènement
            CGenericConnection connection = getConnection((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)e.OriginatedConnection);
            // m_cstaId is set from the originating connection's call part.
            connection.m_cstaId = this.getConnectionIdToString((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)e.OriginatedConnection);
            // The called device is converted and the cause is mapped before the generic
            // originatedEvent is called.
            this.originatedEvent(connection, this.getCalledDevice((CSTAp1V3.CSTA_device_identifiers.CalledDeviceID)e.CalledDevice),
                                 this.getStateReason(e.Cause));
        }


        /// <summary>
        /// Traitement des événement d'originated Event pour les PBX CSTAp2
        /// </summary>
        /// <param name="e"></param>
        public void onCSTAp2originatedEvent(CSTAp2V3.CSTA_originated_event.OriginatedEvent e)
        {
            // vérification que l'évènement n'est pas déjà connu ou déjà traité
            string callId = ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)e.OriginatedConnection).call().HexStringValue;
            // Phase 2 originated events are traced and filtered in the same way.
            TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(442), this.m_Device, callId);
            if (callId.ToUpper() == cRes.Resources.getResourceString(274))
            {
                TWS_Logger.ClTrace.WriteLine(cRes.Resources.getResourceString(444), this.m_Device, callId);
                return;
            }

            // on détermine la connexion associée à l'évènement
            CGenericConnection connection = getConnection((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)e.OriginatedConnection);
            connection.m_cstaId = this.getConnectionIdToString((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)e.OriginatedConnection);
            // Correlator data carried in the event takes precedence. Otherwise the device's last
            // stored correlator data is applied.
            if (e.HasCorrelatorData())
            {
                setCorrelatorData(connection, e.CorrelatorData);
            }
            else
            {
                setCorrelatorData(connection, this.lastCorrelatorData);
            }

            // The timestamp is set after the correlator data, as in the phase 2 service-initiated
            // handler.
            setEventTimeStamp(connection);
            // The phase 2 called device and cause are converted before the generic originatedEvent
            // is called.
            this.originatedEvent(connection, this.getCalledDevice((CSTAp2V3.CSTA_device_identifiers.CalledDeviceID)e.CalledDevice),
                                 this.getStateReason(e.Cause));
        }
        #endregion originatedEvent

        #endregion

    }
}
