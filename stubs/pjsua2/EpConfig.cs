// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the endpoint's configuration given to libInit.
namespace pjsip
{
    public class EpConfig
    {
        public MediaConfig medConfig { get; set; } = new MediaConfig();
    }
}
