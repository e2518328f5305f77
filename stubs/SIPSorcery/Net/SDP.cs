// Stand-in for the SIPSorcery library (namespace SIPSorcery.Net): a session description (SDP, RFC 4566) with its
// connection line and media announcements, written as text by ToString.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net
{
    /// <summary>
    /// Only audio exists here; the library's enum also has video, application and other media
    /// types.
    /// </summary>
    public enum SDPMediaTypesEnum
    {
        audio,
    }

    /// <summary>Static RTP payload types (RFC 3551).</summary>
    public enum SDPWellKnownMediaFormatsEnum
    {
        /// <summary>
        /// Only PCMU and PCMA exist here; the library lists more static payload types, such as
        /// G722.
        /// </summary>
        PCMU = 0,
        PCMA = 8,
    }

    /// <summary>None: plain RTP (RTP/AVP).</summary>
    public enum RtpSecureMediaOptionEnum
    {
        /// <summary>
        /// Only plain RTP exists here; the library also has SDES (SdpCryptoNegotiation) and
        /// DTLS-SRTP options.
        /// </summary>
        None,
    }

    public class SDP
    {
        public const string SDP_MIME_CONTENT_TYPE = "application/sdp";

        private readonly IPAddress m_address;
        private readonly long m_sessionId = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;

        /// <summary>address: the origin (o=) address unless AddressOrHost is set.</summary>
        public SDP(IPAddress address)
        {
            m_address = address;
        }

        public SDPConnectionInformation Connection { get; set; }

        /// <summary>The origin's address or host name.</summary>
        public string AddressOrHost { get; set; }

        public List<SDPMediaAnnouncement> Media { get; set; } = new List<SDPMediaAnnouncement>();

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("v=0\r\n");
            // The stub always writes IN IP4, even for an IPv6 address, where the library writes IN
            // IP6.
            sb.Append("o=- ").Append(m_sessionId).Append(" 0 IN IP4 ").Append(AddressOrHost ?? m_address?.ToString() ?? "0.0.0.0").Append("\r\n");
            sb.Append("s=-\r\n");
            if (Connection != null)
            {
                sb.Append(Connection).Append("\r\n");
            }

            sb.Append("t=0 0\r\n");
            foreach (SDPMediaAnnouncement media in Media ?? new List<SDPMediaAnnouncement>())
            {
                sb.Append(media);
            }

            return sb.ToString();
        }
    }

    public class SDPConnectionInformation
    {
        private readonly IPAddress m_address;

        public SDPConnectionInformation(IPAddress connectionAddress)
        {
            m_address = connectionAddress;
        }

        public override string ToString()
        {
            return "c=IN IP4 " + m_address;
        }
    }

    /// <summary>One m= line with its rtpmap attributes; the stream sends and receives.</summary>
    public class SDPMediaAnnouncement
    {
        private readonly SDPMediaTypesEnum m_media;
        private readonly int m_port;
        private readonly List<SDPAudioVideoMediaFormat> m_formats;

        public SDPMediaAnnouncement(SDPMediaTypesEnum mediaType, int port, List<SDPAudioVideoMediaFormat> mediaFormats)
        {
            m_media = mediaType;
            m_port = port;
            m_formats = mediaFormats ?? new List<SDPAudioVideoMediaFormat>();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("m=").Append(m_media).Append(' ').Append(m_port).Append(" RTP/AVP ").Append(string.Join(" ", m_formats.Select(f => f.Format.FormatID))).Append("\r\n");
            foreach (SDPAudioVideoMediaFormat format in m_formats)
            {
                sb.Append("a=rtpmap:").Append(format.Format.FormatID).Append(' ').Append(format.Format.FormatName).Append('/').Append(format.Format.ClockRate).Append("\r\n");
            }

            sb.Append("a=sendrecv\r\n");
            return sb.ToString();
        }
    }

    public class SDPAudioVideoMediaFormat
    {
        public SDPAudioVideoMediaFormat(AudioFormat format)
        {
            Format = format;
        }

        internal AudioFormat Format { get; }
    }
}
