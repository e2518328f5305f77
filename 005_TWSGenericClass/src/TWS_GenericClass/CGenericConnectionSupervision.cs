namespace Telvirex.TWS.GenericClass
{
    /// <summary>A supervised connection's event (CGenericEvent.genericCallSupervisionEvent).</summary>
    public class CGenericConnectionSupervision
    {
    }
}
