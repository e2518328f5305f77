// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sip.Header: the SIP headers and their factory; ToString() is the header line "Name: value".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unigone.SipAPI.Sip.Address;
using SipAddressBase = Unigone.SipAPI.Sip.Address.Address;

namespace Unigone.SipAPI.Sip.Header
{
    /// <summary>A header; of this class itself, one whose value is kept as text.</summary>
    public class SIPHeader
    {
        private static readonly Dictionary<string, Func<SIPHeader>> s_typed = new Dictionary<string, Func<SIPHeader>>(StringComparer.OrdinalIgnoreCase)
        {
            { "From", () => new From() }, { "To", () => new To() }, { "Contact", () => new Contact() }, { "Call-ID", () => new CallID() },
            { "CSeq", () => new CSeq() }, { "Via", () => new Via() }, { "Max-Forwards", () => new MaxForwards() }, { "Expires", () => new ExpiresHeader() },
            { "Diversion", () => new Diversion() }, { "Identity", () => new Identity() }, { "Referred-By", () => new ReferredBy() }
        };

        private readonly string m_name;
        private string m_value;

        public SIPHeader(string name, string value)
        {
            m_name = name;
            m_value = value;
        }

        /// <param name="single">the header appears at most once in a message</param>
        protected SIPHeader(string name, bool single)
        {
            m_name = name;
            Single = single;
        }

        internal bool Single { get; }

        /// <summary>Headers of these names hold comma-separated lists, one header per element.</summary>
        internal static bool IsList(string name)
        {
            return name.Equals("Contact", StringComparison.OrdinalIgnoreCase) || name.Equals("Via", StringComparison.OrdinalIgnoreCase) || name.Equals("Diversion", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The header class of a header name (SIPHeader for names without one of their own), not yet decoded.</summary>
        internal static SIPHeader Create(string name)
        {
            return s_typed.TryGetValue(name, out var create) ? create() : new SIPHeader(name, null);
        }

        public string getName()
        {
            return m_name;
        }

        public virtual string getValue()
        {
            return m_value;
        }

        /// <exception cref="FormatException">the value does not fit the header</exception>
        internal virtual void Decode(string value)
        {
            m_value = value;
        }

        protected void SetValue(string value)
        {
            m_value = value;
        }

        public override string ToString()
        {
            return m_name + ": " + getValue();
        }
    }

    /// <summary>A header whose value is an address with parameters ("Name" &lt;sip:user@host&gt;;tag=...).</summary>
    public abstract class AddressParametersHeader : SIPHeader
    {
        private SipAddressBase m_address;
        private readonly Parameters m_parameters = new Parameters();

        protected AddressParametersHeader(string name, bool single) : base(name, single)
        {
        }

        public SipAddressBase getAddress()
        {
            return m_address;
        }

        public void setAddress(SipAddressBase address)
        {
            m_address = address;
        }

        public string getDisplayName()
        {
            return m_address?.getDisplayName();
        }

        public HostPort getHostPort()
        {
            return (m_address?.getURI() as SipURI)?.getHostPort();
        }

        public string getTag()
        {
            return m_parameters.Get("tag");
        }

        public void setTag(string tag)
        {
            m_parameters.Set("tag", tag);
        }

        protected void CopyFrom(AddressParametersHeader other)
        {
            m_address = other.m_address;
            m_parameters.CopyFrom(other.m_parameters);
        }

        public override string getValue()
        {
            return m_address + m_parameters.ToString();
        }

        /// <summary>Reads the first of comma-separated values: "Name" &lt;uri&gt;;params or uri;params.</summary>
        internal override void Decode(string value)
        {
            string first = FirstValue(value).Trim();
            int open = IndexOutsideQuotes(first, '<');
            string uri;
            string parameters = string.Empty;
            var address = new SipAddress();
            if (open >= 0)
            {
                string name = first.Substring(0, open).Trim().Trim('"');
                address.setDisplayName(name.Length == 0 ? null : name);
                int close = first.IndexOf('>', open);
                uri = close > open ? first.Substring(open + 1, close - open - 1) : first.Substring(open + 1);
                parameters = close > open ? first.Substring(close + 1) : string.Empty;
            }
            else
            {
                int semicolon = first.IndexOf(';');
                uri = semicolon < 0 ? first : first.Substring(0, semicolon);
                parameters = semicolon < 0 ? string.Empty : first.Substring(semicolon);
            }

            address.setURI(GenericURI.Parse(uri.Trim()));
            m_address = address;
            m_parameters.Parse(parameters);
        }

        internal static string FirstValue(string value)
        {
            return SplitList(value).FirstOrDefault() ?? value;
        }

        /// <summary>Splits a header value at the commas outside quotes and angle brackets.</summary>
        internal static IEnumerable<string> SplitList(string value)
        {
            bool quoted = false;
            int angle = 0;
            int start = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && c == '<')
                {
                    angle++;
                }
                else if (!quoted && c == '>')
                {
                    angle--;
                }
                else if (!quoted && angle == 0 && c == ',')
                {
                    yield return value.Substring(start, i - start).Trim();
                    start = i + 1;
                }
            }

            yield return value.Substring(start).Trim();
        }

