// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the argument of Call.onCallMediaState.
namespace pjsip
{
    public class OnCallMediaStateParam
    {
    }
}
