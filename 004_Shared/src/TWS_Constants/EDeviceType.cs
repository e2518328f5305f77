namespace TWS_Constants
{
    /// <summary>Type of a user's device (CDevice.Type), also the type of a monitored device (EServiceDeviceType, see EServiceDeviceType.cs).</summary>
    public enum EDeviceType
    {
        Sip = 0,
        /// <summary>A softphone on a computer.</summary>
        DT_SOFTIP,
        /// <summary>An IP phone; the SIP monitor runs a virtual SIP phone (registered in the device's name) for it.</summary>
        DT_HARDIP,
        /// <summary>The device of a virtual SIP phone (the SIP monitor creates such devices as DT_HARDIP).</summary>
        DtVirtual = DT_HARDIP,
        /// <summary>A phone queue's number.</summary>
        DtStaticQueue,
        /// <summary>An Avaya AES 8500 set.</summary>
        DtAesOn8500,
        E_NONE = 5,
        E_AGENT = 6,
        E_AGENT_WITH_VIDEO = 7,
        E_FAX = 8,
        Gateway = 9,
        LOCATION = 10,
        SPEAKER = 11,
        Supervision = 12,
        TELECOMSWITCHEXTENSION = 13,
        outbondLine = 14,
        Phone = DT_HARDIP,
        Service_Device_Phone = DT_HARDIP,
        servicedevicetypeVoIP_User = DT_SOFTIP,
    }
}
