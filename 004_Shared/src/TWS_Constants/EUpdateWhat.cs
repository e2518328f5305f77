namespace TWS_Constants
{
    /// <summary>What an update signal (CContext.Controllers.Update.SignalUpdate) is about.</summary>
    public enum EUpdateWhat
    {
        SIP_SERVER = 0,
        /// <summary>The users must log on again (licences changed or over-used).</summary>
        Logon,
    }
}
