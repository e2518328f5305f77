/**************************************************************************

Module      : Device.cs

Project     : CSTA Monitor

Description : Manage monitored devices.

**************************************************************************/
using System;
using System.IO;

using CSTAp1V3;
using CSTAp2V3;
using CSTAp3V3;
using Ed3 = CSTAp3XMLEd3.Ed3;

using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Logger;
using TWS_Context;
using TWS_Database;
using Unigone.Asn1RT.Type;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>
        /// Dispatches one forwarding change for this device to the sender that matches the protocol
        /// subtype. intForwardType uses even codes to activate and odd codes to cancel, in pairs:
        /// 0/1 immediate, 2/3 busy, 4/5 no answer, 6–9 busy internal/external, 10–13 no answer
        /// internal/external, 14–17 immediate internal/external, and 18/19 the personal number. The
        /// invoke id of the request that was sent comes back through Id; a send failure shows up
        /// only as Id = -1, since the return value stays 0 unless an exception is caught.
        /// </summary>
        public override EError SetForward(Int16 intFeature, Int16 intForwardType, String szForwardNum, ref Int64 Id)
        {
            EError iError = 0;

            ClTrace.WriteLine(LogMask.LOCAL003, m_Device, intFeature, intForwardType, szForwardNum);

            // Locking on the device serializes forwarding changes, so the stored forward table and
            // the code rewriting below cannot interleave between threads. SetAllForwards already
            // holds this lock when it calls in, and Monitor locks are reentrant, so the nested
            // entry does not block.
            lock (this)
            {
                try
                {
                    // m_forwardInfo is created on first use, so the stores below and the lookups
                    // in CSTAp1SetForward find an object.
                    if (m_forwardInfo == null)
                        m_forwardInfo = new CForwardInfo();
                    // Only an emulated PBX keeps a local copy of the forwards. Each
                    // activate/cancel pair writes the same slot, and a cancel normally passes an
                    // empty number, so the slot is emptied. Codes outside 0–17 leave the table
                    // untouched.
                    if (m_pbxType == EPbxType.CSTA_EMULATED)
                    {
                        switch (intForwardType)
                        {
                            case 0:
                            case 1:
                                m_forwardInfo.Imm = szForwardNum;
                                break;
                            case 14:
                            case 15:
                                m_forwardInfo.ImmInt = szForwardNum;
                                break;
                            case 16:
                            case 17:
                                m_forwardInfo.ImmExt = szForwardNum;
                                break;
                            case 2:
                            case 3:
                                m_forwardInfo.Busy = szForwardNum;
                                break;
                            case 6:
                            case 7:
                                m_forwardInfo.BusyInt = szForwardNum;
                                break;
                            case 8:
                            case 9:
                                m_forwardInfo.BusyExt = szForwardNum;
                                break;
                            case 4:
                            case 5:
                                m_forwardInfo.NoAns = szForwardNum;
                                break;
                            case 10:
                            case 11:
                                m_forwardInfo.NoAnsInt = szForwardNum;
                                break;
                            case 12:
                            case 13:
                                m_forwardInfo.NoAnsExt = szForwardNum;
                                break;
                        }
                    }

                    // These PBX types have no separate internal/external forwarding. The internal
                    // and external codes are folded onto the general code, and the activate/cancel
                    // parity is kept: for example, 10 (no answer internal, activate) becomes 4,
                    // and 13 (no answer external, cancel) becomes 5. Codes 0–5 and 18/19 pass
                    // through unchanged.
                    if (m_pbxType == EPbxType.CSTA_EMULATED ||
                        m_pbxType == EPbxType.FLEX ||
                        m_pbxType == EPbxType.FLEXPROGRAMMER ||
                        m_pbxType == EPbxType.FLEX_IP ||
                        m_pbxType == EPbxType.FLEXPROGRAMMER_IP)
                    {
                        // The folding runs after the emulated-PBX store above. That order lets the
                        // local table keep the internal/external distinction even though the
                        // request sent to the switch does not.
                        if (intForwardType == 14 || intForwardType == 16)
                            intForwardType = 0;
                        else if (intForwardType == 6 || intForwardType == 8)
                            intForwardType = 2;
                        else if (intForwardType == 10 || intForwardType == 12)
                            intForwardType = 4;
                        else if (intForwardType == 15 || intForwardType == 17)
                            intForwardType = 1;
                        else if (intForwardType == 7 || intForwardType == 9)
                            intForwardType = 3;
                        else if (intForwardType == 11 || intForwardType == 13)
                            intForwardType = 5;
                    }

                    // Subtypes not listed here send nothing; Id keeps its incoming value and 0 is
                    // returned.
                    switch (m_ProtocolSubType)
                    {
                        case EProcoleSubType.ECMA_V1:
                            Id = CSTAp1SetForward(intFeature, intForwardType, szForwardNum);
                            break;
                        case EProcoleSubType.ECMA_V0:
                        case EProcoleSubType.ECMA_V2:
                            Id = CSTAp2SetForward(intFeature, intForwardType, szForwardNum);
                            break;
                        case EProcoleSubType.ECMA_V3:
                            // On ECMA V3, codes 18 and above go to the personal-number escape
                            // service instead of the forwarding service. Any other code goes
                            // through the normal 0–17 mapping.
                            if (intForwardType >= 18)
                            {
                                Id = CSTAp3SetPersonnalNumber(intFeature, intForwardType, szForwardNum);
                            }
                            else
                            {
                                Id = CSTAp3SetForward(intFeature, intForwardType, szForwardNum);
                            }
                            break;
                        case EProcoleSubType.HICOM_XML_ED3:
                        case EProcoleSubType.ECMA_V3_XML_ED3:
                            Id = CSTAp3XMLSetForward(intFeature, intForwardType, szForwardNum);
                            break;
                    }
                    return iError;
                }
                catch (Exception e)
                {
                    // Any exception thrown by a sender that is not caught inside it ends up here.
                    // The caller then gets INTERNAL_ERROR, and Id is left as it was.
                    CLogger.Error(e, true);
                    return EError.INTERNAL_ERROR;
                }
            }
        }
        /// <summary>
        /// Builds a phase 1 Set Feature request that carries a forward parameter, sends it, and
        /// blocks until the monitor signals the response for its invoke id. The return value is
        /// that invoke id, or -1 when an exception is caught. The forwarding type code is passed to
        /// the switch unchanged.
        /// </summary>
        public Int64 CSTAp1SetForward(Int16 intFeature, Int16 intForwardType, String szForwardNum)
        {
            try
            {
                ClTrace.WriteLine(LogMask.LOCAL004, m_Device, szForwardNum, intFeature, intForwardType);

                CSTAp1V3.CSTA_set_feature.SetFeatureArgument cstaarg = new CSTAp1V3.CSTA_set_feature.SetFeatureArgument();
                ((CSTAp1V3.CSTA_device_identifiers.DeviceID)(cstaarg.Device)).DialingNumber = m_Device;
                ((CSTAp1V3.CSTA_device_feature_types.ForwardParameter)(((CSTAp1V3.CSTA_device_feature_types.SetDeviceFeature)(cstaarg.Feature)).Forward)).ForwardingType = intForwardType;

                // For this PBX type, a cancel sent with an empty number is filled in from the
                // stored forward table. Only the odd (cancel) codes are looked up; for example,
                // code 7 with "" sends whatever BusyInt holds. If the stored value is null, the
                // length check that follows throws, and the catch turns that into -1.
                if (m_pbxType == EPbxType.CSTAp1_ETC)
                {
                    if (szForwardNum.Length == 0)
                    {
                        switch (intForwardType)
                        {
                            case 1:
                                szForwardNum = m_forwardInfo.Imm;
                                break;
                            case 15:
                                szForwardNum = m_forwardInfo.ImmInt;
                                break;
                            case 17:
                                szForwardNum = m_forwardInfo.ImmExt;
                                break;
                            case 3:
                                szForwardNum = m_forwardInfo.Busy;
                                break;
                            case 7:
                                szForwardNum = m_forwardInfo.BusyInt;
                                break;
                            case 9:
                                szForwardNum = m_forwardInfo.BusyExt;
                                break;
                            case 5:
                                szForwardNum = m_forwardInfo.NoAns;
                                break;
                            case 11:
                                szForwardNum = m_forwardInfo.NoAnsInt;
                                break;
                            case 13:
                                szForwardNum = m_forwardInfo.NoAnsExt;
                                break;
                        }
                    }

                    // Long forward
                    if (szForwardNum.Length > 9)
                    {
                        // When the resolved number has more than nine characters, a private-data
                        // extension is attached with a fixed manufacturer identifier and fixed
                        // payload bytes. Numbers of nine characters or fewer are sent without it.
                        CSTAp1V3.CSTA_extension_types.CSTACommonArguments._privateData._element_ element = ((CSTAp1V3.CSTA_extension_types.CSTACommonArguments)(cstaarg.Extensions)).PrivateData.NewElement();
                        ((CSTAp1V3.CSTA_extension_types.CSTAPrivateData)element).Manufacturer = new int[] { 1, 3, 12, 2, 1213, 33, 6 };
                        ((Asn1OpenType)((CSTAp1V3.CSTA_extension_types.CSTAPrivateData)element).Data).SetValue(new byte[] { 0x30, 0x82, 0x00, 0x00 });
                        ((CSTAp1V3.CSTA_extension_types.CSTACommonArguments)(cstaarg.Extensions)).PrivateData.Add(element);
                    }
                }

                ((CSTAp1V3.CSTA_device_feature_types.ForwardParameter)(((CSTAp1V3.CSTA_device_feature_types.SetDeviceFeature)(cstaarg.Feature)).Forward)).ForwardDN = szForwardNum;
                // The PDU object is shared and reused, so setting the opcode, setting the argument
                // and sending are done under the provider lock. This keeps another request from
                // overwriting the shared fields before the send.
                lock (m_provider)
                {
                    ((CSTAp1V3.Remote_Operations_Information_Objects.Code)(m_cstap1pdu.Invoke.Opcode)).SetValue(CSTAp1V3.CSTA_set_feature.setFeature_object.operationCode);
                    m_cstap1pdu.Invoke.Argument = cstaarg;
                    // SendPDU returns the invoke id assigned to the request, or -1 if sending
                    // failed.
                    m_currentInvId = m_provider.SendPDU(m_cstap1pdu);
                    // Registering the invoke id with the monitor lets it route the matching
                    // response back to this device.
                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);
                    DevicePrintPdu(m_cstap1pdu, "Set Supplementary Service");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap1pdu, "Set Supplementary Service : error sending ");
                    }
                }
                // The wait happens after the provider lock is released, so other devices can keep
                // sending while this thread blocks.
                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                return -1;
            }
            return m_currentInvId;
        }
        /// <summary>
        /// Phase 2 version of the forward request, used for ECMA V0 and V2. It differs from phase 1
        /// in two ways: the number is never filled in from the stored table, and the order of id
        /// allocation and waiting is different.
        /// </summary>
        public Int64 CSTAp2SetForward(Int16 intFeature, Int16 intForwardType, String szForwardNum)
        {
            try
            {
                ClTrace.WriteLine(LogMask.LOCAL005, m_Device, szForwardNum, intFeature, intForwardType);

                CSTAp2V3.CSTA_set_feature.SetFeatureArgument cstaarg = new CSTAp2V3.CSTA_set_feature.SetFeatureArgument();
                ((CSTAp2V3.CSTA_device_identifiers.DeviceID)(cstaarg.Device)).DialingNumber = m_Device;
                ((CSTAp2V3.CSTA_device_feature_types.ForwardParameter)(((CSTAp2V3.CSTA_device_feature_types.SetDeviceFeature)(cstaarg.Feature)).Forward)).ForwardDN = szForwardNum;
                ((CSTAp2V3.CSTA_device_feature_types.ForwardParameter)(((CSTAp2V3.CSTA_device_feature_types.SetDeviceFeature)(cstaarg.Feature)).Forward)).ForwardingType = intForwardType;
                lock (m_provider)
                {
                    ((CSTAp2V3.Remote_Operations_Information_Objects.Code)(m_cstap2pdu.Invoke.Opcode)).SetValue(CSTAp2V3.CSTA_set_feature.setFeature_object.operationCode);
                    m_cstap2pdu.Invoke.Argument = cstaarg;
                    // A fresh invoke id is taken from the provider and registered before sending.
                    // m_currentInvId is then overwritten with the id that SendPDU returns, and
                    // that returned id is the one waited on and returned.
                    m_currentInvId = m_provider.getNextInvId();
                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);
                    m_currentInvId = m_provider.SendPDU(m_cstap2pdu);
                    // In this method the wait for the response happens while m_provider is still
                    // locked, so other senders on the same provider block until the response
                    // arrives.
                    m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
                    DevicePrintPdu(m_cstap2pdu, "Set Supplementary Service");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap2pdu, "Set Supplementary Service : error sending ");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                return -1;
            }
            return m_currentInvId;
        }
        /// <summary>
        /// Builds an ECMA V3 Set Forwarding request. The single combined code is split into a
        /// forwarding type and an activate flag, and the method then blocks until the response for
        /// the invoke id is signalled.
        /// </summary>
        public Int64 CSTAp3SetForward(Int16 intFeature, Int16 intForwardType, String szForwardNum)
        {
            try
            {
                ClTrace.WriteLine(LogMask.LOCAL006, m_Device, szForwardNum, intFeature, intForwardType);

                CSTAp3V3.CSTA_set_forwarding.SetForwardingArgument cstaarg = new CSTAp3V3.CSTA_set_forwarding.SetForwardingArgument();
                ((CSTAp3V3.CSTA_device_identifiers.DeviceID)(cstaarg.Device)).DeviceIdentifier.DialingNumber = m_Device;
                ((CSTAp3V3.CSTA_device_identifiers.DeviceID)(cstaarg.ForwardDN)).DeviceIdentifier.DialingNumber = szForwardNum;

                // The mapping follows a fixed rule: ForwardingType is the code divided by two, and
                // ActivateForward is true for even codes. For example, code 11 gives type 5 with
                // ActivateForward false, and code 16 gives type 8 with ActivateForward true. Codes
                // outside 0–17 leave both fields at their defaults.
                switch (intForwardType)
                {
                    case 0://Imm
                        cstaarg.ForwardingType = 0;
                        cstaarg.ActivateForward = true;
                        break;
                    case 1://Imm
                        cstaarg.ForwardingType = 0;
                        cstaarg.ActivateForward = false;
                        break;
                    case 2://Busy
                        cstaarg.ForwardingType = 1;
                        cstaarg.ActivateForward = true;
                        break;
                    case 3://Busy
                        cstaarg.ForwardingType = 1;
                        cstaarg.ActivateForward = false;
                        break;
                    case 4://NoReply
                        cstaarg.ForwardingType = 2;
                        cstaarg.ActivateForward = true;
                        break;
                    case 5://NoReply
                        cstaarg.ForwardingType = 2;
                        cstaarg.ActivateForward = false;
                        break;
                    case 6://BusyInt
                        cstaarg.ForwardingType = 3;
                        cstaarg.ActivateForward = true;
                        break;
                    case 7://BusyInt
                        cstaarg.ForwardingType = 3;
                        cstaarg.ActivateForward = false;
                        break;
                    case 8://BusyExt
                        cstaarg.ForwardingType = 4;
                        cstaarg.ActivateForward = true;
                        break;
                    case 9://BusyExt
                        cstaarg.ForwardingType = 4;
                        cstaarg.ActivateForward = false;
                        break;
                    case 10://NoReplyInt
                        cstaarg.ForwardingType = 5;
                        cstaarg.ActivateForward = true;
                        break;
                    case 11://NoReplyInt
                        cstaarg.ForwardingType = 5;
                        cstaarg.ActivateForward = false;
                        break;
                    case 12://NoReplyExt
                        cstaarg.ForwardingType = 6;
                        cstaarg.ActivateForward = true;
                        break;
                    case 13://NoReplyExt
                        cstaarg.ForwardingType = 6;
                        cstaarg.ActivateForward = false;
                        break;
                    case 14://Imm Int
                        cstaarg.ForwardingType = 7;
                        cstaarg.ActivateForward = true;
                        break;
                    case 15://Imm Int
                        cstaarg.ForwardingType = 7;
                        cstaarg.ActivateForward = false;
                        break;
                    case 16://Imm Ext
                        cstaarg.ForwardingType = 8;
                        cstaarg.ActivateForward = true;
                        break;
                    case 17://Imm Ext
                        cstaarg.ForwardingType = 8;
                        cstaarg.ActivateForward = false;
                        break;
                }

                // As in the phase 1 sender, the shared PDU is filled and sent under the provider
                // lock. The wait follows outside the lock.
                lock (m_provider)
                {
                    ((CSTAp3V3.Remote_Operations_Information_Objects.Code)(m_cstap3pdu.Invoke.Opcode)).SetValue(CSTAp3V3.CSTA_set_forwarding.setForwarding_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = cstaarg;
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);
                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);
                    DevicePrintPdu(m_cstap3pdu, "Set Supplementary Service");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, "Set Supplementary Service : error sending ");
                    }
                }
                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                return -1;
            }
            return m_currentInvId;
        }

        /// <summary>
        /// Turns each character of the input into one byte holding that character's value as a
        /// single hexadecimal digit. It does not pair characters, so "1A" gives { 0x01, 0x0A }, and
        /// the output is as long as the input. A character that is not a hex digit makes
        /// Convert.ToByte throw.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars];

            for (int i = 0; i < NumberChars; i ++)
            {
                bytes[i] = Convert.ToByte(hex[i].ToString(), 16);
            }

            return bytes;
        }

        /// <summary>
        /// Sends the personal-number setting as an ECMA V3 escape request whose private data is a
        /// hand-built byte record. Code 18 sets the number and any other code clears it. Like the
        /// other senders, it returns the invoke id, or -1 on a caught exception.
        /// </summary>
        public Int64 CSTAp3SetPersonnalNumber(Int16 intFeature, Int16 intForwardType, String szForwardNum)
        {
            try
            {
                // The stream wraps a fixed 512-byte array, so it cannot grow. If a record would go
                // past 512 bytes, the write throws, and the method returns -1.
                MemoryStream memory = new MemoryStream(new Byte[512]);
                BinaryWriter writer = new BinaryWriter(memory);

                // The fixed leading bytes are written as they are, before the device field.
                byte[] version = { 0x30, 0x82, 0x00, 0x52, 0x10 };

                char[] tabDevice = m_Device.ToCharArray();
                // The device number is padded with zero bytes to a fixed 64-byte field. A device
                // longer than 64 characters gives a negative array size, which throws, and the
                // method returns -1.
                byte[] deviceTmp = new byte[64 - tabDevice.Length];

                byte[] ext = { 0x03, 0x00, 0x00, 0x00 };

                byte[] type = new byte[1];
                if (intForwardType == (short)18)
                {
                    type[0] = (byte)0x01;
                }
                else
                {
                    type[0] = (byte)0x00;
                }

                // The number is written at its own length and followed by 11 zero bytes. The
                // record length is 5 + 64 + 4 + 1 + number length + 11: an empty number gives 85
                // bytes, and "1234" gives 89.
                char[] tabNumber = szForwardNum.ToCharArray();
                byte[] numberTmp = new byte[11];

                // BinaryWriter writes char arrays with its default UTF-8 encoding, so each ASCII
                // character takes one byte and the 64-byte device field stays aligned.
                writer.Write(version);
                writer.Write(tabDevice);
                writer.Write(deviceTmp);
                writer.Write(ext);
                writer.Write(type);
                writer.Write(tabNumber);
                writer.Write(numberTmp);

                // Only the bytes actually written, up to the stream position, are copied out. The
                // unused tail of the 512-byte buffer is left behind.
                byte[] tab = new byte[memory.Position];
                int longueur = (int)memory.Position;
                memory.Position = 0;
                memory.Read(tab, 0, longueur);


                CSTAp3V3.CSTA_escape_service.EscapeArgument cstaarg = new CSTAp3V3.CSTA_escape_service.EscapeArgument();
                
                ((CSTAp3V3.CSTA_extension_types.CSTAPrivateData)(cstaarg.PrivateData)).String = tab;

                lock (m_provider)
                {
                    ((CSTAp3V3.Remote_Operations_Information_Objects.Code)(m_cstap3pdu.Invoke.Opcode)).SetValue(CSTAp3V3.CSTA_escape_service.escape_object.operationCode);
                    m_cstap3pdu.Invoke.Argument = cstaarg;
                    m_currentInvId = m_provider.SendPDU(m_cstap3pdu);

                    // This request is registered with an explicit action rather than just the
                    // device, so the response can be told apart from ordinary forwarding replies.
                    CRequestQueue request = new CRequestQueue(m_currentInvId, this, null, EDeviceAction.SET_PERSONAL_NUMBER);
                    m_genericApplication.m_genericMonitor.addDeviceRequest(request);

                    DevicePrintPdu(m_cstap3pdu, "Set Supplementary Service");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap3pdu, "Set Supplementary Service : error sending ");
                    }
                }
                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                return -1;
            }
            return m_currentInvId;
        }
        /// <summary>
        /// Sends the forwarding change as an XML Edition 3 SetForwarding message and blocks until
        /// the response for its invoke id is signalled. The device number comes from telURIToTel(),
        /// while the destination is used as given.
        /// </summary>
        public Int64 CSTAp3XMLSetForward(Int16 intFeature, Int16 intForwardType, String szForwardNum)
        {
            try
            {
                ClTrace.WriteLine(LogMask.LOCAL007, m_Device, szForwardNum, intFeature, intForwardType);

                Ed3.SetForwarding cstaarg = new Ed3.SetForwarding();
                ((Ed3.DeviceID)(cstaarg.Device)).Number = telURIToTel();
                ((Ed3.DeviceID)(cstaarg.ForwardDN)).Number = szForwardNum;

                // The pairing matches the binary ECMA V3 sender, even codes activating and odd
                // codes cancelling, but here the type is given as enumeration members. Codes
                // outside 0–17 leave the defaults.
                switch (intForwardType)
                {
                    case 0://Imm
                        cstaarg.ForwardingType = Ed3.ForwardingEnum._immediate;
                        cstaarg.ActivateForward = true;
                        break;
                    case 1://Imm
                        cstaarg.ForwardingType = Ed3.ForwardingEnum._immediate;
                        cstaarg.ActivateForward = false;
                        break;
                    case 2://Busy
                        cstaarg.ForwardingType = Ed3.ForwardingEnum.busy;
                        cstaarg.ActivateForward = true;
                        break;
                    case 3://Busy
                        cstaarg.ForwardingType = Ed3.ForwardingEnum.busy;
                        cstaarg.ActivateForward = false;
                        break;
                    case 4://NoReply
                        cstaarg.ForwardingType = Ed3.ForwardingEnum.noReply;
                        cstaarg.ActivateForward = true;
                        break;
                    case 5://NoReply
                        cstaarg.ForwardingType = Ed3.ForwardingEnum.noReply;
                        cstaarg.ActivateForward = false;
                        break;
                    case 6://BusyInt
                        cstaarg.ForwardingType = Ed3.ForwardingEnum.busyIntern;
                        cstaarg.ActivateForward = true;
                        break;
                    case 7://BusyInt
                        cstaarg.ForwardingType = Ed3.ForwardingEnum.busyIntern;
                        cstaarg.ActivateForward = false;
                        break;
                    case 8://BusyExt
                        cstaarg.ForwardingType = Ed3.ForwardingEnum.busyExtern;
                        cstaarg.ActivateForward = true;
                        break;
                    case 9://BusyExt
                        cstaarg.ForwardingType = Ed3.ForwardingEnum.busyExtern;
                        cstaarg.ActivateForward = false;
                        break;
                    case 10://NoReplyInt
                        cstaarg.ForwardingType = Ed3.ForwardingEnum.noReplyIntern;
                        cstaarg.ActivateForward = true;
                        break;
                    case 11://NoReplyInt
                        cstaarg.ForwardingType = Ed3.ForwardingEnum.noReplyIntern;
                        cstaarg.ActivateForward = false;
                        break;
                    case 12://NoReplyExt
                        cstaarg.ForwardingType = Ed3.ForwardingEnum.noReplyExtern;
                        cstaarg.ActivateForward = true;
                        break;
                    case 13://NoReplyExt
                        cstaarg.ForwardingType = Ed3.ForwardingEnum.noReplyExtern;
                        cstaarg.ActivateForward = false;
                        break;
                    case 14://_immediateIntern
                        cstaarg.ForwardingType = Ed3.ForwardingEnum._immediateIntern;
                        cstaarg.ActivateForward = true;
                        break;
                    case 15://_immediateIntern
                        cstaarg.ForwardingType = Ed3.ForwardingEnum._immediateIntern;
                        cstaarg.ActivateForward = false;
                        break;
                    case 16://_immediateExtern
                        cstaarg.ForwardingType = Ed3.ForwardingEnum._immediateExtern;
                        cstaarg.ActivateForward = true;
                        break;
                    case 17://_immediateExtern
                        cstaarg.ForwardingType = Ed3.ForwardingEnum._immediateExtern;
                        cstaarg.ActivateForward = false;
                        break;
                }


                lock (m_provider)
                {
                    //but Api xml ed3 bad implementation => sip info
                    switch (m_pbxType)
                    {
                        // These PBX types receive the message directly as an XML Edition 3 PDU.
                        // Every other type gets it wrapped for the device through SendSipInfoPDU.
                        case EPbxType.HICOM_Ed3:
                        case EPbxType.IPBX4000:
                        case EPbxType.OMNIPCX_ENT:
                        case EPbxType.OPENSCAPE_VOICE:
                            m_currentInvId = m_provider.SendXmlEd3PDU(cstaarg);
                            break;
                        default:
                            m_currentInvId = m_provider.SendSipInfoPDU(m_Device, cstaarg);
                            break;
                    }
                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);

                    // The pending action is recorded on the device while the lock is still held,
                    // so it is set before any response can be handled.
                    m_currentAction = EDeviceAction.SET_FORWARD;

                    DevicePrintPdu(cstaarg, "Set Supplementary Service");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(cstaarg, "Set Supplementary Service : error sending ");
                    }
                }
                // The wait runs outside the provider lock. An invoke id of -1 from a failed send
                // is still waited on and then returned.
                m_genericApplication.m_genericMonitor.waitResponseEvent(m_currentInvId);
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                return -1;
            }
            return m_currentInvId;
        }
        /// <summary>
        /// Applies a whole forward table in one call. For each forward kind, the old one is
        /// cancelled with an empty number when fwdToDelete has a value, and then the new one is
        /// activated when fwdToSet has a value. Feature 2 is always used. After all changes, the
        /// device is queried and the current m_forwardInfo is returned, even when an exception was
        /// caught.
        /// </summary>
        public override CForwardInfo SetAllForwards(CForwardInfo fwdToDelete, CForwardInfo fwdToSet)
        {
            Int64 Id = 0;

            ClTrace.WriteLine(LogMask.LOCAL007, m_Device);

            // Holding the device lock across every change and the final query keeps other
            // forwarding calls from slipping in between these steps.
            lock (this)
            {
                try
                {

                    // Cancel comes before set within each kind. When both tables hold the same
                    // kind, the new destination therefore ends up active instead of being removed
                    // by the cancel.
                    if (fwdToDelete != null && !string.IsNullOrEmpty(fwdToDelete.Imm))
                        SetForward(2, 1, string.Empty, ref Id);
                    if (fwdToSet != null && !string.IsNullOrEmpty(fwdToSet.Imm))
                        SetForward(2, 0, fwdToSet.Imm, ref Id);

                    if (fwdToDelete != null && !string.IsNullOrEmpty(fwdToDelete.ImmInt))
                        SetForward(2, 15, string.Empty, ref Id);
                    if (fwdToSet != null && !string.IsNullOrEmpty(fwdToSet.ImmInt))
                        SetForward(2, 14, fwdToSet.ImmInt, ref Id);

                    if (fwdToDelete != null && !string.IsNullOrEmpty(fwdToDelete.ImmExt))
                        SetForward(2, 17, string.Empty, ref Id);
                    if (fwdToSet != null && !string.IsNullOrEmpty(fwdToSet.ImmExt))
                        SetForward(2, 16, fwdToSet.ImmExt, ref Id);

                    if (fwdToDelete != null && !string.IsNullOrEmpty(fwdToDelete.NoAns))
                        SetForward(2, 5, string.Empty, ref Id);
                    if (fwdToSet != null && !string.IsNullOrEmpty(fwdToSet.NoAns))
                        SetForward(2, 4, fwdToSet.NoAns, ref Id);

                    if (fwdToDelete != null && !string.IsNullOrEmpty(fwdToDelete.NoAnsInt))
                        SetForward(2, 11, string.Empty, ref Id);
                    if (fwdToSet != null && !string.IsNullOrEmpty(fwdToSet.NoAnsInt))
                        SetForward(2, 10, fwdToSet.NoAnsInt, ref Id);

                    if (fwdToDelete != null && !string.IsNullOrEmpty(fwdToDelete.NoAnsExt))
                        SetForward(2, 13, string.Empty, ref Id);
                    if (fwdToSet != null && !string.IsNullOrEmpty(fwdToSet.NoAnsExt))
                        SetForward(2, 12, fwdToSet.NoAnsExt, ref Id);

                    if (fwdToDelete != null && !string.IsNullOrEmpty(fwdToDelete.Busy))
                        SetForward(2, 3, string.Empty, ref Id);
                    if (fwdToSet != null && !string.IsNullOrEmpty(fwdToSet.Busy))
                        SetForward(2, 2, fwdToSet.Busy, ref Id);

                    if (fwdToDelete != null && !string.IsNullOrEmpty(fwdToDelete.BusyInt))
                        SetForward(2, 7, string.Empty, ref Id);
                    if (fwdToSet != null && !string.IsNullOrEmpty(fwdToSet.BusyInt))
                        SetForward(2, 6, fwdToSet.BusyInt, ref Id);

                    if (fwdToDelete != null && !string.IsNullOrEmpty(fwdToDelete.BusyExt))
                        SetForward(2, 9, string.Empty, ref Id);
                    if (fwdToSet != null && !string.IsNullOrEmpty(fwdToSet.BusyExt))
                        SetForward(2, 8, fwdToSet.BusyExt, ref Id);

                    // The personal number uses codes 19 (clear) and 18 (set). On ECMA V3 these go
                    // to the escape-service sender rather than the forwarding service.
                    if (fwdToDelete != null && !string.IsNullOrEmpty(fwdToDelete.PersonnalNumber))
                        SetForward(2, 19, string.Empty, ref Id);
                    if (fwdToSet != null && !string.IsNullOrEmpty(fwdToSet.PersonnalNumber))
                        SetForward(2, 18, fwdToSet.PersonnalNumber, ref Id);

                    // On a FLEX PBX, a 500 ms pause is inserted before the query that follows the
                    // changes.
                    if (m_provider?.m_pbxType == EPbxType.FLEX)
                        System.Threading.Thread.Sleep(500);

                    // The query runs even if no forward was changed, for example when both tables
                    // are null. It reuses Id, which by then holds the invoke id of the last
                    // request sent, if any.
                    QueryDevice(2, ref Id);
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                }
            }
            return m_forwardInfo;
        }


        /// <summary>
        /// Turns the message-waiting indicator on or off through the sender for the protocol
        /// subtype. CSTAp1_ETC is refused with OPERATION_FAILED and nothing is sent. XML subtypes
        /// and any subtype not listed send nothing and return 0. The senders' invoke ids are
        /// discarded, so a send failure does not change the result.
        /// </summary>
        public override EError SetMessageLight(bool bState)
        {
            EError iError = 0;
            if (m_pbxType == EPbxType.CSTAp1_ETC)
            {
                ClTrace.WriteLine(LogMask.LOCAL00E, m_Device, bState);
                return EError.OPERATION_FAILED;
            }

            ClTrace.WriteLine(LogMask.LOCAL00F, m_Device, bState);
            // As in SetForward, the device lock keeps this request from interleaving with other
            // operations on the same device.
            lock (this)
            {
                try
                {
                    switch (m_ProtocolSubType)
                    {
                        case EProcoleSubType.ECMA_V1:
                            CSTAp1SetMessageLight(bState);
                            break;
                        case EProcoleSubType.ECMA_V0:
                        case EProcoleSubType.ECMA_V2:
                            CSTAp2SetMessageLight(bState);
                            break;
                        case EProcoleSubType.ECMA_V3:
                            CSTAp3SetMessageLight(bState);
                            break;
                    }
                    return iError;
                }
                catch (Exception e)
                {
                    CLogger.Error(e, true);
                    return EError.INTERNAL_ERROR;
                }
            }
        }
        /// <summary>
        /// Builds a phase 1 Set Feature request that carries only the message-waiting flag. Unlike
        /// the forward senders, it registers the invoke id and returns right after sending, without
        /// waiting for the response.
        /// </summary>
        public Int64 CSTAp1SetMessageLight(bool bState)
        {
            try
            {
                ClTrace.WriteLine(LogMask.LOCAL010, m_Device, bState);

                CSTAp1V3.CSTA_set_feature.SetFeatureArgument cstaarg = new CSTAp1V3.CSTA_set_feature.SetFeatureArgument();
                ((CSTAp1V3.CSTA_device_identifiers.DeviceID)(cstaarg.Device)).DialingNumber = m_Device;
                ((CSTAp1V3.CSTA_device_feature_types.SetDeviceFeature)(cstaarg.Feature)).MsgWaitingOn = bState;
                // The shared phase 1 PDU is filled and sent under the provider lock, for the same
                // reason as in CSTAp1SetForward.
                lock (m_provider)
                {
                    ((CSTAp1V3.Remote_Operations_Information_Objects.Code)(m_cstap1pdu.Invoke.Opcode)).SetValue(CSTAp1V3.CSTA_set_feature.setFeature_object.operationCode);
                    m_cstap1pdu.Invoke.Argument = cstaarg;
                    m_currentInvId = m_provider.SendPDU(m_cstap1pdu);
                    m_genericApplication.m_genericMonitor.addDeviceRequest(m_currentInvId, this);
                    DevicePrintPdu(m_cstap1pdu, "Set Supplementary Service");
                    if (m_currentInvId == -1)
                    {
                        DevicePrintPdu(m_cstap1pdu, "Set Supplementary Service : error sending ");
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e, true);
                return -1;
            }
            return m_currentInvId;
        }
    }
}
