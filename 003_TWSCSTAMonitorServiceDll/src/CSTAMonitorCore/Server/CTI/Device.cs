/*
 * Carries out call-control requests for one monitored device across several CSTA editions, and
 * reads the remote SIP SDP into the media values the device exposes. Alternate-call requests enter
 * through the overrides, which turn generic connections into protocol connection ids and dispatch
 * on m_ProtocolSubType to edition-specific builders. Those builders fill the shared m_cstap1pdu,
 * m_cstap2pdu or m_cstap3pdu, or for XML build a request object, and send it through m_provider.
 * Sends happen under a lock on m_provider and record the invoke id in m_currentInvId, and the
 * builders also record the pending operation in m_currentAction. Assigning m_remoteSDP caches the
 * first media description, which the m_distant* getters read; two static helpers encode and decode
 * BER octet strings.
 */
using System;
using System.Linq;
using Telvirex.TWS.GenericClass;
using CSTAp3V3;
using CSTAp2V3;
using CSTAp1V3;
using TWS_Logger;
using TWS_Database;
using TWS_Constants;

using Unigone.SipAPI;

using System.Collections;
using Unigone.Asn1RT.Type;
using Unigone.Asn1RT.Util;
using Unigone.SipAPI.Sdp;
using System.Net.Sockets;
using Unigone.SipAPI.Sdp.Fields;

namespace Telvirex.TWS.Server.CTI
{
	public partial class Device : CGenericDevice, IDevice
	{
		#region CSTAp3
		/// <summary>
		/// Builds a CSTA phase 3 generate-digits invoke carrying szDTMF for the device's current
		/// active connection and sends it on the shared phase 3 PDU. Any exception is logged and
		/// turned into SERVER_ERROR; a failed send (invoke id -1) is only logged and the method
		/// still returns SERVER_OK.
		/// </summary>
		public TWS_Constants.EError CSTAp3SendDTMF(String szCall, String szDTMF)
		{
			TWS_Constants.EError iRes = TWS_Constants.EError.SERVER_OK;

			try
			{
				TWS_Logger.ClTrace.WriteLine("<{0}> CSTAp3SendDTMF({1})", m_Device, szDTMF);
				CSTAp3V3.CSTA_generate_digits.GenerateDigitsArgument args = new CSTAp3V3.CSTA_generate_digits.GenerateDigitsArgument();
				args.CharactersToSend = szDTMF;

				CGenericConnection connection = getGenericActiveConnection();
				// When the active connection's generic id has no CSTA counterpart in
				// m_CSTAConnectionIDs, ConnectionToSendDigits is left unset and the PDU is still
				// sent.
				if (m_CSTAConnectionIDs.ContainsKey(connection.m_connectionId))
					args.ConnectionToSendDigits.SetValue((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)m_CSTAConnectionIDs[connection.m_connectionId]);

				// m_cstap3pdu is shared by the phase 3 senders below, so setting its opcode and
				// argument and sending must stay under the provider lock, or another thread could
				// swap the argument between those steps.
				lock (m_provider)
				{
					m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_generate_digits.generateDigits_object.operationCode);
					m_cstap3pdu.Invoke.Argument = args;

					m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
					// NONE marks that no call-state action is awaited for the digits, unlike the
					// alternate-call builders, which record ALTERNATE_CALL.
					m_currentAction = TWS_Constants.EDeviceAction.NONE;

					DevicePrintPdu(m_cstap3pdu, "Invoke");
					if (m_currentInvId == -1)
						DevicePrintPdu(m_cstap3pdu, "Send PDU failed!");
				}
			}
			catch (System.Exception e)
			{
				TWS_Logger.CLogger.Error(e, true);
				iRes = TWS_Constants.EError.SERVER_ERROR;
			}

			return iRes;
		}

		/// <summary>
		/// The XML edition 3 path sends nothing here and always reports
		/// SERVER_EC_PROTOCOLE_NOT_HANDLED.
		/// </summary>
		public TWS_Constants.EError CSTAp3XMLSendDTMF(String szCall, String szDTMF)
		{
			TWS_Constants.EError iRes = TWS_Constants.EError.SERVER_EC_PROTOCOLE_NOT_HANDLED;

			return iRes;
		}

