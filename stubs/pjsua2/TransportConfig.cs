// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: a SIP transport's configuration.
namespace pjsip
{
    public class TransportConfig
    {
        public uint port { get; set; }
    }
}
