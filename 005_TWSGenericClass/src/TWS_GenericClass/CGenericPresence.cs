namespace Telvirex.TWS.GenericClass
{
    /// <summary>A presence's event (CGenericEvent.genericPresenceEvent).</summary>
    public class CGenericPresence
    {
        public string ContactGuid;
    }
}
