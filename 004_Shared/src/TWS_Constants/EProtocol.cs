namespace TWS_Constants
{
    /// <summary>Protocol of a device.</summary>
    public enum EProtocol
    {
        PJSIP = 1,
        /// <summary>A device reached directly (no PBX link of its own: the domain's links serve it).</summary>
        DIRECT,
        /// <summary>A device whose calls an outside CTI server reports (the SIP monitor runs a virtual SIP phone for it).</summary>
        PROTOCOL_EXTERN_SERCTI,
        /// <summary>A device whose calls an outside CTI client reports.</summary>
        PROTOCOL_EXTERN_CLIENTCTI,
        E_CSTA = 5,
        E_GENERIC = 6,
        PROTOCOL_CORBA = 7,
        protocolDirectSMDR = 8,
        E_SIP = PJSIP,
        protocolCSTA = E_CSTA,
        CSTAP2 = E_CSTA,
    }
}
