namespace Telvirex.TWS.GenericClass
{
    /// <summary>Where a gateway device's audio goes: the remote RTP end point and codec its SDP gives, for the voice client.</summary>
    public class CGenericRTPEvent
    {
        /// <summary>The VTI voice order (what the voice client is to do with the stream).</summary>
        public int m_voCommand;
        public string m_network;
        public int m_rtpPort;
        public int m_rtcpPort;
        public int m_codecType;
        public int m_codecSubType;
        public int m_framesNumber;
        /// <summary>RTP payload type of the DTMF events (RFC 4733 telephone-event).</summary>
        public int m_dtmfPayloadType;

        public void setFromVTIVoiceOrder(int voCommand, string network, int rtpPort, int rtcpPort, int codecType, int codecSubType, int framesNumber, int dtmfPayloadType)
        {
            m_voCommand = voCommand;
            m_network = network;
            m_rtpPort = rtpPort;
            m_rtcpPort = rtcpPort;
            m_codecType = codecType;
            m_codecSubType = codecSubType;
            m_framesNumber = framesNumber;
            m_dtmfPayloadType = dtmfPayloadType;
        }
    }
}
