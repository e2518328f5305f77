namespace Telvirex.TWS.GenericClass
{
    /// <summary>A PDU came from a PBX link (CGenericProvider.ProviderEvent).</summary>
    public delegate void ProviderEventHandler(object sender, ProviderEventArgs e);
}