		/// <summary>
		/// Hands the active connection's generic id to ActionSendDTMF; with no active connection it
		/// returns SERVER_EI_CALL_NOT_FOUND without sending anything.
		/// </summary>
		public override TWS_Constants.EError ActionSendDTMFCallActive(String szDTMF)
		{
			TWS_Logger.ClTrace.WriteLine("<{0}> ActionSendDTMFCallActive({1})", m_Device, szDTMF);

			CGenericConnection connection = getGenericActiveConnection();
			if (connection != null)
				return ActionSendDTMF(connection.m_connectionId, szDTMF);

			return TWS_Constants.EError.SERVER_EI_CALL_NOT_FOUND;
		}
		#endregion

		/* SIP */
		#region SIP SDP

		/// <summary>
		/// Set the distant SDP and init media fileds from the SDP
		/// </summary>
		public SessionDescription m_remoteSDP
		{
			// All four cached media fields are cleared first, so assigning null, or an SDP without
			// media descriptions, leaves no values from the previous remote SDP behind.
			set
			{
				this._mediaDecription = null;
				this._connection = null;
				this._mediaField = null;
				this._mediaFormats = null;

				this._remoteSDP = value;

				if (_remoteSDP != null)
				{
					this._connection = _remoteSDP.getConnection();
					// Only the first media description is kept; its media field and format list
					// feed the m_distant* getters, and any further media lines are ignored.
					ArrayList listMedia = _remoteSDP.getMediaDescriptions(true);
					if (listMedia != null && listMedia.Count > 0)
					{
						this._mediaDecription = (MediaDescription)listMedia[0];
						this._mediaField = _mediaDecription.getMediaField();
						this._mediaFormats = _mediaField.getMediaFormats(true);
					}
				}
			}
		}

		/// <summary>
		/// Stores the local voice endpoint, codec and frame rate exactly as given, with no
		/// validation and no link to the remote SDP.
		/// </summary>
		public void SetMediaConfig(string szIpVoice, Int32 iPortVoice, string szCodec, Int32 frameRate)
		{
			this.m_szIpVoice = szIpVoice;
			this.m_iPortVoice = iPortVoice;
			this.m_szCodec = szCodec;
			this.m_frameRate = frameRate;
		}

		public int m_voCommand
		{
			get
			{
				// Returns 0 once a remote SDP has been assigned and 1 while none is known.
				if (_remoteSDP != null)
					return 0;

				return 1;
			}
		}

		public int m_distantframesNumber
		{
			get
			{
				// Reads the ptime attribute of the first media line as an integer; Convert.ToInt32
				// turns a null result into 0, and without a media line the getter also returns 0.
				if (this._mediaDecription != null)
				{
					return Convert.ToInt32(this._mediaDecription.getAttribute("ptime"));
				}
				
				return 0;
			}
		}

		public int m_distantcodageType
		{
			get
			{
				if (this._mediaFormats != null)
				{
					int iCodage = Convert.ToInt32(_mediaFormats[0]);
					return 0;
				}

				return 0;
			}
		}

		public int m_distantcodageSubType
		{
			get
			{
				// Reads the first media format as an RTP payload type number: 0 gives _G711U, 8
				// gives _G711A, and any other number falls back to _G711U. For formats 8, 0, 101
				// the result is _G711A, since only the first entry counts. Without a media line
				// the result is 0.
				if (this._mediaFormats != null)
				{
					int iCodage = Convert.ToInt32(_mediaFormats[0]);
					switch (iCodage)
					{
						case 0:
							return (int)ECodageSubType._G711U;
						case 8:
							return (int)ECodageSubType._G711A;
					}
					return (int)ECodageSubType._G711U;
				}

				return 0;
			}
		}

