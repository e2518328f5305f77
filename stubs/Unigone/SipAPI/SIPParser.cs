// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sip.Parser: parses the text of a SIP message: its start line and headers.
using System;
using System.Collections.Generic;
using Unigone.SipAPI.Sip.Message;

namespace Unigone.SipAPI.Sip.Parser
{
    public class SIPParser
    {
        private static readonly Dictionary<string, string> s_compactNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "b", "Referred-By" }, { "c", "Content-Type" }, { "f", "From" }, { "i", "Call-ID" }, { "l", "Content-Length" },
            { "m", "Contact" }, { "r", "Refer-To" }, { "t", "To" }, { "v", "Via" }
        };

        /// <exception cref="FormatException">the text is not a SIP request or response</exception>
        public SIPMessage parse(string message)
        {
            string text = message.Replace("\r\n", "\n");
            int headEnd = text.IndexOf("\n\n", StringComparison.Ordinal);
            string[] lines = (headEnd < 0 ? text : text.Substring(0, headEnd)).Split('\n');
            string startLine = lines[0].Trim();
            if (!startLine.StartsWith("SIP/2.0 ", StringComparison.Ordinal) && !startLine.EndsWith(" SIP/2.0", StringComparison.Ordinal))
            {
                throw new FormatException("Not a SIP message: " + startLine);
            }

            var headers = new List<KeyValuePair<string, string>>();
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && headers.Count > 0)
                {
                    // a folded line continues the header before it
                    var last = headers[headers.Count - 1];
                    headers[headers.Count - 1] = new KeyValuePair<string, string>(last.Key, last.Value + " " + line.Trim());
                    continue;
                }

                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    throw new FormatException("Not a SIP header: " + line);
                }

                string name = line.Substring(0, colon).Trim();
                headers.Add(new KeyValuePair<string, string>(s_compactNames.TryGetValue(name, out var longName) ? longName : name, line.Substring(colon + 1).Trim()));
            }

            return new SIPMessage(headers);
        }
    }
}
