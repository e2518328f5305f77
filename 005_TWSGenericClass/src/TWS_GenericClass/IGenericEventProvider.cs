namespace Telvirex.TWS.GenericClass
{
    /// <summary>Where an application's devices send their events (CGenericApplication.m_genericEventProvider).</summary>
    public interface IGenericEventProvider
    {
        void sendGenericEvent(CGenericEvent genericEvent);
        /// <summary>
        /// CGenericEventProvider sends at once, whatever bSendNow says.
        /// </summary>
        void sendGenericEvent(CGenericEvent genericEvent, bool bSendNow);
    }
}
