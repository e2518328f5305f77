/*
 * Translates the device, connection and cause values carried by the CSTAp1V3, CSTAp2V3 and
 * CSTAp3V3 types and the XML Ed3 and Ed4 types into the plain strings and enums that Device works
 * with. Each helper has one overload per encoding. The non-XML overloads mostly reduce to
 * getDeviceIdentifier, and the XML ones mostly reduce to telFromTelURI. The getConnection
 * overloads share the m_CSTAConnectionIDs table, which maps a string key to the protocol
 * ConnectionID object, and getCSTAConnectionID reads that table back. Each getConnection overload
 * finds or registers its entry under a lock and then passes the key to the string-based
 * getConnection. The getOtherPartiesNumbers overloads turn a connection list into the dialing
 * numbers of the parties other than m_Device.
 */
using System;
using System.Collections;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Interfaces;
using TWS_Logger;
using CSTAp1V3;
using CSTAp2V3;
using CSTAp3V3;
using CSTAp3XMLEd3;
using CSTAp3XMLEd4;
using Unigone.Asn1RT.Util;

namespace Telvirex.TWS.Server.CTI
{
	public partial class Device : CGenericDevice, IDevice
	{        
		#region private private methods -> CSTA pbx types specific logic 

		/// <summary>
		/// Calling-device overloads for the non-XML encodings return an empty string unless the
		/// choice holds a device identifier. In that case they cast it to the encoding's identifier
		/// type and pass it to getDeviceIdentifier.
		/// </summary>
		private string getCallingDevice(CSTAp1V3.CSTA_device_identifiers.CallingDeviceID di)
		{
			return di.IsDeviceIdentifier() ? getDeviceIdentifier((CSTAp1V3.CSTA_device_identifiers.ExtendedDeviceID)di.DeviceIdentifier) : string.Empty;
		}

		private string getCallingDevice(CSTAp2V3.CSTA_device_identifiers.CallingDeviceID di)
		{
			if (!di.IsDeviceIdentifier())
				return string.Empty;
			return getDeviceIdentifier((CSTAp2V3.CSTA_device_identifiers.ExtendedDeviceID)di.DeviceIdentifier);
		}

		private string getCallingDevice(CSTAp3V3.CSTA_device_identifiers.CallingDeviceID di)
		{
			if (!di.IsDeviceIdentifier())
				return string.Empty;
			return getDeviceIdentifier((CSTAp3V3.CSTA_device_identifiers.DeviceID)di.DeviceIdentifier);
		}

		/// <summary>
		/// The XML forms have no choice to test, so they hand Number straight to telFromTelURI
		/// without the null check that getCalledDevice applies.
		/// </summary>
		private string getCallingDevice(CSTAp3XMLEd3.Ed3.DeviceID di)
		{
			return telFromTelURI(di.Number);
		}

		private string getCallingDevice(CSTAp3XMLEd4.Ed4.DeviceID di)
		{
			return telFromTelURI(di.Number);
		}

		private string getCalledDevice(CSTAp1V3.CSTA_device_identifiers.CalledDeviceID di)
		{
			if (!di.IsDeviceIdentifier())
				return string.Empty;
			return getDeviceIdentifier((CSTAp1V3.CSTA_device_identifiers.ExtendedDeviceID)di.DeviceIdentifier);
		}

		private string getCalledDevice(CSTAp2V3.CSTA_device_identifiers.CalledDeviceID di)
		{
			if (!di.IsDeviceIdentifier())
				return string.Empty;
			return getDeviceIdentifier((CSTAp2V3.CSTA_device_identifiers.ExtendedDeviceID)di.DeviceIdentifier);
		}

		private string getCalledDevice(CSTAp3V3.CSTA_device_identifiers.CalledDeviceID di)
		{
			if (!di.IsDeviceIdentifier())
				return string.Empty;
			return getDeviceIdentifier((CSTAp3V3.CSTA_device_identifiers.DeviceID)di.DeviceIdentifier);
		}

        /// <summary>
        /// Unlike getCallingDevice, a null Number gives an empty string here instead of reaching
        /// telFromTelURI.
        /// </summary>
        private string getCalledDevice(CSTAp3XMLEd3.Ed3.DeviceID di)
        {
            if (di.Number != null)
            {
                return telFromTelURI(di.Number);
            }
            return string.Empty;
        }

