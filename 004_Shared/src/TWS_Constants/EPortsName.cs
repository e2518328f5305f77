namespace TWS_Constants
{
    /// <summary>Names of the ports in CContext.Ports (App.config "Port.&lt;name&gt;").</summary>
    public enum EPortsName
    {
        Website,
        ETWSServer,
        /// <summary>The PJSIP service's JSON command socket (001).</summary>
        TWS_PJSIPServices,
        /// <summary>The JSON event service: the event provider sends the events to the clients connected there (006's CEventManager connects to Ports.JSON).</summary>
        JSON,
    }
}
