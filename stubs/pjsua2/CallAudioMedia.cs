// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip:
// a call's audio in the conference bridge: what is transmitted to it goes to the remote party's call audio, and what the
// remote party transmits comes out of it.
namespace pjsip
{
    internal class CallAudioMedia : AudioMedia
    {
        private readonly CallSlot m_call;
        private short[] m_received;

        internal CallAudioMedia(CallSlot call)
        {
            m_call = call;
        }

        internal override short[] GetFrame(int samples)
        {
            var frame = m_received;
            m_received = null;
            return frame;
        }

        internal override void PutFrame(short[] frame)
        {
            var remote = m_call.Peer?.Media;
            if (remote != null)
            {
                remote.m_received = frame;
            }
        }
    }
}