		public String m_distantNetwork
		{
			get
			{
				// Any exception while reading the connection address is traced and written to the
				// event log, and the getter then returns an empty string, as it does when the SDP
				// has no connection field.
				try
				{
					if (this._connection != null)
					{
						return this._connection.getAddress();
					}
				}
				catch (System.Exception e)
				{					
					TWS_Logger.ClTrace.WriteLine("<{0}> m_distantRTPTsapId({1})", m_Device, e.Message);
					TWS_Logger.ClTraceEvt.WriteEvt(TWS_Constants.Constants.kEventGeneral, System.Diagnostics.EventLogEntryType.Error, m_Device, e.Message, e.Source, e.StackTrace);
				}
				return string.Empty;
			}
		}

		public Int32 m_distantRTPTsapId
		{
			get
			{
				// The remote RTP port is the port of the first media line, or 0 when no media line
				// was parsed.
				if (this._mediaField != null)
				{
					return _mediaField.getMediaPort();
				}

				return 0;
			}
		}

		public Int32 m_distantRTCPTsapId
		{
			get
			{
				// RTCP is taken as the RTP port plus one, so port 4000 gives 4001; 0 still means
				// no media line.
				if (this._mediaField != null)
				{
					return _mediaField.getMediaPort() + 1;
				}

				return 0;
			}
		}
		#endregion

		/// <summary>
		/// decodage of the ASN1 octecstring returns a byte[]
		/// </summary>
		/// <exception cref="ArgumentException">Invalid encoding</exception>
		public static byte[] getAsn1OctetStringValue(byte[] encoding)
		{
			// Byte 0 is the tag and is not checked, and byte 1 starts the length. A null or empty
			// array returns null, and so does a zero length byte, so {0x04, 0x00} decodes to null
			// rather than to an empty array.
			if (encoding == null || encoding.Length == 0)
			{
				return null;
			}

			if (encoding.Length <= 1)
			{
				throw new ArgumentException("Invalid encoding");
			}

			if (encoding[1] == 0)
			{
				return null;
			}

			int length = 0;
			byte b = encoding[1];

			int start = 2;

			// Short form: with the high bit clear, byte 1 is the length itself, so {0x04, 0x03, a,
			// b, c} gives length 3 with the content starting at index 2.
			if ((b & 0x80) == 0)
			{
				length = (byte)(b & 0x7f);
			}
			else
			{
				// Long form: the low 7 bits count the length bytes that follow, read big-endian.
				// For {0x04, 0x82, 0x01, 0x2C, ...} two bytes are read, length becomes 0x012C =
				// 300 and start ends at 4. A count above 8 skips the loop, which leaves length 0
				// and returns an empty array.
				int nbBytes = (byte)(b & 0x7f);

				if (nbBytes <= 8)
				{
					for (; start < nbBytes + 2; start++)
					{
						// Throws when the length bytes run past the array, or when shifting the
						// length left by 8 would overflow an int.
						if (start >= encoding.Length || length > (int.MaxValue >> 8))
						{
							throw new ArgumentException("Invalid encoding");
						}

						b = encoding[start];
						length = (length << 8) + ((int)b & 0xff);
					}
				}
			}

			// The declared length must fit in the bytes after the header; extra trailing bytes are
			// allowed and ignored.
			if (length < 0 || length > encoding.Length - start)
			{
				throw new ArgumentException("Invalid encoding");
			}

			if (length > 0)
			{
				byte[] result = new byte[length];
				Array.Copy(encoding, start, result, 0, result.Length);
				return result;
			}

			// Reached when the long form yields length 0, as with a count of 0 or above 8, or
			// length bytes that are all zero.
			return new byte[0];
		}

