namespace TWS_Constants
{
    /// <summary>What a SIP media device is doing on a call (PJSIPService.OnQueryPlayState).</summary>
    public enum EDeviceWorkType
    {
        Inactive = 0,
        /// <summary>A file is being played to the call.</summary>
        PLAYING = 1,
        /// <summary>Nothing is played (the routing script's "play ended").</summary>
        work_normal = Inactive,
    }
}
