// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the SIP transport types.
namespace pjsip
{
    public enum pjsip_transport_type_e
    {
        PJSIP_TRANSPORT_UDP = 1
    }
}