        private string getCalledDevice(CSTAp3XMLEd4.Ed4.DeviceID di)
        {
            if (di.Number != null)
            {
                return telFromTelURI(di.Number);
            }
            return string.Empty;
        }

        /// <summary>
        /// Yields the dialled number of a redirection. When the choice is not Numberdialed, the
        /// three non-XML overloads return null while the XML overloads below return string.Empty,
        /// so callers must treat both null and empty as no number.
        /// </summary>
        private string getRedirectionDevice(CSTAp1V3.CSTA_device_identifiers.RedirectionDeviceID di)
		{
			if (!di.IsNumberdialed())
				return null;
			return getDeviceIdentifier((CSTAp1V3.CSTA_device_identifiers.ExtendedDeviceID)di.Numberdialed);
		}

		private string getRedirectionDevice(CSTAp2V3.CSTA_device_identifiers.RedirectionDeviceID di)
		{
			if (!di.IsNumberdialed())
				return null;
			return getDeviceIdentifier((CSTAp2V3.CSTA_device_identifiers.ExtendedDeviceID)di.Numberdialed);
		}

		private string getRedirectionDevice(CSTAp3V3.CSTA_device_identifiers.RedirectionDeviceID di)
		{
			if (!di.IsNumberdialed())
				return null;
			return getDeviceIdentifier((CSTAp3V3.CSTA_device_identifiers.DeviceID)di.Numberdialed);
		}

        /// <summary>
        /// The XML choice is unwrapped to its DeviceID and only its Number field is used; any other
        /// choice gives string.Empty.
        /// </summary>
        private string getRedirectionDevice(CSTAp3XMLEd3.Ed3.RedirectionDeviceID di)
        {
            if (di.Choice.IsNumberDialed())
            {
                return telFromTelURI(((CSTAp3XMLEd3.Ed3.DeviceID)di.Choice.NumberDialed).Number);
            }
            return string.Empty;
        }

        private string getRedirectionDevice(CSTAp3XMLEd4.Ed4.RedirectionDeviceID di)
        {
            if (di.Choice.IsNumberDialed())
            {
                return telFromTelURI(((CSTAp3XMLEd4.Ed4.DeviceID)di.Choice.NumberDialed).Number);
            }
            return string.Empty;
        }

		/// <summary>
		/// Maps a numeric event cause from the non-XML encodings to an EStateReason, and several
		/// codes share one result: 3 and 12 both give ESR_Hooked. Any code not listed falls through
		/// to ESR_Accepted, so an unrecognised cause is reported as accepted rather than unknown.
		/// </summary>
		private EStateReason getStateReason(int cstaEventCause)
		{
			switch (cstaEventCause)
			{
				case 6: 
				case 7:
				case 8:
				case 9:
				case 28:
					return EStateReason.ESR_Adjusted;
				case 14:
					return EStateReason.ESR_Rejected;
				case 3:
					return EStateReason.ESR_Hooked;
				case 12:
					return EStateReason.ESR_Hooked;
				case 48:
					return EStateReason.ESR_Accepted;
				case 32:
					return EStateReason.ESR_Accepted;
				case 52:
					return EStateReason.ESR_Accepted;
				case 37:
					return EStateReason.ESR_Overflowed;
				case 22:
					return EStateReason.ESR_Picked;
				case 44:
					return EStateReason.ESR_Executed;
				case 25:
					return EStateReason.ESR_Parked;
				default:
					return EStateReason.ESR_Accepted;
			}
		}

		/// <summary>
		/// Cause mapping for the XML encodings, with its own code set. Unlike getStateReason,
		/// unlisted codes give ESR_Unknown, and 86 is the only code that reaches ESR_Reported.
		/// Example: 22 returns ESR_Adjusted here but ESR_Picked in getStateReason.
		/// </summary>
		private EStateReason CSTAp3XMLEd3_getStateReason(int cstaEventCause)
		{
			switch (cstaEventCause)
			{
				case 19:
				case 20:
				case 21:
				case 22:
				case 95:
					return EStateReason.ESR_Adjusted;
				case 37:
					return EStateReason.ESR_Rejected;
				case 14:
					return EStateReason.ESR_Hooked;
				case 25:
					return EStateReason.ESR_Hooked;
				case 78:
					return EStateReason.ESR_Accepted;
				case 77:
					return EStateReason.ESR_Accepted;
				case 103:
					return EStateReason.ESR_Accepted;
				case 109:
					return EStateReason.ESR_Accepted;
				case 30:
					return EStateReason.ESR_Overflowed;
				case 70:
					return EStateReason.ESR_Picked;
				case 86:
					return EStateReason.ESR_Reported;
				default:
					return EStateReason.ESR_Unknown;
			}
		}

