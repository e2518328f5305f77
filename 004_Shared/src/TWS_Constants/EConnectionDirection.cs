namespace TWS_Constants
{
    /// <summary>Direction of a connection; stored as int in CCall.IncomingCall, where 0 is the incoming side.</summary>
    public enum EConnectionDirection
    {
        Incoming = 0,
        Outgoing = 1,
        Incomming = Incoming,
        /// <summary>A call the device made (the SIP service marks its outgoing calls so).</summary>
        EConnectionDirection_Bidirectional = 3,
        CdIncoming = Incoming,
        INBOUND = Incoming,
        CdOutgoing = Outgoing,
        /// <summary>The direction of a call ringing at a phone queue (the SIP service marks it Incomming).</summary>
        UCDKINTERNALNUMBER_OUTBOUND = Incoming,
        /// <summary>A call out to an external number.</summary>
        EXTERNAL_OUT = 4,
        CONNECTION_STATE_EVENT_FORWARD = 5,
        IN = Incoming,
        ecnIn = Incoming,
        OUT = Outgoing,
        OUTBOUND = Outgoing,
        OUT_BOUND = Outgoing,
        ecnOut = Outgoing,
    }
}
