// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: an account's SIP settings.
using System.Collections.Generic;

namespace pjsip
{
    public class AccountSipConfig
    {
        public List<AuthCredInfo> authCreds { get; set; } = new List<AuthCredInfo>();
    }
}
