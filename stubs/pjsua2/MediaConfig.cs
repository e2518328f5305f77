// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the media part of the endpoint's configuration.
namespace pjsip
{
    public class MediaConfig
    {
        /// <summary>Samples per second of the conference bridge (pjsua's default 16000).</summary>
        public uint clockRate { get; set; } = 16000;
    }
}
