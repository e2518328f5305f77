// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the SIP event that changed a call's state.
namespace pjsip
{
    public class SipEvent
    {
        /// <summary>Stands for the native event pointer: here the first line of the message that caused the event.</summary>
        public object pjEvent { get; set; }

        public SipEventBody body { get; set; } = new SipEventBody();
    }
}
