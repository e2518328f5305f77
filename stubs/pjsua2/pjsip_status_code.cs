// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: the SIP status codes.
namespace pjsip
{
    public enum pjsip_status_code
    {
        PJSIP_SC_TRYING = 100,
        PJSIP_SC_RINGING = 180,
        PJSIP_SC_OK = 200,
        PJSIP_SC_NOT_FOUND = 404,
        PJSIP_SC_REQUEST_TIMEOUT = 408,
        PJSIP_SC_REQUEST_TERMINATED = 487,
        PJSIP_SC_DECLINE = 603
    }
}