		/// <summary>
		/// Encode the a byte[] to a ASN1 octecstring
		/// </summary>
		public static byte[] getAsn1OctetStringEncoding(byte[] value)
		{
			// Null or empty input encodes as tag 0x04 with length 0, which getAsn1OctetStringValue
			// decodes back to null, not to an empty array.
			if (value == null || value.Length == 0)
			{
				return new byte[] { 0x04, 0x00 };
			}

			byte[] encoding = null;

			int length = value.Length;
			// Up to 127 bytes use the short form of tag, one length byte, then the content, so 5
			// bytes give 0x04 0x05 followed by those 5 bytes.
			if (length <= 127)
			{
				encoding = new byte[length + 2];
				encoding[0] = (byte)0x4;
				encoding[1] = (byte)(length & 0x7F);
				Array.Copy(value, 0, encoding, 2, length);
			}
			else
			{
				// Longer content uses the long form: 0x80 ORed with the number of length bytes,
				// then the length big-endian. If nbBytesForPositiveNumber gives 2 for 300, the
				// header is 0x04 0x82 0x01 0x2C, with the loop shifting by 8 and then by 0.
				int nbBytesForLength = Tools.nbBytesForPositiveNumber(length);

				encoding = new byte[length + 2 + nbBytesForLength];
				encoding[0] = (byte)0x4;
				encoding[1] = (byte)(nbBytesForLength | 0x80);

				int shift = 0;
				for (int i = 1; i <= nbBytesForLength; i++)
				{
					shift = ((nbBytesForLength - i) << 3);
					encoding[1 + i] = (byte)((length >> shift) & ((int)0xFF));
				}

				Array.Copy(value, 0, encoding, 2 + nbBytesForLength, length);
			}

			return encoding;
		}
		
		#region Send PDU
		/// <summary>
		/// Send CSTA Edi1 PDU on the provider
		/// </summary>
		public Int64 SendCSTAp1Pdu(CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS m_cstap1pdu)
		{
			// Sends an already built phase 1 PDU under the provider lock and returns the invoke id
			// from SendPDUFromLCS, which is -1 on a failed send. If an exception is thrown before
			// the assignment, the previous m_currentInvId is returned unchanged.
			try
			{
				TWS_Logger.ClTrace.WriteLine("<{0}> SendCSTAp1Pdu()", m_Device);

				lock (m_provider)
				{
					m_currentInvId = m_provider.SendPDUFromLCS(m_cstap1pdu);
					DevicePrintPdu(m_cstap1pdu, "Invoke");
					if (m_currentInvId == -1)
						DevicePrintPdu(m_cstap1pdu, "Send PDU failed!");
				}
			}
			catch (System.Exception e)
			{
				TWS_Logger.CLogger.Error(e, true);
			}

			return m_currentInvId;
		}

		/// <summary>
		/// Send CSTA Edi2 PDU on the provider
		/// </summary>
		public Int64 SendCSTAp2Pdu(CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS m_cstap2pdu)
		{
            // Unlike the phase 1 sender, this returns the SendPDUFromLCS result, while
            // m_currentInvId is taken from the PDU's own invoke id, so the -1 check tests that id
            // and not the send result. index stays 0 when SendPDUFromLCS throws.
            Int64 index = 0;
			try
			{
				TWS_Logger.ClTrace.WriteLine("<{0}> SendCSTAp2Pdu()", m_Device);

				lock (m_provider)
				{
					index = m_provider.SendPDUFromLCS(m_cstap2pdu);

					m_currentInvId = (int)m_cstap2pdu.Invoke.InvokeId.Present;
					DevicePrintPdu(m_cstap2pdu, "Invoke");
					if (m_currentInvId == -1)
						DevicePrintPdu(m_cstap2pdu, "Send PDU failed!");
				}
			}
			catch (System.Exception e)
			{
				TWS_Logger.CLogger.Error(e, true);
			}

			return index;
		}

		/// <summary>
		/// Send CSTA Edi3 PDU on the provider
		/// </summary>
		public Int64 SendCSTAp3Pdu(CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS m_cstap3pdu)
		{
			// Same pattern as the phase 2 sender, for phase 3 PDUs: returns the send result and
			// records the PDU's invoke id in m_currentInvId.
			Int64 index = 0;
			try
			{
				TWS_Logger.ClTrace.WriteLine("<{0}> SendCSTAp3Pdu()", m_Device);

				lock (m_provider)
				{
					index = m_provider.SendPDUFromLCS(m_cstap3pdu);

					m_currentInvId = (int)m_cstap3pdu.Invoke.InvokeId.Present;
					DevicePrintPdu(m_cstap3pdu, "Invoke");
					if (m_currentInvId == -1)
						DevicePrintPdu(m_cstap3pdu, "Send PDU failed!");
				}
			}
			catch (System.Exception e)
			{
				TWS_Logger.CLogger.Error(e, true);
			}

			return index;
		}

