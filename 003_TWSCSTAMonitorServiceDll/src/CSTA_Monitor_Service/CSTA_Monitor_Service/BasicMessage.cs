/*
 * Holds one message from a text protocol: header lines of the form Name: value, followed by an
 * optional body whose length comes from Content-Length. AddHeader is called first and records the
 * content type and length. AddBody then stores the raw body and, only for text/event-plain, also
 * splits it into URL-decoded name/value pairs. The helper properties and the reply checks read
 * these two dictionaries, and ToString rebuilds the accepted header lines followed by the raw
 * body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Telvirex.TWS.Server.CTI
{
    public class BasicMessage
    {
        /// <summary>
        /// Keyed by the exact text before the first colon; the first value seen for a name wins.
        /// </summary>
        Dictionary<string, string> Headers;
        int ContentLen;
        /// <summary>
        /// Holds only accepted header lines, so lines without a colon and repeated names are left
        /// out of ToString.
        /// </summary>
        StringBuilder frame;
        StringBuilder body;
        Dictionary<string, string> eventbody;
        string contentType;

        public string ContenType { get { return contentType; } }
        public int ContentLenght { get { return ContentLen; } }

        public BasicMessage()
        {
            Headers = new Dictionary<string, string>();
            eventbody = new Dictionary<string, string>();
            ContentLen = 0;
            body = new StringBuilder();
            frame = new StringBuilder();
        }

        public void AddHeader(string line)
        {
            // Splitting into at most two parts keeps colons inside the value, so "X: a:b" gives
            // name "X" and value "a:b". The name is not trimmed, so "Content-Type " would not
            // match the checks below.
            var s = line.Split(new[] { ':' }, 2);
            if ((s.Length == 2) && (!Headers.ContainsKey(s[0])))
            {
                this.Headers.Add(s[0], s[1].Trim());
                if (s[0] == "Content-Type")
                {
                    this.contentType = s[1].Trim();
                }
                if (s[0] == "Content-Length")
                {
                    // Convert.ToInt32 throws FormatException for a non-numeric length.
                    // MessageParser uses this value to decide how much body to wait for.
                    this.ContentLen = Convert.ToInt32(s[1]);
                }
                this.frame.AppendLine(line);
            }
        }

        public void AddBody(string frame)
        {
            body.Append(frame);
            var l = frame.Split('\n');
            foreach (var item in l)
            {
                if (ContenType == "text/event-plain")
                {
                    // Unlike AddHeader, this splits on every colon, so a line whose value itself
                    // contains a colon gives more than two parts and is skipped.
                    var s = item.Split(':');
                    if ((s.Length == 2) && (!eventbody.ContainsKey(s[0])))
                    {
                        // Values are percent-decoded, so "sofia%2Finternal" becomes
                        // "sofia/internal"; the first value for a name is kept.
                        this.eventbody.Add(s[0], Uri.UnescapeDataString(s[1].Trim()));
                    }
                }
            }
        }

        public string GetEventheader(string h)
        {
            if (eventbody.ContainsKey(h))
                {
                return this.eventbody[h];
            }
            // A missing name gives an empty string rather than null, so none of the helper
            // properties below return null.
            return string.Empty;
        }

        #region helper properties

        public string Device
        {
            get
            {
                string chName = GetEventheader("Channel");
                if (!string.IsNullOrWhiteSpace(chName))
                {
                    var data = chName.Split('/');
                    // For "sofia/internal/1001@pbx" the third part, "1001@pbx", is returned. With
                    // fewer than three parts the last part is returned, so "a/b" gives "b" and a
                    // name without a slash comes back whole.
                    return data.Length > 2 ? data[2] : data[data.Length - 1];
                }
                return chName;
            }
        }

        public string ChannelCallState
        {
            get                
            {
                return GetEventheader("Channel-Call-State");
            }

        }

        public string ChanneName
        {
            get
            {
                return GetEventheader("Channel");
            }

        }

        public string UniqueID
        {
            get
            {
                return GetEventheader("Unique-ID");
            }

        }

        public string CallDirection
        {
            get
            {
                return GetEventheader("Call-Direction");
            }
        }

        public string ChannelCallUUID
        {
            get
            {
                return GetEventheader("Channel-Call-UUID");
            }

        }

        public string CallerDirection
        {
            get
            {
                return GetEventheader("Caller-Direction");
            }

        }

        public string CallerCallerIDName
        {
            get
            {
                return GetEventheader("Caller-Caller-ID-Name");
            }

        }

        public string CallerCallerIDNumber
        {
            get
            {
                return GetEventheader("Caller-Caller-ID-Number");
            }

        }

        public string CallerCalleeIDName
        {
            get
            {
                return GetEventheader("Caller-Callee-ID-Name");
            }

        }

        public string CallerCalleeIDNumber
        {
            get
            {
                return GetEventheader("Caller-Callee-ID-Number");
            }

        }

        public string CallerDestinationNumber
        {
            get
            {
                return GetEventheader("Caller-Destination-Number");
            }

        }
        #endregion

        public bool isAuthRequest()
        {
            bool r = false;
            if ((Headers.ContainsKey("Content-Type")) && (Headers["Content-Type"] == "auth/request"))
                r = true;
            return r;
        }

        public bool isCommandReply()
        {
            bool r = false;
            if ((Headers.ContainsKey("Content-Type")) && (Headers["Content-Type"] == "command/reply"))
                r = true;
            return r;
        }

        public bool idOk()
        {
            bool r = false;
            // Requires a Reply-Text header, because the dictionary indexer throws
            // KeyNotFoundException when the key is absent; "+OK" may appear anywhere in the text.
            if (Headers["Reply-Text"].IndexOf("+OK")>=0)
                r = true;
            return r;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(frame.ToString());
            sb.AppendLine(body.ToString());
            return sb.ToString();
        }
    }
}
