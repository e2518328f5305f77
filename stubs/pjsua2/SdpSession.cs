// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: an SDP session description.
namespace pjsip
{
    public class SdpSession
    {
        public string wholeSdp { get; set; } = "";
    }
}
