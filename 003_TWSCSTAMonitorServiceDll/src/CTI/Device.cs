using System;
using TWS_Constants;
using TWS_Context;
using TWS_Interfaces;
using System.Text;

using System.Security.Cryptography;
using System.Timers;


using TWS_Logger;
using TWS_Constants;
using Telvirex.TWS.GenericClass;

using Unigone.Asn1RT.Type;

using CSTAp3V3;


namespace Telvirex.TWS.Server.CTI
{																
	public partial class Device : CGenericDevice, IDevice
	{
        /// <summary>
        /// Pickup A CStaP2 call
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
		public TWS_Constants.EError CSTAp2PickupCall(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID connection)
		{
            TWS_Constants.EError result = TWS_Constants.EError.Success;

            try
            {
                ClTrace.WriteLine("Device.CSTAp2PickupCall : To {0}", m_Device);

                CSTAp2V3.CSTA_divert_call.DivertCallArgument argument =
                    new CSTAp2V3.CSTA_divert_call.DivertCallArgument();

                CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID cstaConnection =
               (CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)
               argument.DivertInfo.Pickup.CallToBePickedUp;

                cstaConnection.SetValue(connection);

                CSTAp2V3.CSTA_device_identifiers.DeviceID cstaInterceptedDevice =
                    (CSTAp2V3.CSTA_device_identifiers.DeviceID)
                    argument.DivertInfo.Pickup.RequestingDevice;

                cstaInterceptedDevice.DialingNumber = m_Device;

                CGenericConnection gc = getConnection(connection);
                argument.CorrelatorData = Encoding.UTF8.GetBytes(getCorrelatorData(ref gc));

                lock (m_provider)
                {
                    m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_divert_call.divertCall_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = argument;

                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
                    m_currentAction = EDeviceAction.DIVERT;

                    DevicePrintPdu(m_cstap2pdu, "Device.CSTAp2PickupCall : ->");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, "Device.CSTAp2PickupCall : -> Connection not connected");
                    }
                }
            }
            catch (System.Exception e)
            {
                CLogger.Error(e, true);
                result = TWS_Constants.EError.FAILED;
            }

