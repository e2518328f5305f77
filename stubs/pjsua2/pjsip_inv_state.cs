// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the states of a call's INVITE session.
namespace pjsip
{
    public enum pjsip_inv_state
    {
        PJSIP_INV_STATE_NULL,
        PJSIP_INV_STATE_CALLING,
        PJSIP_INV_STATE_INCOMING,
        PJSIP_INV_STATE_EARLY,
        PJSIP_INV_STATE_CONNECTING,
        PJSIP_INV_STATE_CONFIRMED,
        PJSIP_INV_STATE_DISCONNECTED
    }
}
