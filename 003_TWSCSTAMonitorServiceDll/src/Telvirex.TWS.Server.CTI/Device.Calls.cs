using Telvirex.TWS.GenericClass;
using TWS_Constants;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>A CSTA phase II make call; a consultation's new call is noted on the active (held) connection.</summary>
        public EError CSTAp2MakeCall(string szTo, bool isConsultation)
        {
            return CSTAp2MakeCall(isConsultation ? getGenericActiveConnection() : null, szTo);
        }

        /// <summary>DTMF digits on the call, as the device's protocol sends them.</summary>
        public override EError ActionSendDTMF(string szCall, string szDTMF)
        {
            switch (m_ProtocolSubType)
            {
                case EProcoleSubType.CSTAp3:
                    return CSTAp3SendDTMF(szCall, szDTMF);
                case EProcoleSubType.CSTAp3XMLEd3:
                case EProcoleSubType.CSTAp3XMLEd4:
                    return CSTAp3XMLSendDTMF(szCall, szDTMF);
                default:
                    return base.ActionSendDTMF(szCall, szDTMF);
            }
        }
    }
}
