// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip:
// a WAV file recorder port: writes what is transmitted to it as 16-bit mono PCM at the bridge's clock rate; the file is
// complete once the recorder is disposed.
using System.IO;

namespace pjsip
{
    public class AudioMediaRecorder : AudioMedia
    {
        private FileStream m_file;

        public void createRecorder(string file_name)
        {
            var endpoint = Endpoint.Required;
            m_file = WavFile.Create(file_name, endpoint.Bridge?.ClockRate ?? endpoint.ClockRate);
        }

        public override void Dispose()
        {
            base.Dispose();
            var file = m_file;
            m_file = null;
            if (file != null)
            {
                WavFile.Finish(file);
            }
        }

        internal override void PutFrame(short[] frame)
        {
            if (m_file != null)
            {
                WavFile.Write(m_file, frame);
            }
        }
    }
}
