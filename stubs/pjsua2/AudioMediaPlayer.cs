// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip:
// a WAV file player port: while it transmits, the bridge plays the file in real time; at the end of the file onEof2 is
// called, and the file starts again unless it was created with option 1 (PJMEDIA_FILE_NO_LOOP).
namespace pjsip
{
    public class AudioMediaPlayer : AudioMedia
    {
        private const uint NoLoop = 1;

        private short[] m_samples;
        private int m_position;
        private bool m_loop;
        private bool m_ended;
        private volatile bool m_disposed;

        public void createPlayer(string file_name, uint options = 0)
        {
            var endpoint = Endpoint.Required;
            m_samples = WavFile.Read(file_name, endpoint.Bridge?.ClockRate ?? endpoint.ClockRate);
            m_loop = (options & NoLoop) == 0;
        }

        public virtual void onEof2()
        {
        }

        public override void Dispose()
        {
            m_disposed = true;
            base.Dispose();
        }

        internal override short[] GetFrame(int samples)
        {
            if (m_samples == null || m_ended)
            {
                return null;
            }

            var frame = new short[samples];
            for (int i = 0; i < samples; i++)
            {
                if (m_position >= m_samples.Length)
                {
                    // Posted to the endpoint, whereas pjsua2 calls onEof2 on its media thread;
                    // skipped after the player is disposed.
                    Endpoint.Current?.Post(() =>
                    {
                        if (!m_disposed)
                        {
                            onEof2();
                        }
                    });
                    m_position = 0;
                    if (!m_loop || m_samples.Length == 0)
                    {
                        m_ended = true;
                        break;
                    }
                }

                frame[i] = m_samples[m_position++];
            }

            return frame;
        }
    }
}
