// Stand-in for the SIPSorcery library (namespace SIPSorcery.SIP.App): the media (RTP) session of a call placed with
// SIPUserAgent.Call. It holds its RTP port (a UDP socket bound at BindAddress:BindPort) and makes the SDP offer of the
// INVITE from it and the audio source's formats. No audio flows: the source is a capture device, which this host lacks.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.SIP.App
{
    public class VoIPMediaSessionConfig
    {
        public MediaEndPoints MediaEndPoint { get; set; }

        public IPAddress BindAddress { get; set; }

        public int BindPort { get; set; }

        public RtpSecureMediaOptionEnum RtpSecureMediaOption { get; set; }
    }

    public class VoIPMediaSession
    {
        private readonly VoIPMediaSessionConfig m_config;
        private readonly Socket m_rtpSocket;

        public VoIPMediaSession(VoIPMediaSessionConfig config)
        {
            m_config = config;
            m_rtpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_rtpSocket.Bind(new IPEndPoint(config.BindAddress ?? IPAddress.Any, config.BindPort));
        }

        /// <summary>The SDP offer: one audio stream on the RTP port with the source's formats.</summary>
        internal SDP CreateOffer()
        {
            var local = (IPEndPoint)m_rtpSocket.LocalEndPoint;
            IPAddress address = local.Address.Equals(IPAddress.Any) ? IPAddress.Loopback : local.Address;
            List<AudioFormat> formats = (m_config.MediaEndPoint?.AudioSource as AudioExtrasSource)?.Encoder.SupportedFormats
                ?? new List<AudioFormat> { new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU) };
            return new SDP(address)
            {
                Connection = new SDPConnectionInformation(address),
                Media = new List<SDPMediaAnnouncement>
                {
                    new SDPMediaAnnouncement(SDPMediaTypesEnum.audio, local.Port, formats.Select(f => new SDPAudioVideoMediaFormat(f)).ToList()),
                },
            };
        }

        /// <summary>Ends the session and frees its RTP port.</summary>
        public void Close(string reason)
        {
            m_rtpSocket.Close();
        }
    }
}
