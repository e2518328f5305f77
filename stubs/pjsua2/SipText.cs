// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip:
// the text of the SIP messages the stand-in's stack exchanges (what rdata/tdata wholeMsg show), and the user part of a SIP URI.
using System;
using System.Text;

namespace pjsip
{
    /// <summary>
    /// Builds the message text from the call slot alone, so every Via, Contact and SDP line names
    /// 127.0.0.1. The audio port is 4000 plus twice the call id (call 3 gives 4006), and the offer
    /// always lists PCMU, PCMA and telephone-event. pjsua instead fills in its transport's address
    /// and its enabled codecs.
    /// </summary>
    internal static class SipText
    {
        /// <summary>The user of sip:user@host (also inside &lt;...&gt;, without parameters or password), or null.</summary>
        internal static string User(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return null;
            }

            string s = uri.Trim();
            int open = s.IndexOf('<');
            if (open >= 0)
            {
                int close = s.IndexOf('>', open);
                s = close > open ? s.Substring(open + 1, close - open - 1) : s.Substring(open + 1);
            }

            s = s.Substring(s.IndexOf(':') + 1);
            int at = s.IndexOf('@');
            if (at < 0)
            {
                return null;
            }

            s = s.Substring(0, at);
            int cut = s.IndexOfAny(new[] { ';', ':' });
            return cut < 0 ? s : s.Substring(0, cut);
        }

        /// <summary>The host of sip:[user@]host[:port][;params].</summary>
        internal static string Host(string uri)
        {
            string s = uri.Trim().Trim('<', '>');
            s = s.Substring(s.IndexOf(':') + 1);
            s = s.Substring(s.IndexOf('@') + 1);
            int cut = s.IndexOfAny(new[] { ';', ':', '>' });
            return cut < 0 ? s : s.Substring(0, cut);
        }

        internal static string Reason(int code)
        {
            switch (code)
            {
                case 100: return "Trying";
                case 180: return "Ringing";
                case 200: return "OK";
                case 404: return "Not Found";
                case 487: return "Request Terminated";
                case 603: return "Decline";
                default: return "Status " + code;
            }
        }

        internal static string Response(CallSlot call, int code, string method, uint port)
        {
            return Message("SIP/2.0 " + code + " " + Reason(code), call, method, port, "", "");
        }

        internal static string Request(CallSlot call, string method, uint port, string extraHeaders = "")
        {
            string body = "";
            if (method == "INVITE")
            {
                body = "v=0\r\no=- " + call.Id + " 1 IN IP4 127.0.0.1\r\ns=pjmedia\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\n" +
                       "m=audio " + (4000 + 2 * call.Id) + " RTP/AVP 0 8 101\r\na=rtpmap:0 PCMU/8000\r\na=rtpmap:8 PCMA/8000\r\n" +
                       "a=rtpmap:101 telephone-event/8000\r\na=sendrecv\r\n";
                extraHeaders = "Contact: <sip:" + User(call.CallerUri) + "@127.0.0.1:" + port + ";ob>\r\n" + extraHeaders;
            }

            return Message(method + " " + call.CalleeUri + " SIP/2.0", call, method, port, extraHeaders, body);
        }

        private static string Message(string startLine, CallSlot call, string method, uint port, string extraHeaders, string body)
        {
            var text = new StringBuilder();
            text.Append(startLine).Append("\r\n");
            text.Append("Via: SIP/2.0/UDP 127.0.0.1:").Append(port).Append(";rport;branch=z9hG4bK").Append(Guid.NewGuid().ToString("N")).Append("\r\n");
            text.Append("Max-Forwards: 70\r\n");
            text.Append("From: <").Append(call.CallerUri).Append(">;tag=").Append(call.CallerTag).Append("\r\n");
            text.Append("To: <").Append(call.CalleeUri).Append(">");
            if (method != "INVITE" || startLine.StartsWith("SIP/"))
            {
                text.Append(";tag=").Append(call.CalleeTag);
            }

            text.Append("\r\nCall-ID: ").Append(call.SipCallId).Append("\r\n");
            text.Append("CSeq: ").Append(method == "BYE" ? 2 : 1).Append(' ').Append(method).Append("\r\n");
            text.Append(extraHeaders);
            if (body.Length > 0)
            {
                text.Append("Content-Type: application/sdp\r\n");
            }

            text.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(body)).Append("\r\n\r\n").Append(body);
            return text.ToString();
        }
    }
}
