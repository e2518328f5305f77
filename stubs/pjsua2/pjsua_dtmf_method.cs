// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: how a DTMF digit was carried.
namespace pjsip
{
    public enum pjsua_dtmf_method
    {
        PJSUA_DTMF_METHOD_RFC2833
    }
}
