// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the argument of Account.onIncomingSubscribe (the stand-in receives no SUBSCRIBE).
namespace pjsip
{
    public class OnIncomingSubscribeParam
    {
    }
}
