// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the media types of a call's media.
namespace pjsip
{
    public enum pjmedia_type
    {
        PJMEDIA_TYPE_NONE,
        PJMEDIA_TYPE_AUDIO
    }
}
