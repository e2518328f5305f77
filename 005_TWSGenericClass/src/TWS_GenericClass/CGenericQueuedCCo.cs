namespace Telvirex.TWS.GenericClass
{
    /// <summary>A call waiting in a phone queue, with the queue's connection of it (the CGenericEvent of a CallQueueEvent).</summary>
    public class CGenericQueuedCCo : CGenericCCo
    {
        public CGenericQueueConnection m_QueueConnections;
    }
}
