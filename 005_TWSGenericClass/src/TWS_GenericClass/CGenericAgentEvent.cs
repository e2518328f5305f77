namespace Telvirex.TWS.GenericClass
{
    /// <summary>An ACD agent's state as the PBX reports it (the state is an EPresenceAgent name).</summary>
    public class CGenericAgentEvent
    {
        public string AgentState;
        public string AgentID;
        public string AgentGroup;
        /// <summary>The PBX's cause of the change, as text.</summary>
        public string Cause;
    }
}
