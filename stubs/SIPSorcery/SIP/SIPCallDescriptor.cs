// Stand-in for the SIPSorcery library (namespace SIPSorcery.SIP): what an outgoing call is made with (SIPUserAgent.Call).
using System.Collections.Generic;

namespace SIPSorcery.SIP
{
    public class SIPCallDescriptor
    {
        /// <summary>username: the user of the Contact; authUsername / password: the digest credentials when the INVITE is
        /// challenged (username when authUsername is null); to, from: the To and From headers; uri: where the INVITE goes
        /// (its Request-URI); outboundProxy: host[:port] to send it to instead; customHeaders: "Name: value" lines;
        /// contentType / content: the body (the media session's offer when content is null); callId: null for a new one.</summary>
        public SIPCallDescriptor(
            string username,
            string authUsername,
            string to,
            string from,
            string uri,
            string outboundProxy,
            List<string> customHeaders,
            string password,
            SIPCallDirection callDirection,
            string contentType,
            string content,
            string callId)
        {
            Username = username;
            AuthUsername = authUsername;
            To = to;
            From = from;
            Uri = uri;
            OutboundProxy = outboundProxy;
            CustomHeaders = customHeaders ?? new List<string>();
            Password = password;
            CallDirection = callDirection;
            ContentType = contentType;
            Content = content;
            CallId = callId;
        }

        internal string Username { get; }

        internal string AuthUsername { get; }

        internal string To { get; }

        internal string From { get; }

        public string Uri { get; }

        internal string OutboundProxy { get; }

        internal List<string> CustomHeaders { get; }

        internal string Password { get; }

        internal SIPCallDirection CallDirection { get; }

        internal string ContentType { get; }

        internal string Content { get; }

        internal string CallId { get; }
    }
}
