/*
 * Tracks pending CSTA requests, assigns devices to providers, and runs a periodic audit for the
 * monitor. Requests are kept in m_requests by id: callers add an entry, a later
 * removeDeviceRequest call stores any response and signals the entry's event, and
 * waitResponseEvent blocks on that event for up to five seconds, so an entry must exist before it
 * is waited on or answered. GetMyProvider gives each device either the connected provider with the
 * most free slots or the one tied to its PBX link, and copies that provider's PBX type, version
 * and protocol subtype onto the device. StartAuditThread launches ProcAudit, which regularly sends
 * a system status message per provider through SendSystemStatusMsg and restarts a provider whose
 * unanswered audits pass its limit. The state methods build snapshots of the providers and of a
 * numeric window of devices.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using TWS_Constants;
using TWS_Logger;
using Telvirex.TWS.GenericClass;
using TWS_Interfaces;
using TWS_Database;
using System.Linq;

namespace Telvirex.TWS.Server.CTI
{
	public partial class CMonitor : CGenericMonitor, IMonitor
	{
		#region Partie Request

		/// <summary>
		/// Registers a pending request under requestId; a duplicate id is ignored, so the first
		/// entry and its device stay in place.
		/// </summary>
		public override void addDeviceRequest(	long			requestId,
												CGenericDevice	device
											 )
		{
			ClTrace.WriteLine("{0}-addDeviceRequest({1}) nombre requete:{2}", m_domain.Name, requestId, m_requests.Count);
			if ( !m_requests.ContainsKey( requestId ) )
			{
				CRequestQueue request = new CRequestQueue( requestId,
															device,
															null
															);
				m_requests.Add( requestId, request );
			}
		}
		/// <summary>
		/// Same as the two-argument overload but records waitResponse, which decides whether
		/// removeDeviceRequest drops the entry or keeps it to hold a response.
		/// </summary>
		public override void addDeviceRequest(	long			requestId,
												CGenericDevice	device,
												bool			waitResponse
											 )
		{
			ClTrace.WriteLine("{0}-addDeviceRequest({1}) nombre requete:{2}", m_domain.Name, requestId, m_requests.Count);
			if ( !m_requests.ContainsKey( requestId ) )
			{
				CRequestQueue request = new CRequestQueue( requestId,
															device,
															null,
															waitResponse
															);
				m_requests.Add( requestId, request );
			}
		}
		/// <summary>
		/// Expects a CRequestQueue built by the caller and stores it under its own id, again
		/// ignoring an id that is already present.
		/// </summary>
		public override void addDeviceRequest( object _rq )
		{
			CRequestQueue request = _rq as CRequestQueue;

			ClTrace.WriteLine( "{0}-addDeviceRequest({1}) nombre requete:{2}", m_domain.Name, request.id, m_requests.Count );
			if ( !m_requests.ContainsKey( request.id ) )
			{
				m_requests.Add( request.id, request );
			}
		}
        /// <summary>
        /// Wakes any waiter first, then drops the entry only when no response is awaited; a
        /// waitResponse entry stays in m_requests, with no response stored.
        /// </summary>
        public override void removeDeviceRequest( long requestId )
        {
            if (m_requests.ContainsKey(requestId))
            {
                CRequestQueue request = (CRequestQueue)m_requests[requestId];
				if ( request.evt != null )
                request.evt.Set();
				if ( !request.waitResponse )
					m_requests.Remove( requestId );
			}
        }
		/// <summary>
		/// Completes a request with its response: a waitResponse entry keeps the response in the
		/// queue object so the woken waiter can read it through findDeviceRequest, while any other
		/// entry is removed and the response is discarded.
		/// </summary>
		public void removeDeviceRequest( long requestId, object response )
		{
			if ( m_requests.ContainsKey( requestId ) )
			{
				CRequestQueue request = (CRequestQueue)m_requests[requestId];
				if ( !request.waitResponse )
					m_requests.Remove( requestId );
				else
					request.response = response;
				if ( request.evt != null )
					request.evt.Set( ); // after the response is kept: the waiter reads it as soon as it wakes
			}
		}
        /// <summary>
        /// Returns the queued request for requestId, or null when none is registered.
        /// </summary>
        public CRequestQueue findDeviceRequest( long requestId )
        {
            CRequestQueue request = null;

            if (m_requests.ContainsKey(requestId))
            {
                request = (CRequestQueue)m_requests[requestId];
            }
            return request;
        }
        /// <summary>
        /// Same lookup as findDeviceRequest, typed as object for callers that do not reference
        /// CRequestQueue.
        /// </summary>
        public object findDeviceRequestObject(long requestId)
        {
            CRequestQueue request = null;

            if (m_requests.ContainsKey(requestId))
            {
                request = (CRequestQueue)m_requests[requestId];
            }
            return request;
        }

        /// <summary>
        /// Blocks the calling thread until the request's event is signalled by removeDeviceRequest;
        /// returns 0 on success, ERROR_RESPONSE_TIMEOUT after five seconds or for an unknown id,
        /// and ERROR_OPERATION_FAILED if anything throws. The entry is not removed here.
        /// </summary>
        public override EError waitResponseEvent(long requestId)
        {
			EError error = 0;

			try
			{
				ClTrace.WriteLine( "{0}-waitResponseEvent({1})", m_domain.Name, requestId );
				if ( m_requests.ContainsKey( requestId ) )
				{
                    // The event must have been supplied when the request was queued; the wait is
                    // what lets a synchronous caller turn an asynchronous PBX reply into a return
                    // value.
                    CRequestQueue request = (CRequestQueue)m_requests[requestId];

					//on attend de recevoir la reponse pendant maxi 5 secondes
					if ( !request.evt.WaitOne( 5000, false ) )
					{
						error = EError.ERROR_RESPONSE_TIMEOUT;
					}
					else
					{
						ClTrace.WriteLine( "{0}-waitResponseEvent({1}) - Response OK", m_domain.Name, requestId );
					}
				}
				else
				{
					ClTrace.WriteLine( "{0}-waitResponseEvent({1}) : Erreur requete non charge", m_domain.Name, requestId );
					// An id never added, or already removed because waitResponse was false, is
					// reported the same way as a timeout.
					error = EError.ERROR_RESPONSE_TIMEOUT;
				}
			}
			catch ( Exception e )
			{
				ClTraceEvt.WriteEvt( "{0}-Exception:{1} Source:{2} Pile:{3}",
								EventLogEntryType.Error,
								m_domain.Name,
								e.Message,
								e.Source,
								e.StackTrace );


				ClTrace.WriteLine( "{0}-waitResponseEvent() : Erreur exception requete non charge:{1}",
						m_domain.Name,
						e.Message );
				error = EError.ERROR_OPERATION_FAILED;
			}

            return error;
        }

		#endregion

		#region partie Server & Provider
		/// <summary>
		/// Returns the CSTA phase for the first provider whose PBX type appears in the switch;
		/// providers of other types are skipped, and 2 is returned when none matches or there are
		/// no providers.
		/// </summary>
		public int getCSTAVersion( )
		{
			foreach ( CGenericProvider provider in genericProvider.Values )
			{
				switch ( provider.m_pbxType )
				{
					case EPbxType.ERICSSON_SIP:
					case EPbxType.ERICSSON_OEM:
					case EPbxType.TESTP3:
					case EPbxType.ERICSSON_CORBA:
						return 3;

					case EPbxType.AASTRA:
					case EPbxType.MITEL:
					case EPbxType.NORTEL_OEM:
					case EPbxType.SHORTEL:
					case EPbxType.ASTERISKACS:
					case EPbxType.SIEMENS:
						return 2;


					case EPbxType.ORACLE_DIALOGIC:
					case EPbxType.INTELLICALL:
					case EPbxType.ORACLE:
						return 1;
				}
			}
			// Example: providers of types SIMULATION then ORACLE give 1, because SIMULATION falls
			// through the switch and ORACLE is the first listed type.
			return 2;
		}
		/// <summary>
		/// Sends a ROS PDU through the device registered under szDevice and returns the device's
		/// result, or -1 when the device is unknown or any step throws.
		/// </summary>
		public long SendCSTAPdu( string szDevice, object rosPDU )
		{
			long error = 1;
			try
			{
				Device device = (Device)Devices[szDevice];
				//si on ne trouve pas on envoie -1
				if ( device == null )
					return -1;
				if ( device != null )
				{
					// For NORTEL_OEM, a MakeCall invoke gets an extra private-data element before
					// sending; other arguments and PBX types are sent unchanged.
					if ( device.m_pbxType == EPbxType.NORTEL_OEM )
					{
						CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS rosPdu = rosPDU as CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS;
						if ( rosPdu.Invoke.Argument is CSTAp2V3.CSTA_make_call.MakeCallArgument )
						{
							CSTAp2V3.CSTA_make_call.MakeCallArgument arg = rosPdu.Invoke.Argument as CSTAp2V3.CSTA_make_call.MakeCallArgument;
							// The fixed bytes are set as the open value of a new private-data
							// element and appended to the MakeCall common extensions; if the
							// extensions are not common arguments the resulting exception is
							// caught and -1 is returned.
							byte[] netprivateData = { 0x30, 0x0C, 0x06, 0x06, 0x2B, 0x0C, 0x89, 0x36, 0x83, 0x77, 0x03, 0x02, 0x00, 0x10 };
							var csta = ( arg.Extensions as CSTAp2V3.CSTA_extension_types.CSTACommonArguments ).PrivateData.NewElement( );
							csta.Open.SetValue( netprivateData );
							( arg.Extensions as CSTAp2V3.CSTA_extension_types.CSTACommonArguments ).PrivateData.Add( csta );
						}
					}
					error = device.SendCSTAPdu( rosPDU );
				}
			}
			catch ( Exception e )
			{
				ClTraceEvt.WriteEvt( "{0}-Exception:{1} Source:{2} Pile:{3}",
								EventLogEntryType.Error,
								m_domain.Name,
								e.Message,
								e.Source,
								e.StackTrace );
				ClTrace.WriteLine( "{0}-SendCSTAPdu() : erreur {1}", m_domain.Name, e.Message );
				return -1;
			}
			return error;
		}

		/// <summary>
		/// Returns the device's m_CrossId, or null when no device is registered under that number.
		/// </summary>
		public string GetDeviceCrossId(string deviceNumber)
		{
			Device device = (Device)Devices[deviceNumber];
			if (device == null)
			{
				return null;
			}
			return device.m_CrossId;
		}

		/// <summary>
		/// Picks the connected provider with the largest strictly positive free capacity
		/// (m_maxDevices minus m_curDevices); ties keep the earlier provider in enumeration order,
		/// and null means no connected provider has room.
		/// </summary>
		private string GetProviderAvailable( )
		{
			int maxProv = 0;
			int calcProv = 0;
			int nbProv = 0;
			string providerId = null;

			foreach ( CGenericProvider provider in genericProvider.Values )
			{
				if ( provider.m_Connected )
				{
					nbProv++;
					maxProv = provider.m_maxDevices - provider.m_curDevices;
					// Example: free capacities 3, 5 and 5 select the second provider, since the
					// third is not strictly larger; a provider at 0 or below is never chosen.
					if ( ( maxProv > 0 ) && ( maxProv > calcProv ) )
					{
						calcProv = maxProv;
						providerId = provider.m_Id;
					}
				}
			}
			CLogger.Debug( "Nombre de provider:{0} connecte:{1} provider choisi:{2}", genericProvider.Values?.Count, nbProv, providerId ?? "" );
			return providerId;
		}

		/// <summary>
		/// Returns a connected provider whose PBX link Guid equals pbxUid; when several match, the
		/// last one enumerated wins, and null means none is connected on that link.
		/// </summary>
		private CGenericProvider GetProviderAvailableForRemoteLink( string pbxUid )
		{
			CGenericProvider providerSel = null;
			string providerId = null;
			int nbProv = 0;
			foreach ( CGenericProvider provider in genericProvider.Values )
			{
				if ( provider.m_Connected && provider.m_pbxLink.Guid == pbxUid )
				{
					providerSel = provider;
				}
			}
			CLogger.Debug( "Nombre de provider:{0} connecte:{1} provider choisi:{2}", genericProvider.Values?.Count, nbProv, providerId ?? "" );
			return providerSel;
		}

		/// <summary>
		/// Binds the device to a provider, registers it on that provider, and returns the provider
		/// id, or null with SERVER_MAX_DEVICE_REACH set on the device when none is available.
		/// </summary>
		public string GetMyProvider(IGenericDevice genericDevice, bool bInit)
		{
			Device device = (Device)genericDevice;
			ClTrace.WriteLine("{0}-GetMyProvider()", device.m_UserName);

			//on récupere le premier provider disponible sauf si il est spécifique
			if ((device.m_CDevice == null) ||
				((device.m_CDevice != null) && String.IsNullOrWhiteSpace(device.m_CDevice.PbxLinkGuid) ) ||
				(( device.m_CDevice != null ) && ( device.m_CDevice.Protocole != EProtocol.PROTOCOL_CORBA ) && ( GetProviderAvailableForRemoteLink(device.m_CDevice.PbxLinkGuid)==null ) ) )
			{
				// Reached when the device has no CDevice, has a blank PbxLinkGuid, or uses a
				// non-CORBA protocol whose link has no connected provider; such devices fall back
				// to the shared pool chosen by free capacity.
				device.m_cpNumber = GetProviderAvailable();
				ClTrace.WriteLine("{0}-GetMyProvider() - return:{1}", device.m_Device, device.m_cpNumber);

				//on charge le provider choisi
				if (device.m_cpNumber == null) //aucune place de disponible
				{
					// No provider has room, so the device is left unbound and the caller sees
					// null.
					device.m_LastError = EServerError.SERVER_MAX_DEVICE_REACH;
					return device.m_cpNumber;
				}
				( genericProvider[device.m_cpNumber] as CGenericProvider ).AddDevice( device.m_Device );
				device.m_provider = (IGenericProvider)( genericProvider[device.m_cpNumber] as IProvider );
				device.m_pbxType = device.m_provider.m_pbxType;
				device.m_PbxVersion = device.m_provider.m_PbxVersion;
				device.m_ProtocolSubType = device.m_provider.m_ProtocolSubType;
			}
			else
			{
				// Reached for a linked CORBA device, or a non-CORBA device whose link has a
				// connected provider; CORBA devices never fall back to the shared pool, so a
				// missing linked provider is reported as full.
				CGenericProvider provider = GetProviderAvailableForRemoteLink( device.m_CDevice.PbxLinkGuid);
				if ( provider == null )
				{
					device.m_LastError = EServerError.SERVER_MAX_DEVICE_REACH;
					return null;
				}
				provider.AddDevice( device.m_Device );
				device.m_cpNumber = provider.m_Id;
				device.m_provider = (IGenericProvider)( provider as IProvider );
				device.m_pbxType = device.m_provider.m_pbxType;
				device.m_PbxVersion = device.m_provider.m_PbxVersion;
				device.m_ProtocolSubType = device.m_provider.m_ProtocolSubType;
			}
			return device.m_cpNumber;
		}

		/// <summary>
		/// Builds one CProviderInfos per provider with its endpoint, id, device counts and
		/// connection flag; a null provider table yields an empty array.
		/// </summary>
		public CProviderInfos[] GetProvidersState()
        {
			IProvider	provider;
            List<CProviderInfos> model = new List<CProviderInfos>();
            if (genericProvider != null)
            {
                foreach (object obj in genericProvider.Values)
                {
					provider = (CGenericProvider)obj as IProvider; ;
                    CProviderInfos gp = new CProviderInfos();
                    gp.Domain = m_domain.Name;
					gp.Host = provider.endPoint.Address.ToString( );
					gp.Port = provider.endPoint.Port;
					gp.Guid = provider.m_Id;
					gp.Current = provider.m_curDevices;
					gp.Count = provider.m_maxDevices;
					gp.Connected = provider.m_Connected;
                    model.Add(gp);
                }
            }
            return model.ToArray();
        }
        /// <summary>
        /// Returns state for devices whose numeric number lies in the inclusive range
        /// DeviceStart..DeviceEnd, or null when either bound is not a number or the listing itself
        /// fails.
        /// </summary>
        public CDeviceInfos[] GetDevicesState(string DeviceStart, string DeviceEnd)
        {
            long nDeviceStart, nDeviceEnd;
            
            try
            {
                nDeviceStart = Convert.ToInt64( DeviceStart);
                nDeviceEnd = Convert.ToInt64( DeviceEnd);
                // Caps the window at 51 numbers: start 100 and end 200 becomes end 150, while
                // start 100 and end 130 is left as is.
                if ( ( nDeviceEnd - nDeviceStart ) >= 50 )
                    nDeviceEnd = nDeviceStart + 50;
            }
            catch 
            {
                return null;
            }

            try
            {
                List<CDeviceInfos> model = new List<CDeviceInfos>();
                // Each device is handled in its own try, so one bad entry, such as a non-numeric
                // device number that makes Convert.ToInt64 throw, is logged and skipped instead of
                // ending the listing.
                for (int i = 0; i < Devices.Count; i++ )
                {
                    Device device=null;
                    try
                    {
                        device = (Device)Devices.GetByIndex( i );
                        // DEVICE1 is excluded before the numeric conversion, so it never reaches
                        // Convert.ToInt64.
                        if ( ( device.m_Device != "DEVICE1") && ( Convert.ToInt64( device.m_Device ) >= nDeviceStart ) && ( Convert.ToInt64( device.m_Device ) <= nDeviceEnd ) )
                        {
                            CDeviceInfos gp = new CDeviceInfos();
                            gp.Device = device.m_Device;
							if ( device.m_provider != null )
							{
								// Provider stays null for an unbound device or an endpoint without
								// an address.
								gp.Provider = device.m_provider.endPoint.Address == null ? null : device.m_provider.endPoint.Address.ToString( );
							}
							gp.vmNumber = device.m_vmNumber;
                            gp.State = device.m_LastError.ToString( );
							gp.Type = device.m_DeviceType.ToString( );
                            gp.Ccos = device.genericCCos.Length;
                            model.Add( gp );
                        }
                    }
                    #region traitement des erreurs
                    catch ( Exception exc )
                    {
                        // Names the failing device when it is known, before the exception itself
                        // is logged.
                        if ( device != null && !string.IsNullOrEmpty( device.m_Device ) )
                        {
                            CLogger.Error( "Traitement en erreur pour le Device:" + device.m_Device );
                        }
						CLogger.Error(exc);
                    }
                    #endregion
                }
                return model.ToArray();
            }
            catch ( Exception exc )
            {
               CLogger.Error( exc );
                return null;
            }
        }
		#region Thread Audit pour SiEMENS HiCom ( erreur 0x30 pas fiable )

		/// <summary>
		/// Starts the audit thread only when m_AuditTimer is positive; returns true in every case,
		/// including when starting fails and the error is only logged.
		/// </summary>
		public bool StartAuditThread( )
		{
			ClTrace.WriteLine( "StartAuditThread()" );
			try
			{
				if ( m_AuditTimer > 0 )
				{
					// m_thAudit is assigned before Start because ProcAudit polls this field's
					// ThreadState to decide when to stop.
					m_thAudit = new Thread( new ThreadStart( ProcAudit ) );
					// As a background thread, the audit does not keep the process alive at
					// shutdown.
					m_thAudit.IsBackground = true;
					m_thAudit.Priority = ThreadPriority.AboveNormal;
					m_thAudit.Start( );
				}
			}
			catch ( Exception exc )
			{
				CLogger.Error( exc, true );
			}
			return true;
		}
		/// <summary>
		/// Sends a CSTA phase 1 system status invoke with status value 2 and returns SendPDU's
		/// result, or -1 on any exception.
		/// </summary>
		public long CSTAp1_SystemStatusArg( CProvider provider )
		{
			long error;
			try
			{
				CLogger.Debug( "ORACLEProtocol1()" );
				//definition du contenu du message
				CSTAp1V3.CSTA_system_status.SystemStatusArgument arg = new CSTAp1V3.CSTA_system_status.SystemStatusArgument( );
				//on signale que la liaison est normale
				// Valeurs autorisees:
				//   Normal                   (2)
				arg.systemStatus( ).SetValue( 2 );

				//on envoie le message
				lock ( provider )
				{
					// PDU construction and sending happen under the provider lock so this invoke
					// does not interleave with other sends locked on the same provider.
					CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS pdu = new CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS( );
					pdu.Invoke.Opcode.SetValue( CSTAp1V3.CSTA_system_status.systemStatus_object.operationCode );
					pdu.Invoke.Argument = arg;
					error = provider.SendPDU( pdu );
				}
			}
			catch ( Exception exc )
			{
				CLogger.Error( exc, true );
				return -1;
			}
			return error;
		}
		/// <summary>
		/// Phase 2 variant of the same status message; it also traces the sent PDU through PrintPdu
		/// under the provider id.
		/// </summary>
		public long CSTAp2_SystemStatusArg( CProvider provider )
		{
			long error;
			try
			{
				CLogger.Debug( "ORACLEProtocol1()" );
				//definition du contenu du message
				CSTAp2V3.CSTA_system_status.SystemStatusArgument arg = new CSTAp2V3.CSTA_system_status.SystemStatusArgument( );
				//on signale que la liaison est normale
				// Valeurs autorisees:
				//   Normal                   (2)
				arg.systemStatus( ).SetValue( 2 );

				//on envoie le message
				lock ( provider )
				{
					CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS pdu = new CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS( );
					pdu.Invoke.Opcode.SetValue( CSTAp2V3.CSTA_system_status.systemStatus_object.operationCode );
					pdu.Invoke.Argument = arg;
					error = provider.SendPDU( pdu );
                    PrintPdu( (string)null, pdu, "send_B", provider.m_Id );
				}
			}
			catch ( Exception exc )
			{
				CLogger.Error( exc, true );
				return -1;
			}
			return error;
		}
		/// <summary>
		/// Phase 3 variant with the phase 3 argument type; also traces the sent PDU.
		/// </summary>
		public long CSTAp3_SystemStatusArg( CProvider provider )
		{
			long error;
			try
			{
				CLogger.Debug( "CSTAp3_SystemStatusArg()" );
				//definition du contenu du message
				CSTAp3V3.CSTA_system_status.SystemStatusArg arg = new CSTAp3V3.CSTA_system_status.SystemStatusArg( );
				//on signale que la liaison est normale
				// Valeurs autorisees:
				//   Normal                   (2)
				arg.systemStatus( ).SetValue( 2 );

				//on envoie le message
				lock ( provider )
				{
					CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS pdu = new CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS( );
					pdu.Invoke.Opcode.SetValue( CSTAp3V3.CSTA_system_status.systemStatus_object.operationCode );
					pdu.Invoke.Argument = arg;
					error = provider.SendPDU( pdu );
                    PrintPdu( (string)null, pdu, "send_B", provider.m_Id );
				}
			}
			catch ( Exception exc )
			{
				CLogger.Error( exc, true );
				return -1;
			}
			return error;
		}
		/// <summary>
		/// Despite the provider parameter, asks every device in READY state, on any provider, to
		/// send its own XML system status; returns 0 unless an exception gives -1.
		/// </summary>
		public long CSTAp3Ed3Xml_SystemStatusArg( CProvider provider )
		{
			long error = 0;
			try
			{
				CLogger.Debug( "CSTAp3Ed3Xml_SystemStatusArg()" );
				//definition du contenu du message
				CSTAp3XMLEd3.Ed3.SystemStatus arg = new CSTAp3XMLEd3.Ed3.SystemStatus( );
				//on signale que la liaison est normale
				// Valeurs autorisees:
				//   Normal                   (2)
				arg.SystemStatus_ = 2;
				CSTAp3XMLEd3.Ed3.RequestSystemStatus xml = new CSTAp3XMLEd3.Ed3.RequestSystemStatus( );
				//on envoie le message
				lock ( provider )
				{
					// The loop runs inside the provider lock, so other sends locked on this
					// provider wait until every ready device has been processed.
					foreach (Device device in Devices.Values)
					{
						if(device.m_LastError == EServerError.SERVER_READY)
						{
							device.CSTAp3XMLSendSystemStatus();
						}
					}
				}
			}
			catch ( Exception exc )
			{
				CLogger.Error( exc, true );
				return -1;
			}
			return error;
		}
		/// <summary>
		/// Sends a third-edition XML RequestSystemStatus straight to the provider and returns the
		/// send result.
		/// </summary>
		public long CSTAp3Ed3XmlPbx_SystemStatusArg( CProvider provider )
		{
			long error = 0;
			try
			{
				CLogger.Debug( "CSTAp3Ed3Xml_SystemStatusArg()" );
				//definition du contenu du message
				CSTAp3XMLEd3.Ed3.SystemStatus arg = new CSTAp3XMLEd3.Ed3.SystemStatus( );
				//on signale que la liaison est normale
				// Valeurs autorisees:
				//   Normal                   (2)
				arg.SystemStatus_ = 2;
				CSTAp3XMLEd3.Ed3.RequestSystemStatus xml = new CSTAp3XMLEd3.Ed3.RequestSystemStatus( );
				//on envoie le message
				lock ( provider )
				{
					// The provider's protocol subtype is forced to third-edition XML before
					// sending, which changes how later dispatches treat this provider.
					provider.m_ProtocolSubType = EProcoleSubType.PROTOCOL_CSTAv3XML_3EDITION;
					error = provider.SendXmlEd3PDU( xml );
				}
			}
			catch ( Exception exc )
			{
				CLogger.Error( exc, true );
				return -1;
			}
			return error;
		}
		/// <summary>
		/// Fourth-edition XML counterpart: sends a RequestSystemStatus through SendXmlEd4PDU and
		/// returns its result.
		/// </summary>
		public long CSTAp3Ed4Xml_SystemStatusArg( CProvider provider )
		{
			long error = 0;
			try
			{
				CLogger.Debug( "CSTAp3Ed3Xml_SystemStatusArg()" );
				//definition du contenu du message
				CSTAp3XMLEd4.Ed4.SystemStatus arg = new CSTAp3XMLEd4.Ed4.SystemStatus( );
				//on signale que la liaison est normale
				// Valeurs autorisees:
				//   Normal                   (2)
				arg.SystemStatus_ = 2;
				CSTAp3XMLEd4.Ed4.RequestSystemStatus xml = new CSTAp3XMLEd4.Ed4.RequestSystemStatus( );
				//on envoie le message
				lock ( provider )
				{
					error = provider.SendXmlEd4PDU( xml );
				}
			}
			catch ( Exception exc )
			{
				CLogger.Error( exc, true );
				return -1;
			}
			return error;
		}
		/// <summary>
		/// Chooses and sends the system status message for one provider and returns the send
		/// result; a 0 return sends nothing and keeps ProcAudit from counting an audit.
		/// </summary>
		long SendSystemStatusMsg( string provId )
		{
			CProvider provider = (CProvider)genericProvider[provId];
			// ERICSSON_SIP and ERICSSON_CORBA providers never get a system status message here.
			if ( (provider.m_pbxType == EPbxType.ERICSSON_SIP) || (provider.m_pbxType == EPbxType.ERICSSON_CORBA))
				return 0;
			// PCC_SIP and MYPBX always use the third-edition XML request, even when m_AuditTimer
			// is not positive.
			if (provider.m_pbxType == EPbxType.PCC_SIP || provider.m_pbxType == EPbxType.MYPBX)
			{
				//on envoie le message system status aux devices xml present sur ce provider
				return CSTAp3Ed3XmlPbx_SystemStatusArg( provider );
			}
			// For other PBX types the message depends on the protocol subtype; an unlisted subtype
			// falls through and returns 0.
			if ( m_AuditTimer > 0 )
			{
				switch ( provider.m_ProtocolSubType )
				{
					case EProcoleSubType.PROTOCOL_CSTAv1:
						return CSTAp1_SystemStatusArg( provider );
					case EProcoleSubType.PROTOCOL_CSTAv2:
						return CSTAp2_SystemStatusArg( provider );
					case EProcoleSubType.PROTOCOL_CSTAv3:
						return CSTAp3_SystemStatusArg( provider );
					// Both the plain XML and the third-edition XML subtypes use the per-device
					// send, not a provider-level request.
					case EProcoleSubType.PROTOCOL_CSTAv3XML:
						return CSTAp3Ed3Xml_SystemStatusArg(provider);
					case EProcoleSubType.PROTOCOL_CSTAv3XML_3EDITION:
						return CSTAp3Ed3Xml_SystemStatusArg( provider );
					case EProcoleSubType.PROTOCOL_CSTAv3XML_4EDITION:
						return CSTAp3Ed4Xml_SystemStatusArg( provider );
				}
			}
			return 0;
		}
		/// <summary>
		/// Audit loop: sleeps m_AuditTimer milliseconds, then checks each provider, until an abort
		/// is requested on m_thAudit.
		/// </summary>
		void ProcAudit( )
		{
			try
			{
				while ( m_thAudit.ThreadState != System.Threading.ThreadState.AbortRequested )
				{
					CLogger.Debug( "ProcAudit()-Timer:{0}", m_AuditTimer );
					// The sleep comes before the first pass, so the first audit is sent one full
					// interval after the thread starts.
					Thread.Sleep( m_AuditTimer );
					try
					{

					//pour chaque provider on envoi un message system status pour les protocoles concernes
					foreach ( CGenericProvider provider in genericProvider.Values)
					{
						CLogger.Debug("Check provider type:{0}",provider.m_pbxType.ToString());
						// These PBX types are skipped entirely, so they are never audited or
						// restarted by this loop.
						if (( provider.m_pbxType == EPbxType.MITEL ) || 
                            ( provider.m_pbxType == EPbxType.SHORTEL ) || 
                            ( provider.m_pbxType == EPbxType.ASTERISKACS ) || 
                            ( provider.m_pbxType == EPbxType.PCC_TAPI ) ||
                            ( provider.m_pbxType == EPbxType.SIEMENS_HICOM ) ||
                            ( provider.m_pbxType == EPbxType.SIMULATION ) ||
							( provider.m_pbxType == EPbxType.MYPBX ) ||
						    ( provider.m_pbxType == EPbxType.ERICSSON_CORBA ) )
							continue;

						// ASTERISK providers are handled per device: each READY device bound to
						// this provider sends its own XML system status, and no audit counters are
						// touched.
						if ( provider.m_pbxType == EPbxType.ASTERISK )
						{
							//on envoie le message system status aux devices xml present sur ce provider
							foreach ( DictionaryEntry entr in Devices )
							{
								Device device = (Device)entr.Value;
								if (device.m_LastError == EServerError.SERVER_READY &&
									device.m_provider.m_Id == provider.m_Id)
								{
									device.CSTAp3XMLSendSystemStatus( );
								}
							}
							continue;
						}


						//si le provider est connecte on lui envoi le system status
						if ( provider.m_Connected )
						{
							// After sending, the gap between sent and received audits is compared
							// with m_AuditLost, and only then is m_SendAudit incremented for a
							// send that returned a positive value, so each check sees the count
							// from previous passes.
							long error = SendSystemStatusMsg( provider.m_Id );

                            if (provider.m_pbxType == EPbxType.ERICSSON_CORBA)
                            {
                                provider.m_RecvAudit = provider.m_SendAudit;
                            }

							//verification nb d'echec d'envoi
							if ( ( provider.m_SendAudit - provider.m_RecvAudit ) > provider.m_AuditLost )
							{
								// Example: with m_AuditLost 3, m_SendAudit 4 and m_RecvAudit 0,
								// the gap 4 exceeds 3, so both counters are reset to zero and the
								// provider is restarted.
								CLogger.Debug( "AuditLost:{0}-{1}", provider.m_SendAudit, provider.m_RecvAudit );
                                ClTraceEvt.WriteEvt("AuditLost:{0}-{1}",
												EventLogEntryType.Warning,
                                                provider.m_SendAudit, provider.m_RecvAudit);
								provider.m_SendAudit = 0;
								provider.m_RecvAudit = 0;
                                new CRestartProvider(provider).Restart();
							}
							//incrementation du compteur pour effectuer la verification
							if ( error > 0 )
								provider.m_SendAudit++;
						}
					}
					}
					catch ( ThreadAbortException )
					{
						// Rethrown so a stop request leaves the loop through the outer handler
						// instead of being logged as an ordinary pass failure.
						throw;
					}
					catch ( Exception excIter )
					{
						CLogger.Error( excIter, true );
					}
				}
			}
			catch (ThreadAbortException exc)
			{
				// Logs the stop as requested by service shutdown; the thread then ends.
				CLogger.Error(exc, "ProcAudit arrete sur demande de stopService", new string[0]);
			}
			catch ( Exception exc )
			{
				// Any other exception outside a single pass, such as one from the sleep, ends the
				// audit thread after logging.
				CLogger.Error( exc, true);
			}
		}
		#endregion

		#region Mail
		/// <summary>
		/// Sends a notice giving the provider id, domain name and site id when a site disconnects;
		/// SendMailOnSiteConnected below sends the matching connected notice.
		/// </summary>
		public void SendMailOnSiteDisconnected( int provId, int siteId )
		{
			IGenericProvider provider = (IGenericProvider)genericProvider[provId];

			ClTrace.SendMail( "Provider {0} - domaine {1} : site {2} deconnecte", provId, m_domain.Name, siteId );
		}
		public void SendMailOnSiteConnected( int provId, int siteId )
		{
			IGenericProvider provider = (IGenericProvider)genericProvider[provId];

			ClTrace.SendMail( "Provider {0} - domaine {1} : site {2} connecte", provId, m_domain.Name, siteId );
		}
		#endregion

		#endregion

	}
}
