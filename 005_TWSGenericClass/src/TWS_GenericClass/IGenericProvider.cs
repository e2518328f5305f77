using TWS_Constants;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>A link to a PBX (CProvider): what the monitors and devices read of it and send through it.</summary>
    public partial interface IGenericProvider
    {
        EPbxType m_pbxType { get; }
        /// <summary>The PBX link's id.</summary>
        string m_Id { get; }
        string m_PbxVersion { get; }
        EProcoleSubType m_ProtocolSubType { get; }
        /// <summary>Where the PBX is.</summary>
        System.Net.IPEndPoint endPoint { get; }
        string m_sipDomain { get; }
        bool m_Connected { get; }
        int m_maxDevices { get; }
        int m_curDevices { get; }
        void Stop();
        void Restart();
        long getNextInvId();
        long SendPDU(object objPdu);
        long SendPDUFromLCS(object objPdu);
        long SendXmlEd3PDU(object objPdu);
        long SendXmlEd4PDU(object objPdu);
        long SendXmlEd5PDU(object objPdu);
        long TranslateAndSendPDU(object objPdu);
        long SendHTTPPDU(string device, object objPdu, string user, string password);
        long SendSipInfoPDU(string device, object objPdu);
        long SendSipReInvitePDU(string device, object objPdu);
        long OpenSipSession(string device, object objPdu);
        long CloseSipSession(string device, object objPdu);
    }
}
