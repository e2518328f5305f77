namespace TWS_Constants
{
    /// <summary>Protocol of a PBX link.</summary>
    public enum EPbxProtocol
    {
        PJSIP = 1,
        /// <summary>An outside CTI server (a SIP server whose users' devices the SIP monitor serves); the value of EProtocol.PROTOCOL_EXTERN_SERCTI.</summary>
        PROTOCOL_EXTERN_SERCTI = 3,
        /// <summary>A CSTA computer link to the PBX (the CTI monitor); the value of EProtocol.E_CSTA.</summary>
        E_CSTA = 5,
    }
}
