// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sdp: an SDP session description (RFC 4566) and its media descriptions; ToString() writes the SDP text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unigone.SipAPI.Sdp.Fields;

namespace Unigone.SipAPI.Sdp
{
    public class SessionDescription
    {
        private const string Order = "vosiuepcbtrzka";
        private readonly List<SDPField> m_fields = new List<SDPField>();
        private ArrayList m_mediaDescriptions;

        public void setVersion(VersionField version)
        {
            SDPField.Place(m_fields, version, Order, true);
        }

        public void setSessionName(SessionNameField sessionName)
        {
            SDPField.Place(m_fields, sessionName, Order, true);
        }

        public ConnectionField getConnection()
        {
            return m_fields.OfType<ConnectionField>().FirstOrDefault();
        }

        public void setConnection(ConnectionField connection)
        {
            SDPField.Place(m_fields, connection, Order, true);
        }

        /// <param name="create">give an empty list rather than null when there are no media</param>
        public ArrayList getMediaDescriptions(bool create)
        {
            return m_mediaDescriptions == null && create ? m_mediaDescriptions = new ArrayList() : m_mediaDescriptions;
        }

        /// <param name="mediaDescriptions">MediaDescription objects</param>
        public void setMediaDescriptions(ArrayList mediaDescriptions)
        {
            m_mediaDescriptions = mediaDescriptions;
        }

        /// <summary>Adds a session-level line as parsed, after the others.</summary>
        internal void Append(SDPField field)
        {
            m_fields.Add(field);
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            foreach (SDPField field in m_fields)
            {
                text.Append(field).Append("\r\n");
            }

            foreach (MediaDescription media in (m_mediaDescriptions ?? new ArrayList()).Cast<MediaDescription>())
            {
                text.Append(media);
            }

            return text.ToString();
        }
    }

    /// <summary>An m= line and the lines under it.</summary>
    public class MediaDescription
    {
        private const string Order = "micbka";
        private readonly List<SDPField> m_fields = new List<SDPField>();

        public MediaField getMediaField()
        {
            return m_fields.OfType<MediaField>().FirstOrDefault();
        }

        public void setMediaField(MediaField mediaField)
        {
            SDPField.Place(m_fields, mediaField, Order, true);
        }

        /// <param name="attributes">AttributeField objects, which replace the media's a= lines</param>
        public void setAttributes(ArrayList attributes)
        {
            m_fields.RemoveAll(f => f is AttributeField);
            foreach (AttributeField attribute in attributes)
            {
                SDPField.Place(m_fields, attribute, Order, false);
            }
        }

        /// <summary>The value of the first a=name:value of that name, or null.</summary>
        public string getAttribute(string name)
        {
            return m_fields.OfType<AttributeField>().FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))?.AttributeValue;
        }

        /// <summary>Adds a line as parsed, after the others.</summary>
        internal void Append(SDPField field)
        {
            m_fields.Add(field);
        }

        public override string ToString()
        {
            return string.Concat(m_fields.Select(f => f + "\r\n"));
        }
    }

    /// <summary>The static RTP/AVP payload types of RFC 3551, by payload type number.</summary>
    public static class SDPConstants
    {
        public static readonly string[] avpTypeNames =
        {
            "PCMU", "reserved", "reserved", "GSM", "G723", "DVI4", "DVI4", "LPC", "PCMA", "G722", "L16", "L16", "QCELP", "CN", "MPA", "G728", "DVI4",
            "DVI4", "G729"
        };

        public static readonly int[] avpClockRates =
        {
            8000, 8000, 8000, 8000, 8000, 8000, 16000, 8000, 8000, 8000, 44100, 44100, 8000, 8000, 90000, 8000, 11025, 22050, 8000
        };
    }
}