		/// <summary>
		/// Converts a local connection-info code to EConnectionState. Each of 0 through 6 maps to
		/// one state (4 gives ECS_Held), and anything else, negatives included, gives ECS_Unknown.
		/// </summary>
		private EConnectionState getLocalConnectionState(int cstaLocalConnectionInfo)
		{
			switch (cstaLocalConnectionInfo)
			{
				case 2:
					return EConnectionState.ECS_Ringing;
				case 3:
					return EConnectionState.ECS_Connected;
				case 6:
					return EConnectionState.ECS_OtherPartyDisconnected;
				case 4:
					return EConnectionState.ECS_Held;
				case 1:
					return EConnectionState.ECS_Initiated;
				case 0:
					return EConnectionState.ECS_Null;
				case 5:
					return EConnectionState.ECS_Queued;
				default:
					return EConnectionState.ECS_Unknown;
			}
		}

        /// <summary>
        /// Collects the dialing numbers in a CSTAp1V3 connection list, excluding any equal to
        /// m_Device; a null list yields an empty list, never null. The list arrives as one of two
        /// choices, call information or bare connection IDs, and each is read by its own loop.
        /// </summary>
        private IList getOtherPartiesNumbers(CSTAp1V3.CSTA_connection_states.ConnectionList newConnections)
		{
			IList list = new ArrayList();
			if (newConnections != null)
			{
				if (newConnections.IsCallinformation())
				{
					for (int i = 0 ; i < newConnections.Callinformation.Count ; i++)
					{
						CSTAp1V3.CSTA_connection_states.CallInfo._element_ element = newConnections.Callinformation[i];
						CSTAp1V3.CSTA_device_identifiers.DeviceID di = null;
						// A static endpoint takes precedence. Otherwise the endpoint's device is
						// used only when it is a static ID, so dynamic IDs contribute no number.
						if (element.HasStaticEndpoint())
						{
							di = element.StaticEndpoint;
						}
						else
						{	
							if (element.Endpoint.HasDevice() && element.Endpoint.Device.IsStaticID())
								di =element.Endpoint.Device.StaticID;
						}
						// Entries without a dialing number are skipped silently. Only values equal
						// to m_Device are excluded, and a number repeated among other parties is
						// added each time it appears.
						if (di != null && di.IsDialingNumber() && !m_Device.Equals(di.DialingNumber))
						{
							string value = di.DialingNumber;
							list.Add(value);
						}
					}
				}
				else if (newConnections.IsConnections())
				{
					for (int i = 0 ; i < newConnections.Connections.Count ; i++)
					{
						CSTAp1V3.CSTA_connection_states.ConnectionIDList._element_ element = newConnections.Connections[i];
						CSTAp1V3.CSTA_device_identifiers.DeviceID di = null;
						if (element.HasDevice() && element.Device.IsStaticID())
							di = element.Device.StaticID;
						if (di != null && di.IsDialingNumber() && !m_Device.Equals(di.DialingNumber))
						{
							string value = di.DialingNumber;
							list.Add(value);
						}
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Gives the same result for the CSTAp2V3 list, whose elements are a choice of six shapes;
		/// each shape supplies its DeviceID from a different field, and the first matching branch
		/// wins. As a side effect, the method also records conference connection data.
		/// </summary>
		private IList getOtherPartiesNumbers(CSTAp2V3.CSTA_connection_states.ConnectionList newConnections)
		{
			IList list = new ArrayList();
			// Created here because the NewConnectionAndDeviceID branch below writes to it on the
			// first call that meets such an element.
			if (m_CSTAConferenceConnectionIDs == null)
				m_CSTAConferenceConnectionIDs = new Hashtable();
			if (newConnections != null)
			{
				if (newConnections.Count >= 0)
				{
					for (int i = 0 ; i < newConnections.Count ; i++)
					{
						CSTAp2V3.CSTA_connection_states.ConnectionList._element_ element = newConnections[i];
						CSTAp2V3.CSTA_device_identifiers.DeviceID di = null;
						if (element.IsNewConnectionOnly() && element.NewConnectionOnly.HasDevice() && element.NewConnectionOnly.Device.IsStaticID())
						{
							di = element.NewConnectionOnly.Device.StaticID;
						}
						else if (element.IsDeviceIDOnly())
						{	
							di = element.DeviceIDOnly;
						}
						else if (element.IsNewConnectionAndDeviceID())
						{	
							// This shape also caches the whole NewConnectionAndDeviceID element in
							// m_CSTAConferenceConnectionIDs, keyed by dialing number. An existing
							// key is overwritten instead of re-added, because Hashtable.Add throws
							// on duplicates, so the latest element for a number wins. The DeviceID
							// still goes through the usual filter below.
							di = element.NewConnectionAndDeviceID.DeviceID;
							if (di.IsDialingNumber() && m_CSTAConferenceConnectionIDs.ContainsKey(((CSTAp2V3.CSTA_device_identifiers.DeviceID)element.NewConnectionAndDeviceID.DeviceID).DialingNumber))
							{
								m_CSTAConferenceConnectionIDs[((CSTAp2V3.CSTA_device_identifiers.DeviceID)element.NewConnectionAndDeviceID.DeviceID).DialingNumber] = element.NewConnectionAndDeviceID;
							}
							else if (di.IsDialingNumber())
							{
								m_CSTAConferenceConnectionIDs.Add(((CSTAp2V3.CSTA_device_identifiers.DeviceID)element.NewConnectionAndDeviceID.DeviceID).DialingNumber,element.NewConnectionAndDeviceID);
							}
						}
						else if (element.IsNewAndOldConnections() && element.NewAndOldConnections.NewConnection.HasDevice() && element.NewAndOldConnections.NewConnection.Device.IsStaticID())
						{	
							di = element.NewAndOldConnections.NewConnection.Device.StaticID;
						}
						else if (element.IsDeviceIDAndOldConnection())
						{	
							di = element.DeviceIDAndOldConnection.DeviceID;
						}
						else if (element.IsAllInformation())
						{
							di = element.AllInformation.DeviceID;
						}
						if (di != null && di.IsDialingNumber() && !m_Device.Equals(di.DialingNumber))
						{
							list.Add(di.DialingNumber);
						}
					}
				}
			}
            return list;
		}

		/// <summary>
		/// For CSTAp3V3, an endpoint's DeviceID is preferred; failing that, a new connection whose
		/// device is a static ID is used, either on its own or in the Both form. The number comes
		/// from getDeviceIdentifier rather than DialingNumber, and a null result is dropped.
		/// </summary>
		private IList getOtherPartiesNumbers(CSTAp3V3.CSTA_connection_states.ConnectionList newConnections)
		{
			IList list = new ArrayList();
			if (newConnections != null)
			{
				if (newConnections.Count >= 0)
				{
					for (int i = 0 ; i < newConnections.Count ; i++)
					{
						CSTAp3V3.CSTA_connection_states.ConnectionList._element_ element = newConnections[i];
						CSTAp3V3.CSTA_device_identifiers.DeviceID di = null;
						if (element.HasEndpoint())
						{
							di = element.Endpoint.DeviceID;
						}
						else if (element.HasNewConnection())
						{
							if (element.NewConnection.IsDeviceID() && element.NewConnection.DeviceID.IsStaticID())
							{
								di = element.NewConnection.DeviceID.StaticID;
							}
							else if (element.NewConnection.IsBoth() && element.NewConnection.Both.DeviceID.IsStaticID())
							{
								di = element.NewConnection.Both.DeviceID.StaticID;
							}
						}
						string dialingNumber = null;
						if (di != null)
						{
							dialingNumber = getDeviceIdentifier(di);
						}
						if (dialingNumber != null && !m_Device.Equals(dialingNumber))
						{
							list.Add(dialingNumber);
						}
					}
				}
			}
            return list;
		}

		/// <summary>
		/// For XML Ed3, only items that have an endpoint are read and the rest are skipped. Numbers
		/// go through getDeviceIdentifier with the same null and m_Device filtering.
		/// </summary>
		private IList getOtherPartiesNumbers(CSTAp3XMLEd3.Ed3.ConnectionList newConnections)
		{
			IList list = new ArrayList();
			if (newConnections != null)
			{
				if (newConnections.ConnectionListItem_list.Count >= 0)
				{
					for (int i = 0; i < newConnections.ConnectionListItem_list.Count; i++)
					{
						CSTAp3XMLEd3.Ed3.ConnectionListItem element = newConnections.ConnectionListItem_list.Get(i);
						CSTAp3XMLEd3.Ed3.DeviceID di = null;
						if (element.HasEndpoint())
						{
							di = ((CSTAp3XMLEd3.Ed3.DeviceID)element.Endpoint.Choice.DeviceID);
						}
						string dialingNumber = null;
						if (di != null)
						{
							dialingNumber = getDeviceIdentifier(di);
						}
						if (dialingNumber != null && !m_Device.Equals(dialingNumber))
						{
							list.Add(dialingNumber);
						}
					}
				}
			}
			return list;
		}

        /// <summary>
        /// Same logic as the Ed3 overload, using the Ed4 types.
        /// </summary>
        private IList getOtherPartiesNumbers(CSTAp3XMLEd4.Ed4.ConnectionList newConnections)
        {
            IList list = new ArrayList();
            if (newConnections != null)
            {
                if (newConnections.ConnectionListItem_list.Count >= 0)
                {
                    for (int i = 0; i < newConnections.ConnectionListItem_list.Count; i++)
                    {
                        CSTAp3XMLEd4.Ed4.ConnectionListItem element = newConnections.ConnectionListItem_list.Get(i);
                        CSTAp3XMLEd4.Ed4.DeviceID di = null;
                        if (element.HasEndpoint())
                        {
                            di = ((CSTAp3XMLEd4.Ed4.DeviceID)element.Endpoint.Choice.DeviceID);
                        }
                        string dialingNumber = null;
                        if (di != null)
                        {
                            dialingNumber = getDeviceIdentifier(di);
                        }
                        if (dialingNumber != null && !m_Device.Equals(dialingNumber))
                        {
                            list.Add(dialingNumber);
                        }
                    }
                }
            }
            return list;
        }
		/// <summary>
		/// Drops a stored connection entry by key; a null table, a null key or an absent key makes
		/// this a no-op.
		/// </summary>
		private void removeCSTAConnectionID(string connectionId)
		{
			if (m_CSTAConnectionIDs == null || connectionId == null)
				return;
			if (m_CSTAConnectionIDs.ContainsKey(connectionId))
				m_CSTAConnectionIDs.Remove(connectionId);
		}
		#endregion
        
		/// <summary>
		/// Returns the stored protocol ConnectionID for a key, or null when the table is absent or
		/// nothing matches. On a miss it retries once, with every ':0' removed from the key, or
		/// every ':1' when there is no ':0'. For example, '5F:0' is retried as '5F'.
		/// </summary>
		public object getCSTAConnectionID(string connectionId)
		{
			object connectionIDfound = null;
			if (m_CSTAConnectionIDs != null)
			{
				connectionIDfound = m_CSTAConnectionIDs[connectionId];
				if (connectionIDfound == null)
				{
					if (connectionId.IndexOf(":0") >= 0)
					{
						connectionIDfound = m_CSTAConnectionIDs[connectionId.Replace(":0","")];
					}
					else
					{
						connectionIDfound = m_CSTAConnectionIDs[connectionId.Replace(":1","")];
					}
				}
			}
			return connectionIDfound;
		}

		/// <summary>
		/// Resolves a CSTAp1V3 ConnectionID to a key and passes that key to the string-based
		/// getConnection. Lookup is by call equality through getConnectionId; if nothing matches,
		/// the call's hex string becomes the key and the object is stored. m_lcsDispatch is set on
		/// every call, even when null is returned.
		/// </summary>
		private CGenericConnection getConnection(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID cstaConnectionID)
		{
			m_lcsDispatch = true;
			string connectionId = null;
			if (m_CSTAConnectionIDs == null)
				m_CSTAConnectionIDs = new Hashtable();
			// The table must exist before this point because it is the lock object, and lock
			// throws on null. The null check on the argument runs inside the lock and returns
			// without calling getConnection.
			lock (m_CSTAConnectionIDs)
			{
				if (cstaConnectionID == null)
					return null;
				connectionId = getConnectionId(cstaConnectionID);
				if (connectionId == null)
				{
					connectionId = cstaConnectionID.call().HexStringValue;
					TWS_Logger.ClTrace.WriteLine(" Device {0}: saving cstaConnectionId {1}",m_Device,connectionId);
					// Removing any entry already under this key keeps Hashtable.Add from throwing,
					// and lets the new object take its place.
					if (m_CSTAConnectionIDs.ContainsKey(connectionId))
						m_CSTAConnectionIDs.Remove(connectionId);
					m_CSTAConnectionIDs.Add(connectionId,cstaConnectionID);
				}
			}
			return getConnection(connectionId);
		}

		/// <summary>
		/// Registers a new key only when allowCreate is true. On a miss with allowCreate false,
		/// connectionId stays null and getConnection(null, false) is still called.
		/// </summary>
		private CGenericConnection getConnection(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID cstaConnectionID, bool allowCreate)
		{
			m_lcsDispatch = true;
			string connectionId = null;
			if (m_CSTAConnectionIDs == null)
				m_CSTAConnectionIDs = new Hashtable();
			lock (m_CSTAConnectionIDs)
			{
				if (cstaConnectionID == null)
					return null;
				connectionId = getConnectionId(cstaConnectionID);
				if (connectionId == null)
				{
					if (allowCreate)
					{
						connectionId = cstaConnectionID.call().HexStringValue;
						TWS_Logger.ClTrace.WriteLine(" Device {0}: saving cstaConnectionId {1}",m_Device,connectionId);
						if (m_CSTAConnectionIDs.ContainsKey(connectionId))
							m_CSTAConnectionIDs.Remove(connectionId);
						m_CSTAConnectionIDs.Add(connectionId,cstaConnectionID);
					}
				}
			}
			return getConnection(connectionId,allowCreate);
		}

		/// <summary>
		/// For CSTAp2V3, new keys are added with no prior removal. For EPT_Matrix4, the dynamic
		/// device ID is also traced. When m_changeDynamicID is set, an existing entry is replaced
		/// if its stored DynamicID differs from the incoming one, so the key keeps the latest
		/// device ID.
		/// </summary>
		private CGenericConnection getConnection(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID cstaConnectionID)
		{
			m_lcsDispatch = true;
			string connectionId = null;
			if (m_CSTAConnectionIDs == null)
				m_CSTAConnectionIDs = new Hashtable();
			lock (m_CSTAConnectionIDs)
			{
				if (cstaConnectionID == null)
					return null;
				connectionId = getConnectionId(cstaConnectionID);
				if (connectionId == null)
				{
					connectionId = cstaConnectionID.call().HexStringValue;
					TWS_Logger.ClTrace.WriteLine(" Device {0}: saving cstaConnectionId {1}",m_Device,connectionId);
					if (m_pbxType == EPbxType.EPT_Matrix4)
					{
						TWS_Logger.ClTrace.WriteLine(" Device {0}: saving cstaConnectionId {1} dynamicId {2} ",m_Device, connectionId, ByteArray.ByteArrayToHexString(cstaConnectionID.Device.DynamicID,null,-1));
					}
					m_CSTAConnectionIDs.Add(connectionId,cstaConnectionID);
				}
				else
				{
					// The stored value is cast to the CSTAp2V3 type, so on this path the table
					// must hold only entries of that type.
					if (m_pbxType == EPbxType.EPT_Matrix4 && this.m_changeDynamicID && 
						((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)this.m_CSTAConnectionIDs[connectionId]).Device.DynamicID != cstaConnectionID.Device.DynamicID)
					{
						this.m_CSTAConnectionIDs[connectionId] = cstaConnectionID;
					}
				}
			}
			return getConnection(connectionId);
		}

		/// <summary>
		/// Variant of the overload above for allowCreate, without the EPT_Matrix4 handling. A miss
		/// with allowCreate false leaves the key null.
		/// </summary>
		private CGenericConnection getConnection(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID cstaConnectionID,bool allowCreate)
		{
			m_lcsDispatch = true;
			string connectionId = null;
			if (m_CSTAConnectionIDs == null)
				m_CSTAConnectionIDs = new Hashtable();
			lock (m_CSTAConnectionIDs)
			{
				if (cstaConnectionID == null)
					return null;
				connectionId = getConnectionId(cstaConnectionID);
				if (connectionId == null)
				{
					if (allowCreate)
					{
						connectionId = cstaConnectionID.call().HexStringValue;
						TWS_Logger.ClTrace.WriteLine(" Device {0}: saving cstaConnectionId {1}",m_Device,connectionId);
						m_CSTAConnectionIDs.Add(connectionId,cstaConnectionID);
					}
				}
			}
			return getConnection(connectionId,allowCreate);
		}

		/// <summary>
		/// For CSTAp3V3, the key is the hex call ID, taken from the Both form when that form is
		/// present. If the key is already in the table, the existing object is kept and the new one
		/// is not stored, whereas the CSTAp1V3 overload replaces it.
		/// </summary>
		private CGenericConnection getConnection(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID cstaConnectionID)
		{
			m_lcsDispatch = true;
			string connectionId = null;
			if (m_CSTAConnectionIDs == null)
				m_CSTAConnectionIDs = new Hashtable();
			lock (m_CSTAConnectionIDs)
			{
				if (cstaConnectionID == null)
					return null;
				connectionId = getConnectionId(cstaConnectionID);
				if (connectionId == null)
				{
					if (cstaConnectionID.IsBoth())
					{
						connectionId = cstaConnectionID.Both.callID().HexStringValue;
					}
					else
					{
						connectionId = cstaConnectionID.callID().HexStringValue;
					}
					if (!m_CSTAConnectionIDs.ContainsKey(connectionId))
					{
						TWS_Logger.ClTrace.WriteLine(" Device {0}: saving cstaConnectionId {1}",m_Device,connectionId);
						m_CSTAConnectionIDs.Add(connectionId,cstaConnectionID);
					}
				}
			}
			return getConnection(connectionId);
		}

		/// <summary>
		/// Variant for allowCreate; here Add runs without a ContainsKey check.
		/// </summary>
		private CGenericConnection getConnection(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID cstaConnectionID,bool allowCreate)
		{
			m_lcsDispatch = true;
			string connectionId = null;
			if (m_CSTAConnectionIDs == null)
				m_CSTAConnectionIDs = new Hashtable();
			lock (m_CSTAConnectionIDs)
			{
				if (cstaConnectionID == null)
					return null;
				connectionId = getConnectionId(cstaConnectionID);
				if (connectionId == null)
				{
					if (allowCreate)
					{
						if (cstaConnectionID.IsBoth())
						{
							connectionId = cstaConnectionID.Both.callID().HexStringValue;
						}
						else
						{
							connectionId = cstaConnectionID.callID().HexStringValue;
						}
						TWS_Logger.ClTrace.WriteLine(" Device {0}: saving cstaConnectionId {1}",m_Device,connectionId);
						m_CSTAConnectionIDs.Add(connectionId,cstaConnectionID);
					}
				}
			}
			return getConnection(connectionId,allowCreate);
		}

		/// <summary>
		/// For XML Ed3, the key is the CallID string itself rather than a hex encoding. A found key
		/// is overwritten with the incoming object, so the table holds the latest one. After
		/// storing, DeviceID.Number is replaced in place with the result of telFromTelURI. Because
		/// the table holds the same reference, later getCSTAConnectionID callers see the rewritten
		/// number.
		/// </summary>
		private CGenericConnection getConnection(CSTAp3XMLEd3.Ed3.ConnectionID cstaConnectionID)
		{
			m_lcsDispatch = true;
			string connectionId = null;
			if (m_CSTAConnectionIDs == null)
				m_CSTAConnectionIDs = new Hashtable();
			lock (m_CSTAConnectionIDs)
			{
				if (cstaConnectionID == null)
					return null;
				connectionId = getConnectionId(cstaConnectionID);
				if (connectionId == null)
				{
					connectionId = cstaConnectionID.Choice.Sequence.CallID;
					m_CSTAConnectionIDs.Add (connectionId,cstaConnectionID);
				}
				else
				{
					m_CSTAConnectionIDs [connectionId] = cstaConnectionID;
				}

                // This rewrite runs on every call, including for an object that was already stored
                // and rewritten earlier.
                string number = cstaConnectionID.Choice.Sequence.DeviceID.Number;

                cstaConnectionID.Choice.Sequence.DeviceID.Number = telFromTelURI(number);
			}
			return getConnection(connectionId);
		}

		/// <summary>
		/// Variant for allowCreate: a found key is not overwritten. The Number rewrite is still
		/// applied to the incoming object, even when that object is not stored.
		/// </summary>
		private CGenericConnection getConnection(CSTAp3XMLEd3.Ed3.ConnectionID cstaConnectionID, bool allowCreate)
		{
			m_lcsDispatch = true;
			string connectionId = null;
			if (m_CSTAConnectionIDs == null)
				m_CSTAConnectionIDs = new Hashtable();
			lock (m_CSTAConnectionIDs)
			{
				if (cstaConnectionID == null)
					return null;
				connectionId = getConnectionId(cstaConnectionID);
				if (connectionId == null)
				{
					if (allowCreate)
					{
						connectionId = cstaConnectionID.Choice.Sequence.CallID;
						TWS_Logger.ClTrace.WriteLine(" Device {0}: saving cstaConnectionId {1}", m_Device, connectionId);
						m_CSTAConnectionIDs.Add(connectionId, cstaConnectionID);
					}
				}

                string number = cstaConnectionID.Choice.Sequence.DeviceID.Number;

                cstaConnectionID.Choice.Sequence.DeviceID.Number = telFromTelURI(number);
            }
			return getConnection(connectionId, allowCreate);
		}

		/// <summary>
		/// Ed4 counterpart of the Ed3 overload, with the same overwrite on a hit and the same
		/// in-place Number rewrite.
		/// </summary>
		private CGenericConnection getConnection(CSTAp3XMLEd4.Ed4.ConnectionID cstaConnectionID)
		{
			m_lcsDispatch = true;
			string connectionId = null;
			if (m_CSTAConnectionIDs == null)
				m_CSTAConnectionIDs = new Hashtable();
			lock (m_CSTAConnectionIDs)
			{
				if (cstaConnectionID == null)
					return null;
				connectionId = getConnectionId(cstaConnectionID);
				if (connectionId == null)
				{
					connectionId = cstaConnectionID.Choice.Sequence.CallID;
					m_CSTAConnectionIDs.Add(connectionId, cstaConnectionID);
				}
				else
				{
					m_CSTAConnectionIDs[connectionId] = cstaConnectionID;
				}

                string number = cstaConnectionID.Choice.Sequence.DeviceID.Number;

                cstaConnectionID.Choice.Sequence.DeviceID.Number = telFromTelURI(number);
            }
			return getConnection(connectionId);
		}

		/// <summary>
		/// Ed4 variant for allowCreate; it behaves like the Ed3 one.
		/// </summary>
		private CGenericConnection getConnection(CSTAp3XMLEd4.Ed4.ConnectionID cstaConnectionID, bool allowCreate)
		{
			m_lcsDispatch = true;
			string connectionId = null;
			if (m_CSTAConnectionIDs == null)
				m_CSTAConnectionIDs = new Hashtable();
			lock (m_CSTAConnectionIDs)
			{
				if (cstaConnectionID == null)
					return null;
				connectionId = getConnectionId(cstaConnectionID);
				if (connectionId == null)
				{
					if (allowCreate)
					{
						connectionId = cstaConnectionID.Choice.Sequence.CallID;
						TWS_Logger.ClTrace.WriteLine(" Device {0}: saving cstaConnectionId {1}", m_Device, connectionId);
						m_CSTAConnectionIDs.Add(connectionId, cstaConnectionID);
					}
				}

                string number = cstaConnectionID.Choice.Sequence.DeviceID.Number;

                cstaConnectionID.Choice.Sequence.DeviceID.Number = telFromTelURI(number);
            }
			return getConnection(connectionId, allowCreate);
		}



		/// <summary>
		/// Finds the key of a stored CSTAp1V3 entry by scanning the table linearly and comparing
		/// call() values with Equals, so its cost grows with the table size. Every value is cast to
		/// the CSTAp1V3 type, so the table must hold no entries of other encodings when this runs.
		/// Returns null for a null table, a null argument or no match.
		/// </summary>
		private string getConnectionId(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID cstaConnectionID)
		{
			if (m_CSTAConnectionIDs == null || cstaConnectionID == null)
				return null;
			foreach (DictionaryEntry entry in m_CSTAConnectionIDs)
			{
				CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID._call call = ((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)entry.Value).call();
				if (call != null && call.Equals(cstaConnectionID.call()))
				{
					return((string)entry.Key);
				}
			}
			return null;
		}
	}
}