		public Int64 SendCSTAPdu(object rosPDU)
		{
			// Dispatches on the runtime ROS type of the three editions; any other object, null
			// included, sends nothing and returns 0.
			if (rosPDU is CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS)
				return SendCSTAp1Pdu((CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS)rosPDU);

			else if (rosPDU is CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS)
				return SendCSTAp2Pdu((CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS)rosPDU);

			else if (rosPDU is CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS)
				return SendCSTAp3Pdu((CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS)rosPDU);
				
			return 0;
		}
		#endregion

		public override TWS_Constants.EError AlternateCall(String szCco, String szHeldCall)
		{
			TWS_Logger.ClTrace.WriteLine("<{0}> AlternateCall({1})", m_Device, szCco);

			// The active connection is looked up from szCco, and the held connection is looked up
			// relative to it.
			CGenericConnection activeConnection = getLastActiveGenericConnection(szCco);
			CGenericConnection heldConnection = getHeldGenericConnection(activeConnection);

			return AlternateCall(ref activeConnection, ref heldConnection);
		}

		public override TWS_Constants.EError AlternateCallActive()
		{
			// Both connections are resolved before the null check; with no active connection
			// nothing is sent and SERVER_EI_CALL_NOT_FOUND is returned.
			CGenericConnection activeConnection = this.getGenericActiveConnection();
			CGenericConnection heldConnection = getHeldGenericConnection(activeConnection);

			if (activeConnection != null)
			{
				TWS_Logger.ClTrace.WriteLine("<{0}> AlternateCallActive({1})", m_Device, activeConnection.m_connectionId);
				return AlternateCall(ref activeConnection, ref heldConnection);
			}

			return TWS_Constants.EError.SERVER_EI_CALL_NOT_FOUND;
		}

		/// <summary>
		/// Maps the generic connections to protocol connection ids through getCSTAConnectionID,
		/// then picks the edition-specific builder by m_ProtocolSubType. The active call is
		/// required. A held call whose id cannot be mapped is only traced and passed on as null, so
		/// the builder sends an alternate request with the active call alone.
		/// </summary>
		public TWS_Constants.EError AlternateCall(ref CGenericConnection activeConnection, ref CGenericConnection heldConnection)
		{
			TWS_Constants.EError iRes = TWS_Constants.EError.SERVER_OK;

			if (activeConnection == null)
			{
				TWS_Logger.ClTrace.WriteLine("<{0}> AlternateCall can't found the active connection", m_Device);
				return TWS_Constants.EError.SERVER_EI_CALL_NOT_FOUND;
			}
			
			object obJCSTAActive = getCSTAConnectionID(activeConnection.m_connectionId);

			if (obJCSTAActive == null)
			{
				TWS_Logger.ClTrace.WriteLine("<{0}> AlternateCall can't found the CSTA active connection {1}", m_Device, activeConnection.m_connectionId);
				return TWS_Constants.EError.SERVER_EI_CALL_NOT_FOUND;
			}

			object obJCSTAHeld = null;
			if (heldConnection != null)
			{
				obJCSTAHeld = getCSTAConnectionID(heldConnection.m_connectionId);

				if (obJCSTAHeld == null)
				{
					TWS_Logger.ClTrace.WriteLine("<{0}> AlternateCall can't found the CSTA held connection {1}", m_Device, heldConnection.m_connectionId);
				}
			}

			// Locking the device serializes alternate-call requests on it, while the builders also
			// lock m_provider around the shared PDU. A subtype with no case sends nothing and
			// leaves the result SERVER_OK.
			lock (this)
			{
				try
				{
					switch (m_ProtocolSubType)
					{
						case TWS_Constants.EProcoleSubType._CSTAp1:
							// The casts assume the stored ids belong to the edition matching
							// m_ProtocolSubType; a mismatch throws InvalidCastException, which the
							// catch turns into SERVER_ERROR.
							iRes = CSTAp1AlternateCall((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)obJCSTAActive, (CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)obJCSTAHeld);
							break;

						case TWS_Constants.EProcoleSubType._CSTAp2:
							iRes = CSTAp2AlternateCall((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)obJCSTAActive, (CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)obJCSTAHeld);
							break;

						case TWS_Constants.EProcoleSubType._CSTAp3:
							iRes = CSTAp3AlternateCall((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)obJCSTAActive, (CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)obJCSTAHeld);
							break;

						case TWS_Constants.EProcoleSubType._CSTAp3XMLEd3:
							iRes = CSTAp3AlternateCall((CSTAp3XMLEd3.Ed3.ConnectionID)obJCSTAActive, (CSTAp3XMLEd3.Ed3.ConnectionID)obJCSTAHeld);
							break;

						case TWS_Constants.EProcoleSubType._CSTAp3FF:
							// The _CSTAp3FF path passes the generic connections by reference to
							// CSTAp3AlternateCallCME instead of the mapped ids.
							iRes = CSTAp3AlternateCallCME(ref activeConnection, ref heldConnection);
							break;

						case TWS_Constants.EProcoleSubType._CSTAp3XMLEd4:
							iRes = CSTAp3AlternateCall((CSTAp3XMLEd4.Ed4.ConnectionID)obJCSTAActive, (CSTAp3XMLEd4.Ed4.ConnectionID)obJCSTAHeld);
							break;
					}
				}
				catch (System.Exception e)
				{					
					TWS_Logger.CLogger.Error(e, true);
					iRes = TWS_Constants.EError.SERVER_ERROR;
				}

				return iRes;
			}
		}