            return result;
        }

        /// <summary>
        /// Pickup A CStaP3 call
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
		public TWS_Constants.EError CSTAp3PickupCall(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID connection)
		{
			TWS_Constants.EError result = TWS_Constants.EError.Success;
			try
			{
				ClTrace.WriteLine("Device.CSTAp3PickupCall : To {0}", m_Device);

                CSTAp3V3.CSTA_directed_pickup_call.DirectedPickupCallArgument argument =
					new CSTAp3V3.CSTA_directed_pickup_call.DirectedPickupCallArgument();

                CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID cstaConnection =
                (CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)
                argument.CallToBePickedUp;

                cstaConnection.SetValue(connection);

                CSTAp3V3.CSTA_device_identifiers.DeviceID cstaInterceptedDevice =
                    (CSTAp3V3.CSTA_device_identifiers.DeviceID)argument.RequestingDevice;

                cstaInterceptedDevice.DeviceIdentifier.DialingNumber = m_Device;

				lock (m_provider)
				{
					m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_directed_pickup_call.directedPickupCall_object.operationCode);
					m_cstap3pdu.Invoke.Argument = argument;

                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
					m_currentAction = EDeviceAction.DIVERT;

					DevicePrintPdu(m_cstap3pdu, "Device.CSTAp3PickupCall : ->");
					if (m_currentInvId == -1)
					{
						DevicePrintPdu(m_cstap3pdu, "Device.CSTAp3PickupCall : -> Connection not connected");
					}
				}
			}
			catch (System.Exception e)
			{
				CLogger.Error(e, true);
				result = TWS_Constants.EError.FAILED;
			}
			
			return result;
        }

        /// <summary>
        /// Pickup A CStaP3 call
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public TWS_Constants.EError CSTAp3PickupCall(CSTAp3XMLEd3.Ed3.ConnectionID connection)
        {
            TWS_Constants.EError result = TWS_Constants.EError.Success;
            try
            {
                ClTrace.WriteLine("Device.CSTAp3Ed3XMLPickupCall : To {0}", m_Device);

                CSTAp3XMLEd3.Ed3.DirectedPickupCall argument =
                    new CSTAp3XMLEd3.Ed3.DirectedPickupCall();

                ((CSTAp3XMLEd3.Ed3.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel();

                CSTAp3XMLEd3.Ed3.ConnectionID cstaConnection =
                (CSTAp3XMLEd3.Ed3.ConnectionID)argument.CallToBePickedUp;

                cstaConnection.SetValue(connection);

                CSTAp3XMLEd3.Ed3.DeviceID cstaInterceptedDevice =
                    (CSTAp3XMLEd3.Ed3.DeviceID)argument.RequestingDevice;

                cstaInterceptedDevice.Number = telURIToDialString(m_Device);

                lock (m_provider)
                {
                    switch (m_pbxType)
                    {
                        case EPbxType.SAGEMESNV320:
                        case EPbxType.SAGEMESN:
                        case EPbxType.MITEL:
                        case EPbxType.OPENTOUCH:
                            {
                                // Standard PBX not SIPINFO compatible
                                m_currentInvId = m_provider.SendXmlEd3PDU(argument);
                                break;
                            }
                        default:
                            {
                                // Standard SIPINFO compatible PBX
                                m_currentInvId = m_provider.SendSipInfoPDU(m_Device, argument);
                                break;
                            }
                    }
                    m_currentAction = EDeviceAction.DIVERT;

                    DevicePrintPdu(argument, "Device.CSTAp3Ed3XMLPickupCall : ->");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(argument, "Device.CSTAp3Ed3XMLPickupCall : -> Connection not connected");
                    }
                }
            }
            catch (System.Exception e)
            {
                CLogger.Error(e, true);
                result = TWS_Constants.EError.FAILED;
            }

            return result;
        }

        /// <summary>
        /// Pickup A CStaP3 call
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public TWS_Constants.EError CSTAp3PickupCall(CSTAp3XMLEd4.Ed4.ConnectionID connection)
        {
            TWS_Constants.EError result = TWS_Constants.EError.Success;
            try
            {
                ClTrace.WriteLine("Device.CSTAp3Ed4XMLPickupCall : To {0}", m_Device);

                CSTAp3XMLEd4.Ed4.DirectedPickupCall argument =
                    new CSTAp3XMLEd4.Ed4.DirectedPickupCall();

                ((CSTAp3XMLEd4.Ed4.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel();

                CSTAp3XMLEd4.Ed4.ConnectionID cstaConnection =
                (CSTAp3XMLEd4.Ed4.ConnectionID)argument.CallToBePickedUp;

                cstaConnection.SetValue(connection);

                CSTAp3XMLEd4.Ed4.DeviceID cstaInterceptedDevice =
                    (CSTAp3XMLEd4.Ed4.DeviceID)argument.RequestingDevice;

                cstaInterceptedDevice.Number = telURIToDialString(m_Device);

                lock (m_provider)
                {
                    m_currentInvId = m_provider.SendXmlEd4PDU(argument);
                    m_currentAction = EDeviceAction.DIVERT;

                    DevicePrintPdu(argument, "Device.CSTAp3Ed4XMLPickupCall : ->");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(argument, "Device.CSTAp3Ed4XMLPickupCall : -> Connection not connected");
                    }
                }
            }
            catch (System.Exception e)
            {
                CLogger.Error(e, true);
                result = TWS_Constants.EError.FAILED;
            }

            return result;
        }

        public TWS_Constants.EError PickupCallFromDeviceToDevice(ref Device interceptedDevice, ref CGenericConnection connection, string szTo)
        {
            TWS_Constants.EError result = TWS_Constants.EError.Success;

            if (connection == null)
            {
                 ClTrace.WriteLine("Device.PickCall : No connection to drop -> {0}", m_Device);
                 return TWS_Constants.EError.NO_ARGUMENT;
            }

            Object o = interceptedDevice.getCSTAConnectionID(connection.m_connectionId);

            if (o == null)
            {
                ClTrace.WriteLine("Device.PickCall : No connection(id) to drop {0}-> {1}", m_Device, connection.m_connectionId);
                return TWS_Constants.EError.NO_ARGUMENT;
            }

            lock (this)
            {
                try
                {
                    switch ((TWS_Constants.EProcoleSubType)m_ProtocolSubType)
                    {
                        case (TWS_Constants.EProcoleSubType.CSTAp1):
                            result = CSTAp1PickupCallFromDeviceToDevice((CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)o, szTo);
                            break;
                        case (TWS_Constants.EProcoleSubType.CSTAp2):
                            result = CSTAp2PickupCallFromDeviceToDevice((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)o, szTo);
                            break;

                        case (TWS_Constants.EProcoleSubType.CSTAp3):
                            result = CSTAp3PickupCallFromDeviceToDevice((CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)o, szTo);
                            break;

                        case (TWS_Constants.EProcoleSubType.CSTAp3XMLEd3):
                        case (TWS_Constants.EProcoleSubType.CSTAp3XMLEd3NOSIP):
                            result = CSTAp3PickupCallFromDeviceToDevice((CSTAp3XMLEd3.Ed3.ConnectionID)o, szTo);
                            break;

                        case (TWS_Constants.EProcoleSubType.CSTAp3XMLEd4):
                            result = CSTAp3PickupCallFromDeviceToDevice((CSTAp3XMLEd4.Ed4.ConnectionID)o, szTo);
                            break;
                    }
                }
                catch (System.Exception e)
                {
                    CLogger.Error(e, true);
                    result = TWS_Constants.EError.FAILED;
                }

                return result;
            }
        }

        public TWS_Constants.EError CSTAp1PickupCallFromDeviceToDevice(CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID connection, string szTo)
        {
            TWS_Constants.EError result = TWS_Constants.EError.Success;
            try
            {
                ClTrace.WriteLine("Device.CSTAp1 PickupCallFromDeviceToDevice : To {0}", szTo);

                CSTAp1V3.CSTA_divert_call.DivertCallArgument argument =
                    new CSTAp1V3.CSTA_divert_call.DivertCallArgument();

                CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID cstaConnection =
                    (CSTAp1V3.CSTA_call_connection_identifiers.ConnectionID)
                    argument.DivertInfo.Pickup.CallToBePickedUp;

                cstaConnection.SetValue(connection);

                CSTAp1V3.CSTA_device_identifiers.DeviceID cstaInterceptedDevice =
                    (CSTAp1V3.CSTA_device_identifiers.DeviceID)
                    argument.DivertInfo.Pickup.RequestingDevice;

                cstaInterceptedDevice.DialingNumber = szTo;

                lock (m_provider)
                {
                    m_cstap1pdu.Invoke.Opcode.SetValue(CSTAp1V3.CSTA_divert_call.divertCall_object.operationCode);
                    m_cstap1pdu.Invoke.Argument = argument;

                    m_currentInvId = m_provider.SendPDU(m_cstap1pdu);
                    m_currentAction = EDeviceAction.DIVERT;

                    DevicePrintPdu(m_cstap1pdu, "Device.CSTAp1PickupCallFromDeviceToDevice : ->");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap1pdu, "Device.CSTAp1PickupCallFromDeviceToDevice : -> Connection not connected");
                    }
                }
            }
            catch (System.Exception e)
            {
                CLogger.Error(e, true);
                result = TWS_Constants.EError.FAILED;
            }

            return result;
        }



        public TWS_Constants.EError CSTAp2PickupCallFromDeviceToDevice(CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID connection, string szTo)
        {
            TWS_Constants.EError result = TWS_Constants.EError.Success;
            try
            {
                ClTrace.WriteLine("Device.CSTAp2 PickupCallFromDeviceToDevice : To {0}", szTo);

                CSTAp2V3.CSTA_divert_call.DivertCallArgument argument =
                    new CSTAp2V3.CSTA_divert_call.DivertCallArgument();

                CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID cstaConnection =
                    (CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)
                    argument.DivertInfo.Pickup.CallToBePickedUp;

                cstaConnection.SetValue(connection);

                CSTAp2V3.CSTA_device_identifiers.DeviceID cstaInterceptedDevice =
                    (CSTAp2V3.CSTA_device_identifiers.DeviceID)
                    argument.DivertInfo.Pickup.RequestingDevice;

                cstaInterceptedDevice.DialingNumber = szTo;

                CGenericConnection gc = getConnection(connection);
                argument.CorrelatorData = Encoding.UTF8.GetBytes(getCorrelatorData(ref gc));

                lock (m_provider)
                {
                    m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_divert_call.divertCall_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = argument;

                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
                    m_currentAction = EDeviceAction.DIVERT;

                    DevicePrintPdu(m_cstap2pdu, "Device.CSTAp2PickupCallFromDeviceToDevice : ->");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, "Device.CSTAp2PickupCallFromDeviceToDevice : -> Connection not connected");
                    }
                }
            }
            catch (System.Exception e)
            {
                CLogger.Error(e, true);
                result = TWS_Constants.EError.FAILED;
            }

            return result;
        }

        public TWS_Constants.EError CSTAp3PickupCallFromDeviceToDevice(CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID connection, string szTo)
        {
            TWS_Constants.EError result = TWS_Constants.EError.Success;
            try
            {
                ClTrace.WriteLine("Device.CSTAp3 PickupCallFromDeviceToDevice : Pickup To {0}", szTo);

                CSTAp3V3.CSTA_directed_pickup_call.DirectedPickupCallArgument argument =
                    new CSTAp3V3.CSTA_directed_pickup_call.DirectedPickupCallArgument();

                CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID cstaConnection =
                (CSTAp3V3.CSTA_call_connection_identifiers.ConnectionID)
                argument.CallToBePickedUp;

                cstaConnection.SetValue(connection);

                CSTAp3V3.CSTA_device_identifiers.DeviceID cstaInterceptedDevice =
                    (CSTAp3V3.CSTA_device_identifiers.DeviceID)argument.RequestingDevice;

                cstaInterceptedDevice.DeviceIdentifier.DialingNumber = szTo;

                lock (m_provider)
                {
                    m_cstap3pdu.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_directed_pickup_call.directedPickupCall_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = argument;

                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
                    m_currentAction = EDeviceAction.DIVERT;

                    DevicePrintPdu(m_cstap3pdu, "Device.CSTAp3PickupCallFromDeviceToDevice : ->");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, "Device.CSTAp3PickupCallFromDeviceToDevice : -> Connection not connected");
                    }
                }
            }
            catch (System.Exception e)
            {
                CLogger.Error(e, true);
                result = TWS_Constants.EError.FAILED;
            }

            return result;
        }

        public TWS_Constants.EError CSTAp3PickupCallFromDeviceToDevice(CSTAp3XMLEd3.Ed3.ConnectionID connection, string szTo)
        {
            TWS_Constants.EError result = TWS_Constants.EError.Success;
            try
            {
                ClTrace.WriteLine("Device.CSTAp3Ed3XML PickupCallFromDeviceToDevice : Pickup To {0}", szTo);

                CSTAp3XMLEd3.Ed3.DirectedPickupCall argument =
                    new CSTAp3XMLEd3.Ed3.DirectedPickupCall();

                ((CSTAp3XMLEd3.Ed3.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel(szTo);

                CSTAp3XMLEd3.Ed3.ConnectionID cstaConnection =
                (CSTAp3XMLEd3.Ed3.ConnectionID)argument.CallToBePickedUp;

                cstaConnection.SetValue(connection);

                CSTAp3XMLEd3.Ed3.DeviceID cstaInterceptedDevice =
                    (CSTAp3XMLEd3.Ed3.DeviceID)argument.RequestingDevice;

                cstaInterceptedDevice.Number = telURIToDialString(m_Device);

                lock (m_provider)
                {

                    switch (m_pbxType)
                    {
                        case EPbxType.SAGEMESNV320:
                        case EPbxType.SAGEMESN:
                        case EPbxType.MITEL:
                        case EPbxType.OPENTOUCH:
                            {
                                // Standard PBX not SIPINFO compatible
                                m_currentInvId = m_provider.SendXmlEd3PDU(argument);
                                break;
                            }
                        default:
                            {
                                // Standard SIPINFO compatible PBX
                                m_currentInvId = m_provider.SendSipInfoPDU(m_Device, argument);
                                break;
                            }
                    }
                    m_currentAction = EDeviceAction.DIVERT;

                    DevicePrintPdu(argument, "Device.CSTAp3Ed3XMLPickupCallFromDeviceToDevice : ->");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(argument, "Device.CSTAp3Ed3XMLPickupCallFromDeviceToDevice : -> Connection not connected");
                    }
                }
            }
            catch (System.Exception e)
            {
                CLogger.Error(e, true);
                result = TWS_Constants.EError.FAILED;
            }

            return result;
        }

        public TWS_Constants.EError CSTAp3PickupCallFromDeviceToDevice(CSTAp3XMLEd4.Ed4.ConnectionID connection, string szTo)
        {
            TWS_Constants.EError result = TWS_Constants.EError.Success;
            try
            {
                ClTrace.WriteLine("Device.CSTAp3Ed4XML PickupCallFromDeviceToDevice : Pickup To {0}", szTo);

                CSTAp3XMLEd4.Ed4.DirectedPickupCall argument =
                    new CSTAp3XMLEd4.Ed4.DirectedPickupCall();

                ((CSTAp3XMLEd4.Ed4.LocalDeviceID)connection.Choice.Sequence.DeviceID).Number = telURIToTel(szTo);

                CSTAp3XMLEd4.Ed4.ConnectionID cstaConnection =
                (CSTAp3XMLEd4.Ed4.ConnectionID)argument.CallToBePickedUp;

                cstaConnection.SetValue(connection);

                CSTAp3XMLEd4.Ed4.DeviceID cstaInterceptedDevice =
                    (CSTAp3XMLEd4.Ed4.DeviceID)argument.RequestingDevice;

                cstaInterceptedDevice.Number = telURIToDialString(m_Device);

                lock (m_provider)
                {
                    m_currentInvId = m_provider.SendXmlEd4PDU(argument);
                    m_currentAction = EDeviceAction.DIVERT;

                    DevicePrintPdu(argument, "Device.CSTAp3Ed4XMLPickupCallFromDeviceToDevice : ->");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(argument, "Device.CSTAp3Ed4XMLPickupCallFromDeviceToDevice : -> Connection not connected");
                    }
                }
            }
            catch (System.Exception e)
            {
                CLogger.Error(e, true);
                result = TWS_Constants.EError.FAILED;
            }

            return result;
        }

        public override TWS_Constants.EError MakeCallWithID(string szTo, string id)
        {
            return TWS_Constants.EError.NOT_IMPLEMENTED;
        }

        public override TWS_Constants.EError MakeCallTovmNumber()
        {
            if (m_vmNumber != null)
            {
                return MakeCall(m_vmNumber);
            }
            return TWS_Constants.EError.NO_ARGUMENT;
        }

        public override TWS_Constants.EError MakeCall(string szTo)
        {
            TWS_Constants.EError result = TWS_Constants.EError.Success;

            ClTrace.WriteLine("Device.MakeCall : From {0} To {1}", m_Device, szTo);

            if (szTo == m_Device)
            {
                return (EError.SELF_CALL);
            }

            lock (this)
            {
                try
                {
                    switch ((TWS_Constants.EProcoleSubType)m_ProtocolSubType)
                    {
                        case (TWS_Constants.EProcoleSubType.CSTAp1):
                            CSTAp1MakeCall(szTo);
                            break;

                        case (TWS_Constants.EProcoleSubType.CSTAp2):
                        case (TWS_Constants.EProcoleSubType.CSTAp2MobileMedia):
                            CSTAp2MakeCall(szTo, false);
                            break;

                        case (TWS_Constants.EProcoleSubType.CSTAp3):
                            result = CSTAp3MakeCall(szTo);
                            break;

                        case (TWS_Constants.EProcoleSubType.CSTAp3XMLEd3):
                        case (TWS_Constants.EProcoleSubType.CSTAp3XMLEd3NOSIP):
                            result = CSTAp3Ed3XmlMakeCall(szTo);
                            break;

                        case (TWS_Constants.EProcoleSubType.CSTAp3XMLEd4):
                            CSTAp3Ed4XmlMakeCall(szTo);
                            break;

                        case (TWS_Constants.EProcoleSubType.YLK):
                            YlkMakeCall(szTo);
                            break;

                        case (TWS_Constants.EProcoleSubType.AASTRAPHONE):
                            AastraPhoneMakeCall(szTo);
                            break;
                        case (TWS_Constants.EProcoleSubType.ANDROIDCALLER):
                            AndroidMakeCall(szTo);
                            break;
                    }

                    return result;
                }
                catch (System.Exception e)
                {
                    CLogger.Error(e, true);
                    return TWS_Constants.EError.FAILED;
                }
            }
        }

        public TWS_Constants.EError CSTAp1MakeCall(string szTo)
        {
            TWS_Constants.EError result = TWS_Constants.EError.Success;
            try
            {
                ClTrace.WriteLine("Device.CSTAp1MakeCall: From {0} To {1}", m_Device, szTo);

                CSTAp1V3.CSTA_make_call.MakeCallArgument argument =
                    new CSTAp1V3.CSTA_make_call.MakeCallArgument();

                ((CSTAp1V3.CSTA_device_identifiers.DeviceID)argument.CallingDevice).DialingNumber = this.m_Device;
                ((CSTAp1V3.CSTA_device_identifiers.DeviceID)((CSTAp1V3.CSTA_device_identifiers.ExtendedDeviceID)((CSTAp1V3.CSTA_device_identifiers.CalledDeviceID)argument.CalledDirectoryNumber).DeviceIdentifier).DeviceIdentifier).DialingNumber = szTo;


                if (m_provider.m_pbxType == EPbxType.AVAYA)
                {
                    byte[] eXtn = new byte[4] { 3, 2, 0, 16 };

                    CSTAp1V3.CSTA_extension_types.CSTACommonArguments._privateData._element_ privateData = ((CSTAp1V3.CSTA_extension_types.CSTACommonArguments)argument.Extensions).PrivateData.NewElement();
                    ((CSTAp1V3.CSTA_extension_types.CSTAPrivateData)privateData).Manufacturer = new int[] { 1, 3, 12, 1206, 503 };
                    ((CSTAp1V3.CSTA_extension_types.CSTAPrivateData)privateData).Data.ByteArrayValue = eXtn;
                    ((CSTAp1V3.CSTA_extension_types.CSTACommonArguments)argument.Extensions).PrivateData.Add(privateData);
                }

                lock (m_provider)
                {

                    m_cstap1pdu.Invoke.Opcode.SetValue(CSTAp1V3.CSTA_make_call.makeCall_object.operationCode);
                    m_cstap1pdu.Invoke.Argument = argument;

                    m_currentInvId = m_provider.SendPDU(m_cstap1pdu);
                    m_currentAction = EDeviceAction.MAKECALL;

                    DevicePrintPdu(m_cstap1pdu, "Device.CSTAp1MakeCall : ->");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap1pdu, "Device.CSTAp1MakeCall : -> Connection not connected");
                    }
                }
            }
            catch (System.Exception e)
            {
                CLogger.Error(e, true);
                result = TWS_Constants.EError.FAILED;
            }

            return result;
        }

        public TWS_Constants.EError CSTAp2MakeCall(CGenericConnection gc, string szTo)
        {
            TWS_Constants.EError result = TWS_Constants.EError.Success;
            try
            {
                ClTrace.WriteLine("Device.CSTAp2MakeCall: From {0} To {1}", m_Device, szTo);

                CSTAp2V3.CSTA_make_call.MakeCallArgument argument =
                    new CSTAp2V3.CSTA_make_call.MakeCallArgument();

                ((CSTAp2V3.CSTA_device_identifiers.DeviceID)argument.CallingDevice).DialingNumber = this.m_Device;
                ((CSTAp2V3.CSTA_device_identifiers.DeviceID)((CSTAp2V3.CSTA_device_identifiers.ExtendedDeviceID)((CSTAp2V3.CSTA_device_identifiers.CalledDeviceID)argument.CalledDirectoryNumber).DeviceIdentifier).DeviceIdentifier).DialingNumber = szTo;



                CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS rROS;

                lock (m_provider)
                {
                    m_cstap2pdu.Invoke.Opcode.SetValue(CSTAp2V3.CSTA_make_call.makeCall_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = argument;

                    // Wait for the makeCall answer......
                    Int64 currentId = m_provider.getNextInvId();
                    m_genericApplication.m_genericMonitor.addDeviceRequest(currentId, this);

                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
                    m_currentAction = EDeviceAction.MAKECALL;

                    DevicePrintPdu(m_cstap2pdu, "Device.CSTAp2MakeCall : ->");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, "Device.CSTAp2MakeCall : -> Connection not connected");
                    }
                }

                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
                rROS = ((CRequestQueue)m_genericApplication.m_genericMonitor.findDeviceRequestObject(m_currentInvId)).response as CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS;

                // If MakeCall ok
                if (rROS.IsReturnResult())
                {
                    if ((rROS.ReturnResult.Result.Result as CSTAp2V3.CSTA_make_call.MakeCallResult) == null)
                    {
                    }
                    else
                    {
                        CSTAp2V3.CSTA_make_call.MakeCallResult meKCALL = rROS.ReturnResult.Result.Result as CSTAp2V3.CSTA_make_call.MakeCallResult;
                        if (meKCALL != null)
                        {
                            String szConnectrion = null;

                            if (meKCALL.IsInitiatedCall())
                            {
                                szConnectrion = ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)meKCALL.InitiatedCall).call().HexStringValue;
                            }
                            else if (meKCALL.IsInitiatedCall_ext())
                            {
                                szConnectrion = ((CSTAp2V3.CSTA_call_connection_identifiers.ConnectionID)meKCALL.InitiatedCall_ext.InitiatedCall).call().HexStringValue;
                            }
                            gc.connectionRoot = szConnectrion;

                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                CLogger.Error(e, true);
                result = TWS_Constants.EError.FAILED;
            }

            return result;
        }
    }
}
