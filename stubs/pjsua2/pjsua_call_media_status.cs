// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the status of a call's media.
namespace pjsip
{
    public enum pjsua_call_media_status
    {
        PJSUA_CALL_MEDIA_NONE,
        PJSUA_CALL_MEDIA_ACTIVE
    }
}
