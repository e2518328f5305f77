// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: an account's registration settings.
using System.Collections.Generic;

namespace pjsip
{
    public class AccountRegConfig
    {
        /// <summary>The registrar; when set, the account registers as it is created.</summary>
        public string registrarUri { get; set; } = "";

        public uint timeoutSec { get; set; } = 300;

        public List<SipHeader> headers { get; set; } = new List<SipHeader>();
    }
}
