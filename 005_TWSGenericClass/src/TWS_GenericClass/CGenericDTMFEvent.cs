namespace Telvirex.TWS.GenericClass
{
    /// <summary>A DTMF event (CGenericEvent.genericDTMFEvent).</summary>
    public class CGenericDTMFEvent
    {
        /// <summary>The digit received.</summary>
        public string dtmfEvent;
        public bool success;
    }
}
