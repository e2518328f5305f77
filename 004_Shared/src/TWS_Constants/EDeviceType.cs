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
    }
}
