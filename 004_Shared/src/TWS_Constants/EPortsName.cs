namespace TWS_Constants
{
    /// <summary>Names of the ports in CContext.Ports (App.config "Port.&lt;name&gt;").</summary>
    public enum EPortsName
    {
        Website,
        ETWSServer,
    }
}
