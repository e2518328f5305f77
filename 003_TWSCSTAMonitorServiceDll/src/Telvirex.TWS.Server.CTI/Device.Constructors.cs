/*
 * Builds a Device in one of three ways (a number in a domain, a user's device, or a phone queue's
 * device) through the base constructor. Each constructor then gives the device the same start
 * state in initDevice: the PBX domain, empty PDU objects for every CSTA protocol and edition,
 * empty call id tables and the invalid call id.
 */
using System.Collections;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Database;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>The device of that number in the domain (CDeviceList.createDevice).</summary>
        public Device(string szDevice, CDomain domain, EServiceDeviceType deviceType, ref CGenericApplication genericApplication)
            : base(szDevice, domain, deviceType, ref genericApplication)
        {
            // initDevice runs before the provider lookup below, so the device already has its PDU
            // objects and id tables when it is handed to GetMyProvider.
            initDevice();
            if (m_CDevice == null) genericApplication?.m_genericMonitor?.GetMyProvider(this, true); // a number the database lacks: the first link
        }

        /// <summary>A user's device.</summary>
        public Device(CContact user, CDevice device, CDomain domain, ref CGenericApplication genericApplication)
            : base(user, device, domain, ref genericApplication)
        {
            initDevice();
        }

        /// <summary>The device of a phone queue.</summary>
        public Device(CPhoneQueue phoneQueue, CDomain domain, ref CGenericApplication genericApplication)
            : base(phoneQueue.Device, domain, EServiceDeviceType.DtStaticQueue, ref genericApplication)
        {
            initDevice();
        }

        /// <summary>What Device() sets, and the call ids the device keeps.</summary>
        private void initDevice()
        {
            m_pbxDomain = "default";
            m_cstap1pdu = new CSTAp1V3.Remote_Operations_Generic_ROS_PDUs.ROS();
            m_cstap2pdu = new CSTAp2V3.Remote_Operations_Generic_ROS_PDUs.ROS();
            m_cstap3pdu = new CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS();
            m_cstap3Ed3pdu = new CSTAp3XMLEd3.PDUS.PDU();
            m_cstap3Ed4pdu = new CSTAp3XMLEd4.PDUS.PDU();
            m_cstap3Ed5pdu = new CSTAp3XMLEd5.PDUS.PDU();
            // Both tables start empty; afterEventReport empties m_CSTAConnectionIDs again whenever
            // the device is left with no call.
            m_CSTAConnectionIDs = new Hashtable();
            m_CSTAConferenceConnectionIDs = new Hashtable();
            // The event handlers compare each upper-cased CSTA call id with this value, and they
            // drop an event whose id matches it before any connection is looked up.
            m_invalidCSTAID = TWS_Constants.Constants.NO_CONNECTION;
        }
    }
}
