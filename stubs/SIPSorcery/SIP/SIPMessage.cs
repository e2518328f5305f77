// Stand-in for the SIPSorcery library (namespace SIPSorcery.SIP): SIP requests and responses, their text form and
// their parsing from the text received by the transport.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace SIPSorcery.SIP
{
    public class SIPRequest
    {
        internal SIPRequest(SIPMethodsEnum method, SIPURI uri)
            : this(method.ToString(), uri)
        {
        }

        internal SIPRequest(string methodName, SIPURI uri)
        {
            MethodName = methodName;
            Method = methodName.All(char.IsLetter) && Enum.TryParse(methodName, false, out SIPMethodsEnum method) ? method : SIPMethodsEnum.UNKNOWN;
            URI = uri;
        }

        public SIPMethodsEnum Method { get; }

        internal string MethodName { get; }

        public SIPURI URI { get; set; }

        public SIPHeader Header { get; set; } = new SIPHeader();

        public string Body { get; set; }

        /// <summary>For a received request the end point it came from; for a request to send, where it goes (when set).</summary>
        internal IPEndPoint RemoteEndPoint { get; set; }

        /// <summary>A new request with its own Via (new branch, address filled in by the transport), Call-ID and CSeq.</summary>
        internal static SIPRequest Create(SIPMethodsEnum method, SIPURI uri, SIPFromHeader from, SIPToHeader to, string callId, int cseq)
        {
            var request = new SIPRequest(method, uri);
            request.Header.Vias.Add(NewVia());
            request.Header.From = from;
            request.Header.To = to;
            request.Header.CallId = callId;
            request.Header.CSeq = cseq;
            request.Header.CSeqMethod = method.ToString();
            return request;
        }

        internal static string NewVia()
        {
            return "SIP/2.0/UDP " + SIPContactHeader.UnknownHost + ";rport;branch=z9hG4bK" + CallProperties.NewId();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(MethodName).Append(' ').Append(URI).Append(" SIP/2.0\r\n");
            Header.Write(sb, true, Body);
            sb.Append(Body);
            return sb.ToString();
        }
    }

    public class SIPResponse
    {
        internal SIPResponse(int statusCode, string reasonPhrase)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
        }

        public int StatusCode { get; }

        public string ReasonPhrase { get; }

        internal SIPHeader Header { get; set; } = new SIPHeader();

        internal string Body { get; set; }

        /// <summary>For a received response the end point it came from; for a response to send, the request's source.</summary>
        internal IPEndPoint RemoteEndPoint { get; set; }

        /// <summary>The response to a request, sent back to where the request came from: its Vias, From, To, Call-ID and
        /// CSeq; outside a dialogue (no To tag) a final response gets a new To tag. reasonPhrase null: the standard one.</summary>
        public static SIPResponse GetResponse(SIPRequest sipRequest, SIPResponseStatusCodesEnum responseCode, string reasonPhrase)
        {
            int code = (int)responseCode;
            var response = new SIPResponse(code, reasonPhrase ?? GetReasonPhrase(code));
            SIPHeader header = sipRequest.Header.Copy();
            header.Contact = new List<SIPContactHeader>();
            header.UnknownHeaders = new List<string>();
            header.Expires = -1;
            header.ReferTo = null;
            header.Supported = null;
            header.ContentType = null;
            if (header.To != null && header.To.ToTag == null && code > 100)
            {
                header.To.ToTag = CallProperties.NewId();
            }

            response.Header = header;
            response.RemoteEndPoint = sipRequest.RemoteEndPoint;
            return response;
        }

        private static string GetReasonPhrase(int code)
        {
            switch (code)
            {
                case 100: return "Trying";
                case 180: return "Ringing";
                case 200: return "OK";
                case 302: return "Moved Temporarily";
                case 405: return "Method Not Allowed";
                case 486: return "Busy Here";
                case 487: return "Request Terminated";
                default: return ((SIPResponseStatusCodesEnum)code).ToString();
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("SIP/2.0 ").Append(StatusCode).Append(' ').Append(ReasonPhrase).Append("\r\n");
            Header.Write(sb, false, Body);
            sb.Append(Body);
            return sb.ToString();
        }

        internal bool IsFinal => StatusCode >= 200;

        internal bool IsSuccess => StatusCode >= 200 && StatusCode < 300;
    }

    /// <summary>Reads the text of one SIP message (one UDP datagram) into a SIPRequest or SIPResponse.</summary>
    internal static class SIPMessageParser
    {
        /// <summary>The request or response, or null when the text is not a SIP message.</summary>
        internal static object Parse(string text, IPEndPoint remoteEndPoint)
        {
            int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            int bodyStart = split + 4;
            if (split < 0)
            {
                split = text.IndexOf("\n\n", StringComparison.Ordinal);
                bodyStart = split + 2;
            }

            string head = split < 0 ? text : text.Substring(0, split);
            string body = split < 0 ? "" : text.Substring(bodyStart);
            List<string> lines = new List<string>();
            foreach (string raw in head.Replace("\r\n", "\n").Split('\n'))
            {
                if ((raw.StartsWith(" ") || raw.StartsWith("\t")) && lines.Count > 0)
                {
                    lines[lines.Count - 1] += " " + raw.Trim();
                }
                else if (raw.Length > 0)
                {
                    lines.Add(raw);
                }
            }

            if (lines.Count == 0)
            {
                return null;
            }

            string[] start = lines[0].Split(new[] { ' ' }, 3);
            if (start.Length < 3)
            {
                return null;
            }

            SIPHeader header = SIPHeader.Parse(lines.Skip(1));
            if (start[0].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
            {
                return new SIPResponse(int.Parse(start[1]), start[2])
                {
                    Header = header,
                    Body = body,
                    RemoteEndPoint = remoteEndPoint,
                };
            }

            if (!start[2].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return new SIPRequest(start[0].ToUpperInvariant(), SIPURI.ParseSIPURIRelaxed(start[1]))
            {
                Header = header,
                Body = body,
                RemoteEndPoint = remoteEndPoint,
            };
        }
    }

    /// <summary>New tags, branches and Call-IDs.</summary>
    internal static class CallProperties
    {
        internal static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }
    }
}
