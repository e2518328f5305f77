namespace TWS_Constants
{
    // Values the phone providers write into the CSTA XML events they build from a phone's HTTP callbacks
    // (the int fields TypeOfNumber, LocalConnectionInfo and Cause of ECMA-323).

    /// <summary>Type of number of a device identifier (ECMA-323 typeOfNumber).</summary>
    public enum ETypeOfLowerDeviceIdentifier
    {
        /// <summary>A number of the PBX's private numbering plan.</summary>
        ATTPrivate = 1,
    }

    /// <summary>Type of number of a connection's device (ECMA-323 typeOfNumber).</summary>
    public enum ETypeOfUpperDeviceId
    {
        ATTPrivate = ETypeOfLowerDeviceIdentifier.ATTPrivate,
    }

    /// <summary>Type of number of a device identifier, as an int.</summary>
    public static class TYPE_OF_NUMBER
    {
        /// <summary>A local (private plan) number.</summary>
        public const int locn = (int)ETypeOfLowerDeviceIdentifier.ATTPrivate;
    }

    /// <summary>Event causes (ECMA-269 EventCause values).</summary>
    public enum ETypeOfEventCause
    {
        callCancelled = 5,
        networkNotObtainable = 21,
        newCall = 22,
        trunksBusy = 33,
        normalClearing = 78,
    }

    /// <summary>Cause of a call's state, as an int.</summary>
    public static class LOCAL_CALL_STATE_CAUSE_CHOICE
    {
        public const int normal = (int)ETypeOfEventCause.normalClearing;
        public const int normalClearing = (int)ETypeOfEventCause.normalClearing;
    }

    /// <summary>State of the monitored device's connection (ECMA-269 LocalConnectionState).</summary>
    public enum ELocalConnectionInfo
    {
        connectionCleared = 0,
        alerting = 2,
        connected = 3,
        holding = 4,
    }

    /// <summary>State of the monitored device's connection, as an int.</summary>
    public static class LOCAL_CONNECTION_STATE_CHOICE
    {
        public const int @null = (int)ELocalConnectionInfo.connectionCleared;
        public const int connected = (int)ELocalConnectionInfo.connected;
        public const int held = (int)ELocalConnectionInfo.holding;
    }
}
