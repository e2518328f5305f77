// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: a sent SIP message.
namespace pjsip
{
    public class SipTxData
    {
        public string wholeMsg { get; set; } = "";
    }
}