		#region CSTA EDI1
		/// <summary>
		/// Send the alternate call to the csta provider
		/// </summary>
		public TWS_Constants.EError CSTAp1AlternateCall(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID activeConnection, CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID heldConnection)
		{
			// Builds the phase 1 alternate-call argument from the active call alone or, when a
			// held call is known, from the held and active pair in BothCalls.
			TWS_Constants.EError iRes = TWS_Constants.EError.SERVER_OK;

			try
			{
				TWS_Logger.ClTrace.WriteLine("<{0}> CSTAp1AlternateCall()", m_Device);

				CSTAp1V3.CSTA_alternate_call.AlternateCallArgument args = new CSTAp1V3.CSTA_alternate_call.AlternateCallArgument();
				args.CallsInvolved.ActiveCall.SetValue(activeConnection);

				if (heldConnection != null)
				{
					args.CallsInvolved.BothCalls.HeldCall.SetValue(heldConnection);
					args.CallsInvolved.BothCalls.ActiveCall.SetValue(activeConnection);
				}

				lock (m_provider)
				{
					// Opcode, argument and send stay together under the provider lock because
					// m_cstap1pdu is shared, and m_currentAction records ALTERNATE_CALL next to
					// the new invoke id.
					m_cstap1pdu.Invoke.Opcode.SetValue(CSTAp1V3.CSTA_alternate_call.alternateCall_object.operationCode);
					m_cstap1pdu.Invoke.Argument = args;

					m_currentInvId = m_provider.SendPDU(m_cstap1pdu);
					m_currentAction = TWS_Constants.EDeviceAction.ALTERNATE_CALL;

					DevicePrintPdu(m_cstap1pdu, "Invoke");
					if (m_currentInvId == -1)
						DevicePrintPdu(m_cstap1pdu, "Send PDU failed!");
				}
			}
			catch (System.Exception e)
			{
				TWS_Logger.CLogger.Error(e, true);
				iRes = TWS_Constants.EError.SERVER_ERROR;
			}

			return iRes;
		}
		#endregion

