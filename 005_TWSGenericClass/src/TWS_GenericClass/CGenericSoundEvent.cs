namespace Telvirex.TWS.GenericClass
{
    /// <summary>The ring tone a device plays (CGenericEvent.genericSoundEvent).</summary>
    public class CGenericSoundEvent
    {
        public string m_ringTone;

        public CGenericSoundEvent()
        {
        }

        public CGenericSoundEvent(string ringTone)
        {
            m_ringTone = ringTone;
        }
    }
}
