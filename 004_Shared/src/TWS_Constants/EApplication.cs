namespace TWS_Constants
{
    /// <summary>The application a call was made or saved from (CCall.App).</summary>
    public enum EApplication
    {
        Unknown = 0,
        /// <summary>
        /// UCDKINTERNALNUMBER_PRINTER is also 1, so a stored 1 cannot tell the two names apart.
        /// </summary>
        EApplication_TWS = 1,
        WebPhone = 2,
        /// <summary>The server's own SIP call queue (the call logs it saves).</summary>
        UCDKINTERNALNUMBER_PRINTER = EApplication_TWS,
    }
}
