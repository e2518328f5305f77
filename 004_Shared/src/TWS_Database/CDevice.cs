using TWS_Constants;

namespace TWS_Database
{
    /// <summary>A device (phone line) of a contact.</summary>
    public class CDevice
    {
        public string Guid { get; set; }
        public EProtocol Protocole { get; set; }
        public string Number { get; set; }
        public EDeviceType Type { get; set; }
        /// <summary>The user's numbers ring on this device and its other devices as one number.</summary>
        public bool IsOneNumber { get; set; }
        public CSipConfiguration SipConfiguration { get; set; }
        public string DomainGuid { get; set; }
        /// <summary>The PBX link the device is on; empty: one of its domain's links (by protocol).</summary>
        public string PbxLinkGuid { get; set; }
        /// <summary>A softphone the PBX does not supervise: the server plays its forwarding rules.</summary>
        public bool IsSoftphoneNotSupervised { get; set; }
        /// <summary>The device's password (stored encrypted, CHelps.Uncrypt).</summary>
        public string Pass { get; set; }
        public EMediaProtocol MediaProtocole { get; set; }
    }
}
