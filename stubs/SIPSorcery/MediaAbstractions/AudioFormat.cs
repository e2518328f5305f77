// Stand-in for the SIPSorceryMedia.Abstractions library (namespace SIPSorceryMedia.Abstractions): an audio format, the
// audio source contract and the media end points of a session.
using SIPSorcery.Net;

namespace SIPSorceryMedia.Abstractions
{
    public class AudioFormat
    {
        /// <summary>A static RTP format: payload type, name and clock rate (8000 for G.711).</summary>
        public AudioFormat(SDPWellKnownMediaFormatsEnum knownFormat)
        {
            FormatID = (int)knownFormat;
            FormatName = knownFormat.ToString();
            ClockRate = 8000;
        }

        internal int FormatID { get; }

        internal string FormatName { get; }

        internal int ClockRate { get; }
    }

    public interface IAudioSource
    {
    }

    public class MediaEndPoints
    {
        public IAudioSource AudioSource { get; set; }
    }
}
