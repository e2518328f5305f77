namespace TWS_Constants
{
    /// <summary>State of a connection (CGenericConnection.m_currentState).</summary>
    public enum EConnectionState
    {
        Unknown = 0,
        Terminated = 1,
        EConnectionState_Terminated = Terminated,
        Disconnected = Terminated,
        EConnectionState_Disconnected = Terminated,
        eDisconnected = Terminated,
        Alerting = 2,
        Connected = 3,
        EConnectionState_Confirmed = Connected,
        Hold = 4,
        Failed = 5,
        /// <summary>The device is calling out, not answered yet.</summary>
        EConnectionState_Calling = 6,
        CsNull = Terminated,
        CsDisconnected = Terminated,
        RELEASED = Terminated,
        UCDKINTERNALNUMBER_CONNECTIONMETERMINATE = Terminated,
        CsAlerting = Alerting,
        ALERTED = Alerting,
        INCOMING_CALL = Alerting,
        /// <summary>The state the virtual SIP phone (SIPClient) gives an incoming call it took.</summary>
        INITIATED = Alerting,
        UCDKINTERNALNUMBER_CONNECTIONMEALERTING = Alerting,
        CsConnected = Connected,
        CONNECTED = Connected,
        ANSWERED = Connected,
        ACTIVE = Connected,
        CsHold = Hold,
        ONHOLD = Hold,
        CsDialing = EConnectionState_Calling,
        OUTGOING_CALL = EConnectionState_Calling,
        /// <summary>The device takes the line to make a call.</summary>
        CsInitiate = 7,
        /// <summary>The called party of the device's call rings.</summary>
        CsRinging = 8,
        OUTGOING_CALL_PROGRESS = CsRinging,
        /// <summary>The call waits in a queue.</summary>
        CsQueued = 9,
        /// <summary>A call rings at the device while it holds another.</summary>
        CsAlertingHold = 10,
        /// <summary>The held call is connected again (SIPClient).</summary>
        HOLDCONNECT = 11,
        /// <summary>The call is connected to a media server (announcement, voice mail).</summary>
        MEDIA_SERVER_CONN = 12,
    }
}