        private static int IndexOutsideQuotes(string value, char wanted)
        {
            bool quoted = false;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && value[i] == wanted)
                {
                    return i;
                }
            }

            return -1;
        }
    }

    public class From : AddressParametersHeader
    {
        public From() : base("From", true)
        {
        }
    }

    public class To : AddressParametersHeader
    {
        public To() : base("To", true)
        {
        }

        /// <summary>A To with the address and parameters (tag included) of a From.</summary>
        public To(From from) : this()
        {
            CopyFrom(from);
        }
    }

    public class Contact : AddressParametersHeader
    {
        public Contact() : base("Contact", false)
        {
        }
    }

    /// <summary>The Contact headers of a message.</summary>
    public class ContactList
    {
        private readonly Contact[] m_contacts;

        internal ContactList(IEnumerable<Contact> contacts)
        {
            m_contacts = contacts.ToArray();
        }

        public Contact[] getContacts()
        {
            return m_contacts;
        }
    }

    /// <summary>The Diversion header (RFC 5806), a call's redirection.</summary>
    public class Diversion : AddressParametersHeader
    {
        public Diversion() : base("Diversion", false)
        {
        }
    }

    /// <summary>The Identity header, read as an address.</summary>
    public class Identity : AddressParametersHeader
    {
        public Identity() : base("Identity", true)
        {
        }
    }

    /// <summary>The Referred-By header of a transferred call.</summary>
    public class ReferredBy : AddressParametersHeader
    {
        public ReferredBy() : base("Referred-By", true)
        {
        }
    }

    public class CSeq : SIPHeader
    {
        private int m_sequenceNumber;
        private string m_method;

        internal CSeq() : base("CSeq", true)
        {
        }

        internal CSeq(int sequenceNumber, string method) : this()
        {
            m_sequenceNumber = sequenceNumber;
            m_method = method;
        }

        public int getSequenceNumber()
        {
            return m_sequenceNumber;
        }

        public void setSequenceNumber(int sequenceNumber)
        {
            m_sequenceNumber = sequenceNumber;
        }

        public string getMethod()
        {
            return m_method;
        }

        public override string getValue()
        {
            return m_sequenceNumber + " " + m_method;
        }

        internal override void Decode(string value)
        {
            string[] parts = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                throw new FormatException("Not a CSeq: " + value);
            }

            m_sequenceNumber = int.Parse(parts[0]);
            m_method = parts[1];
        }
    }

    public class CallID : SIPHeader
    {
        internal CallID() : base("Call-ID", true)
        {
        }

        internal CallID(string callId) : this()
        {
            SetValue(callId);
        }

        public string getCallId()
        {
            return getValue();
        }
    }

    public class Via : SIPHeader
    {
        internal Via() : base("Via", false)
        {
        }
    }

    public class MaxForwards : SIPHeader
    {
        internal MaxForwards() : base("Max-Forwards", true)
        {
        }
    }

    public class ContentType : SIPHeader
    {
        internal ContentType() : base("Content-Type", true)
        {
        }
    }

    public class ContentDisposition : SIPHeader
    {
        internal ContentDisposition() : base("Content-Disposition", true)
        {
        }
    }

    public class UserAgent : SIPHeader
    {
        internal UserAgent() : base("User-Agent", true)
        {
        }
    }

    public class ExpiresHeader : SIPHeader
    {
        internal ExpiresHeader() : base("Expires", true)
        {
        }

        public void setExpires(int seconds)
        {
            SetValue(seconds.ToString());
        }
    }

    public class HeaderFactory
    {
        public CSeq createCSeqHeader(int sequenceNumber, string method)
        {
            return new CSeq(sequenceNumber, method);
        }

        public MaxForwards createMaxForwardsHeader(int maxForwards)
        {
            return Build(new MaxForwards(), maxForwards.ToString());
        }

        /// <summary>A header of any name; known names give their own header class.</summary>
        /// <exception cref="FormatException">the value does not fit the header</exception>
        public SIPHeader createHeader(string name, string value)
        {
            return Build(SIPHeader.Create(name), value);
        }

        public ContentDisposition createContentDispositionHeader(string dispositionType)
        {
            return Build(new ContentDisposition(), dispositionType);
        }

        public ContentType createContentTypeHeader(string contentType, string contentSubType)
        {
            return Build(new ContentType(), contentType + "/" + contentSubType);
        }

        public ExpiresHeader createExpiresHeader(int seconds)
        {
            return Build(new ExpiresHeader(), seconds.ToString());
        }

        /// <param name="products">the product tokens, written separated by spaces</param>
        public UserAgent createUserAgentHeader(ArrayList products)
        {
            return Build(new UserAgent(), string.Join(" ", products.Cast<object>()));
        }

        public Via createViaHeader(string host, int port, string transport, string branch)
        {
            var sentBy = new HostPort();
            sentBy.setHost(new Host(host));
            sentBy.setPort(port);
            return Build(new Via(), "SIP/2.0/" + transport.ToUpperInvariant() + " " + sentBy + ";branch=" + branch);
        }

        private static T Build<T>(T header, string value) where T : SIPHeader
        {
            header.Decode(value);
            return header;
        }
    }
}
