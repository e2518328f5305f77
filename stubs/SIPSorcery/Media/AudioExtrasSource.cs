// Stand-in for the SIPSorcery library (namespace SIPSorcery.Media): the audio source of a media session, its options
// and the audio encoder (G.711 PCMU / PCMA). The source only names its formats: it produces no samples here.
using System.Collections.Generic;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media
{
    public enum AudioSourcesEnum
    {
        CaptureDevice,
    }

    public class AudioSourceOptions
    {
        public AudioSourcesEnum AudioSource { get; set; }
    }

    public class AudioEncoder
    {
        /// <summary>The formats the encoder can encode, preferred first.</summary>
        internal List<AudioFormat> SupportedFormats { get; } = new List<AudioFormat>
        {
            new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU),
            new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA),
        };
    }

    public class AudioExtrasSource : IAudioSource
    {
        public AudioExtrasSource(AudioEncoder audioEncoder, AudioSourceOptions audioOptions)
        {
            Encoder = audioEncoder;
            Options = audioOptions;
        }

        internal AudioEncoder Encoder { get; }

        internal AudioSourceOptions Options { get; }
    }
}
