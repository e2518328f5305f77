// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sdp.Fields: the lines of an SDP description (RFC 4566); ToString() is the line "x=value".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Unigone.SipAPI.Sdp.Fields
{
    /// <summary>A line; of this class itself, one whose value is kept as text (o=, t=, b= ...).</summary>
    public class SDPField
    {
        private string m_value;

        internal SDPField(char type)
        {
            Type = type;
        }

        internal char Type { get; }

        /// <summary>The field class of a line type, not yet decoded.</summary>
        internal static SDPField Create(char type)
        {
            switch (type)
            {
                case 'v': return new VersionField();
                case 's': return new SessionNameField();
                case 'c': return new ConnectionField();
                case 'm': return new MediaField();
                case 'a': return new AttributeField();
                default: return new SDPField(type);
            }
        }

        /// <summary>Puts a field in a list: in the place of the one of its type if replace, else after the fields that RFC 4566 writes before it.</summary>
        /// <param name="order">the line types in their RFC 4566 order</param>
        internal static void Place(List<SDPField> fields, SDPField field, string order, bool replace)
        {
            int same = fields.FindIndex(f => f.Type == field.Type);
            if (replace && same >= 0)
            {
                fields[same] = field;
                return;
            }

            int rank = order.IndexOf(field.Type);
            int place = fields.FindIndex(f => order.IndexOf(f.Type) > rank);
            fields.Insert(place < 0 ? fields.Count : place, field);
        }

        internal virtual string Value()
        {
            return m_value;
        }

        /// <exception cref="FormatException">the value does not fit the field</exception>
        internal virtual void Decode(string value)
        {
            m_value = value;
        }

        public override string ToString()
        {
            return Type + "=" + Value();
        }
    }

    public class VersionField : SDPField
    {
        public VersionField() : base('v')
        {
        }

        public void setVersion(int version)
        {
            Decode(version.ToString());
        }
    }

    public class SessionNameField : SDPField
    {
        public SessionNameField() : base('s')
        {
        }

        public void setValue(string value)
        {
            Decode(value);
        }
    }

    /// <summary>c=IN IP4 address.</summary>
    public class ConnectionField : SDPField
    {
        private string m_networkType = "IN";
        private string m_addressType;
        private string m_address;

        public ConnectionField() : base('c')
        {
        }

        public string getAddress()
        {
            return m_address;
        }

        public void setAddress(string address)
        {
            m_address = address;
            m_addressType = address.Contains(":") ? "IP6" : "IP4";
        }

        internal override string Value()
        {
            return m_networkType + " " + m_addressType + " " + m_address;
        }

        internal override void Decode(string value)
        {
            string[] parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3)
            {
                throw new FormatException("Not an SDP connection: " + value);
            }

            m_networkType = parts[0];
            m_addressType = parts[1];
            m_address = parts[2];
        }
    }

    /// <summary>m=type port protocol formats.</summary>
    public class MediaField : SDPField
    {
        private string m_mediaType;
        private string m_port;
        private string m_protocol;
        private ArrayList m_formats;

        public MediaField() : base('m')
        {
        }

        public void setMediaType(string mediaType)
        {
            m_mediaType = mediaType;
        }

        /// <summary>The port (of a "port/count" the port).</summary>
        public int getMediaPort()
        {
            return int.Parse(m_port.Split('/')[0]);
        }

        public void setMediaPort(int port)
        {
            m_port = port.ToString();
        }

        public void setProtocol(string protocol)
        {
            m_protocol = protocol;
        }

        /// <param name="create">give an empty list rather than null when there are no formats</param>
        public ArrayList getMediaFormats(bool create)
        {
            return m_formats == null && create ? m_formats = new ArrayList() : m_formats;
        }

        /// <param name="formats">the format strings (RTP payload types for RTP/AVP)</param>
        public void setMediaFormats(ArrayList formats)
        {
            m_formats = formats;
        }

        internal override string Value()
        {
            return m_mediaType + " " + m_port + " " + m_protocol + string.Concat((m_formats ?? new ArrayList()).Cast<object>().Select(f => " " + f));
        }

        internal override void Decode(string value)
        {
            string[] parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                throw new FormatException("Not an SDP media: " + value);
            }

            m_mediaType = parts[0];
            m_port = parts[1];
            getMediaPort();
            m_protocol = parts[2];
            m_formats = new ArrayList(parts.Skip(3).ToArray());
        }
    }

    /// <summary>a=name or a=name:value.</summary>
    public class AttributeField : SDPField
    {
        private string m_name;
        private string m_attributeValue;

        public AttributeField() : base('a')
        {
        }

        internal string Name => m_name;

        public void setName(string name)
        {
            m_name = name;
        }

        internal string AttributeValue => m_attributeValue;

        public void setValue(string value)
        {
            m_attributeValue = value;
        }

        internal override string Value()
        {
            return m_name + (m_attributeValue == null ? string.Empty : ":" + m_attributeValue);
        }

        internal override void Decode(string value)
        {
            int colon = value.IndexOf(':');
            m_name = colon < 0 ? value : value.Substring(0, colon);
            m_attributeValue = colon < 0 ? null : value.Substring(colon + 1);
        }
    }
}
