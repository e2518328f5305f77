// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sip.Message: SIP requests and responses; ToString() / encodeAsBytes() write the message (start line, headers, Content-Length, blank line, body).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unigone.SipAPI.Sip.Address;
using Unigone.SipAPI.Sip.Header;

namespace Unigone.SipAPI.Sip.Message
{
    public abstract class SIPMessage
    {
        private readonly List<SIPHeader> m_headers = new List<SIPHeader>();
        private byte[] m_content;

        /// <summary>The first line, without its line end.</summary>
        protected abstract string StartLine();

        public From getFrom()
        {
            return m_headers.OfType<From>().FirstOrDefault();
        }

        public void setFrom(From from)
        {
            setHeader(from);
        }

        public To getTo()
        {
            return m_headers.OfType<To>().FirstOrDefault();
        }

        public void setTo(To to)
        {
            setHeader(to);
        }

        public CallID getCallId()
        {
            return m_headers.OfType<CallID>().FirstOrDefault();
        }

        public void setCallId(string callId)
        {
            setHeader(new HeaderFactory().createHeader("Call-ID", callId));
        }

        public CSeq getCSeq()
        {
            return m_headers.OfType<CSeq>().FirstOrDefault();
        }

        public void setCSeq(CSeq cseq)
        {
            setHeader(cseq);
        }

        /// <summary>The CSeq's sequence number, or 0 without a CSeq.</summary>
        public int getCSeqNumber()
        {
            return getCSeq()?.getSequenceNumber() ?? 0;
        }

        public MaxForwards getMaxForwards()
        {
            return m_headers.OfType<MaxForwards>().FirstOrDefault();
        }

        public void setMaxForwards(MaxForwards maxForwards)
        {
            setHeader(maxForwards);
        }

        public ExpiresHeader getExpires()
        {
            return m_headers.OfType<ExpiresHeader>().FirstOrDefault();
        }

        public SIPHeader getMinExpires()
        {
            return getHeader("Min-Expires");
        }

        public ContactList getContactHeaders()
        {
            return new ContactList(m_headers.OfType<Contact>());
        }

        /// <summary>The first (most recent) Diversion, or null.</summary>
        public Diversion getDiversion()
        {
            return m_headers.OfType<Diversion>().FirstOrDefault();
        }

        public Identity getIdentity()
        {
            return m_headers.OfType<Identity>().FirstOrDefault();
        }

        public ReferredBy getReferBy()
        {
            return m_headers.OfType<ReferredBy>().FirstOrDefault();
        }

        /// <summary>The first header of that name (any case), or null.</summary>
        public SIPHeader getHeader(string name)
        {
            return m_headers.FirstOrDefault(h => SameName(h, name));
        }

        /// <summary>Replaces the headers of the header's name, in the place of the first.</summary>
        public void setHeader(SIPHeader header)
        {
            int place = m_headers.FindIndex(h => SameName(h, header.getName()));
            m_headers.RemoveAll(h => SameName(h, header.getName()));
            m_headers.Insert(place < 0 ? m_headers.Count : place, header);
        }

        /// <summary>Adds a header after the others; a second one of a header that appears at most once is ignored.</summary>
        public void addHeader(SIPHeader header)
        {
            if (!header.Single || getHeader(header.getName()) == null)
            {
                m_headers.Add(header);
            }
        }

        /// <summary>Adds a header as parsed, even a second one.</summary>
        internal void AppendHeader(SIPHeader header)
        {
            m_headers.Add(header);
        }

        /// <param name="vias">the Via headers, topmost first</param>
        public void setVia(ArrayList vias)
        {
            int place = Math.Max(0, m_headers.FindIndex(h => SameName(h, "Via")));
            m_headers.RemoveAll(h => SameName(h, "Via"));
            m_headers.InsertRange(place, vias.Cast<Via>());
        }

        public void setContent(string content, ContentType contentType)
        {
            m_content = Encoding.UTF8.GetBytes(content);
            setHeader(contentType);
        }

        internal void setRawContent(byte[] content)
        {
            m_content = content;
        }

        public bool hasContent()
        {
            return m_content != null && m_content.Length > 0;
        }

        public byte[] getRawContent()
        {
            return m_content;
        }

        internal IEnumerable<SIPHeader> Headers()
        {
            return m_headers;
        }

        public byte[] encodeAsBytes()
        {
            var head = new StringBuilder(StartLine()).Append("\r\n");
            foreach (SIPHeader header in m_headers)
            {
                head.Append(header).Append("\r\n");
            }

            byte[] body = m_content ?? new byte[0];
            head.Append("Content-Length: ").Append(body.Length).Append("\r\n\r\n");
            return Encoding.UTF8.GetBytes(head.ToString()).Concat(body).ToArray();
        }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(encodeAsBytes());
        }

        private static bool SameName(SIPHeader header, string name)
        {
            return string.Equals(header.getName(), name, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SIPRequest : SIPMessage
    {
        private string m_method;
        private GenericURI m_requestURI;

        public string getMethod()
        {
            return m_method;
        }

        public void setMethod(string method)
        {
            m_method = method;
        }

        public void setRequestURI(GenericURI requestURI)
        {
            m_requestURI = requestURI;
        }

        /// <summary>A response to this request (RFC 3261 8.2.6): its Via, From, To, Call-ID and CSeq.</summary>
        public SIPResponse createResponse(int statusCode)
        {
            var response = new SIPResponse(statusCode);
            foreach (SIPHeader header in Headers().Where(h => h is Via || h is From || h is To || h is CallID || h is CSeq))
            {
                response.addHeader(header);
            }

            return response;
        }

        protected override string StartLine()
        {
            return m_method + " " + m_requestURI + " SIP/2.0";
        }
    }

    public class SIPResponse : SIPMessage
    {
        private static readonly Dictionary<int, string> s_reasons = new Dictionary<int, string>
        {
            { 100, "Trying" }, { 180, "Ringing" }, { 200, "OK" }, { 202, "Accepted" }, { 400, "Bad Request" }, { 401, "Unauthorized" },
            { 403, "Forbidden" }, { 404, "Not Found" }, { 405, "Method Not Allowed" }, { 408, "Request Timeout" }, { 423, "Interval Too Brief" },
            { 480, "Temporarily Unavailable" }, { 481, "Call/Transaction Does Not Exist" }, { 486, "Busy Here" }, { 487, "Request Terminated" },
            { 500, "Server Internal Error" }, { 501, "Not Implemented" }, { 503, "Service Unavailable" }, { 603, "Decline" }
        };

        private readonly int m_statusCode;
        private readonly string m_reasonPhrase;

        /// <param name="reasonPhrase">null for the standard phrase of the code</param>
        internal SIPResponse(int statusCode, string reasonPhrase = null)
        {
            m_statusCode = statusCode;
            m_reasonPhrase = reasonPhrase ?? (s_reasons.TryGetValue(statusCode, out var reason) ? reason : string.Empty);
        }

        public int getStatusCode()
        {
            return m_statusCode;
        }

        protected override string StartLine()
        {
            return "SIP/2.0 " + m_statusCode + " " + m_reasonPhrase;
        }
    }

    /// <summary>The method names, as Method.X.</summary>
    public sealed class Method : global::Unigone.SipAPI.Sip.Method.SIPMethod
    {
        private Method()
        {
        }
    }
}