		#region CSTA EDI2
		/// <summary>
		/// Send the alternate call to the csta provider
		/// </summary>
		public TWS_Constants.EError CSTAp2AlternateCall(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID activeConnection, CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID heldConnection)
		{
			// Phase 2 counterpart of CSTAp1AlternateCall, with the same CallsInvolved layout and
			// the same send sequence on m_cstap2pdu.
			TWS_Constants.EError iRes = TWS_Constants.EError.SERVER_OK;

			try
			{
				TWS_Logger.ClTrace.WriteLine("<{0}> CSTAp2AlternateCall()", m_Device);

				CSTAp2V3.CSTA_alternate_call.AlternateCallArgument args = new CSTAp2V3.CSTA_alternate_call.AlternateCallArgument();
				args.CallsInvolved.ActiveCall.SetValue(activeConnection);

				if (heldConnection != null)
				{
					args.CallsInvolved.BothCalls.HeldCall.SetValue(heldConnection);
					args.CallsInvolved.BothCalls.ActiveCall.SetValue(activeConnection);
				}

				lock (m_provider)
				{
					m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_alternate_call.alternateCall_object.operationCode);
					m_cstap2pdu.Invoke.Argument = args;

					m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
					m_currentAction = TWS_Constants.EDeviceAction.ALTERNATE_CALL;

					DevicePrintPdu(m_cstap2pdu, "Invoke");
					if (m_currentInvId == -1)
						DevicePrintPdu(m_cstap2pdu, "Send PDU failed!");
				}
			}
			catch (System.Exception e)
			{
				TWS_Logger.CLogger.Error(e, true);
				iRes = TWS_Constants.EError.SERVER_ERROR;
			}

