// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: a call's information (Call.getInfo).
using System.Collections.Generic;

namespace pjsip
{
    public class CallInfo
    {
        public int id { get; set; }

        public int accId { get; set; }

        public pjsip_inv_state state { get; set; }

        public string remoteContact { get; set; }

        public List<CallMediaInfo> media { get; set; } = new List<CallMediaInfo>();
    }
}
