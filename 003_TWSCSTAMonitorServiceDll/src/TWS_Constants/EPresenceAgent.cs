namespace TWS_Constants
{
    /// <summary>State of an ACD agent (CGenericAgentEvent.AgentState is its name; SetAgentState takes it as int).</summary>
    public enum EPresenceAgent
    {
        Busy = 0,
        LoggedOff = 1,
        LoggedIn = 2,
        NotReady = 3,
        Ready = 4,
        WorkNotReady = 5,
        /// <summary>The PBX reports the agent idle (CSTA phase II agent state 0).</summary>
        Idle = 6,
        /// <summary>The PBX reports the agent busy before a call (CSTA phase II agent state 2).</summary>
        Before = 7,
        State_Busy = Busy,
        State_LoggedOut = LoggedOff,
        Logout = LoggedOff,
        State_LoggedIn = LoggedIn,
        In = LoggedIn,
        State_NotReady = NotReady,
        State_Ready = Ready,
        State_WorkingAfterCall = WorkNotReady,
    }
}