			return iRes;
		}
		#endregion

		#region CSTA EDI3
		/// <summary>
		/// Send the alternate call to the csta provider
		/// </summary>
		public TWS_Constants.EError CSTAp3AlternateCall(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID activeConnection, CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID heldConnection)
		{
			// In phase 3 the argument has flat ActiveCall and HeldCall fields instead of
			// CallsInvolved, and HeldCall is filled only when a held id was mapped.
			TWS_Constants.EError iRes = TWS_Constants.EError.SERVER_OK;

			try
			{
				TWS_Logger.ClTrace.WriteLine("<{0}> CSTAp3AlternateCall()", m_Device);

				CSTAp3V3.CSTA_alternate_call.AlternateCallArgument args = new CSTAp3V3.CSTA_alternate_call.AlternateCallArgument();
				args.ActiveCall.SetValue(activeConnection);

				if (heldConnection != null)
				{
					args.HeldCall.SetValue(heldConnection);
					args.ActiveCall.SetValue(activeConnection);
				}

				lock (m_provider)
				{
					m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_alternate_call.alternateCall_object.operationCode);
					m_cstap3pdu.Invoke.Argument = args;

					m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
					m_currentAction = TWS_Constants.EDeviceAction.ALTERNATE_CALL;

					DevicePrintPdu(m_cstap3pdu, "Invoke");
					if (m_currentInvId == -1)
						DevicePrintPdu(m_cstap3pdu, "Send PDU failed!");
				}
			}
			catch (System.Exception e)
			{
				TWS_Logger.CLogger.Error(e, true);
				iRes = TWS_Constants.EError.SERVER_ERROR;
			}

			return iRes;
		}

		//Cas Siemens HC
		public TWS_Constants.EError CSTAp3AlternateCallSiemens(ref CGenericConnection activeConnection, ref CGenericConnection heldConnection)
		{
			// Performs the alternate as two requests: a hold of the active connection, then a
			// retrieve of the held one. The hold's invoke id is passed to waitResponseEvent before
			// the retrieve is built, so the retrieve goes out only after that wait returns.
			// m_currentAction ends as RETRIEVE_CALL, and a null heldConnection throws only after
			// the hold has been sent, which the catch reports as SERVER_ERROR.
			TWS_Constants.EError iRes = TWS_Constants.EError.SERVER_OK;

			try
			{
				TWS_Logger.ClTrace.WriteLine("<{0}> CSTAp3AlternateCallSiemens()", m_Device);

				CSTAp3V3.CSTA_hold_call.HoldCallArgument args = new CSTAp3V3.CSTA_hold_call.HoldCallArgument();
				object obJCSTAActive = getCSTAConnectionID(activeConnection.m_connectionId);
				args.CallToBeHeld.SetValue((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)obJCSTAActive);

				lock (m_provider)
				{
					m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_hold_call.holdCall_object.operationCode);
					m_cstap3pdu.Invoke.Argument = args;

					m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
					m_currentAction = TWS_Constants.EDeviceAction.HOLD_CALL;

					DevicePrintPdu(m_cstap3pdu, "Invoke");
					if (m_currentInvId == -1)
						DevicePrintPdu(m_cstap3pdu, "Send PDU failed!");
				}

				m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);

				//on attend la fin du hold avant de reprendre l'autre appel
				TWS_Logger.ClTrace.WriteLine("<{0}> CSTAp3AlternateCallSiemens() retrun hold avant retrieve", m_Device);

				CSTAp3V3.CSTA_retrieve_call.RetrieveCallArgument args2 = new CSTAp3V3.CSTA_retrieve_call.RetrieveCallArgument();
				obJCSTAActive = getCSTAConnectionID(heldConnection.m_connectionId);
				args2.CallToBeRetrieved.SetValue((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)obJCSTAActive);

				lock (m_provider)
				{
					m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_retrieve_call.retrieveCall_object.operationCode);
					m_cstap3pdu.Invoke.Argument = args2;

					m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
					m_currentAction = TWS_Constants.EDeviceAction.RETRIEVE_CALL;

					DevicePrintPdu(m_cstap3pdu, "Invoke");
					if (m_currentInvId == -1)
						DevicePrintPdu(m_cstap3pdu, "Send PDU failed!");
				}
			}
			catch (System.Exception e)
			{
				TWS_Logger.CLogger.Error(e, true);
				iRes = TWS_Constants.EError.SERVER_ERROR;
			}

			return iRes;
		}
		#endregion

		#region CSTA EDI3 XML
		/// <summary>
		/// Send the alternate call to the csta provider
		/// </summary>
		public TWS_Constants.EError CSTAp3AlternateCall(CSTAp3XMLEd3.Ed3.ConnectionID activeConnection, CSTAp3XMLEd3.Ed3.ConnectionID heldConnection)
		{
			// For _CallManager and _HuaweiV10, the active connection's device number is
			// overwritten with m_Device before use, which changes the ConnectionID object the
			// caller passed in.
			TWS_Constants.EError iRes = TWS_Constants.EError.SERVER_OK;

			try
			{
				TWS_Logger.ClTrace.WriteLine("<{0}> CSTAp3AlternateCall()", m_Device);

				CSTAp3XMLEd3.Ed3.AlternateCall args = new CSTAp3XMLEd3.Ed3.AlternateCall();

				if (m_pbxType == TWS_Constants.EPbxType._CallManager || m_pbxType == TWS_Constants.EPbxType._HuaweiV10)
				{
					if (activeConnection.Choice.Sequence.DeviceID.Number != m_Device)
						activeConnection.Choice.Sequence.DeviceID.Number = m_Device;
				}

				args.ActiveCall.SetValue(activeConnection);

				if (heldConnection != null)
				{
					args.HeldCall.SetValue(heldConnection);
					args.ActiveCall.SetValue(activeConnection);
				}

				lock (m_provider)
				{
					// _CallManager, _HuaweiV11, _AudioCodes and _HuaweiV10 receive the request
					// through SendXmlEd3PDU, and every other PBX type gets it through
					// SendSipInfoPDU addressed with m_Device. Both results go into m_currentInvId
					// and are checked against -1.
					switch (m_pbxType)
					{
						case TWS_Constants.EPbxType._CallManager:
						case TWS_Constants.EPbxType._HuaweiV11:
						case TWS_Constants.EPbxType._AudioCodes:
						case TWS_Constants.EPbxType._HuaweiV10:
							m_currentInvId = m_provider.SendXmlEd3PDU(args);
							break;
						default:
							m_currentInvId = m_provider.SendSipInfoPDU(this.m_Device, args);
							break;
					}

					m_currentAction = TWS_Constants.EDeviceAction.ALTERNATE_CALL;

					// The XML request object itself is logged, since this path builds no ROS PDU.
					DevicePrintPdu(args, "Invoke");
					if (m_currentInvId == -1)
						DevicePrintPdu(args, "Send PDU failed!");
				}
			}
			catch (System.Exception e)
			{
				TWS_Logger.CLogger.Error(e, true);
				iRes = TWS_Constants.EError.SERVER_ERROR;
			}

			return iRes;
		}
		#endregion
	}
}
