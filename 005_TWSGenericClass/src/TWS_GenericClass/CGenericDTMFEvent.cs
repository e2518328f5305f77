namespace Telvirex.TWS.GenericClass
{
    /// <summary>A DTMF event (CGenericEvent.genericDTMFEvent).</summary>
    public class CGenericDTMFEvent
    {
    }
}
