// Stand-in for the SIPSorcery library (namespace SIPSorcery.SIP): the headers of a SIP request or response (SIPHeader)
// and its From, To and Contact headers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP
{
    public class SIPHeader
    {
        /// <summary>Via values, top first.</summary>
        internal List<string> Vias { get; set; } = new List<string>();

        public SIPFromHeader From { get; set; }

        public SIPToHeader To { get; set; }

        public string CallId { get; set; }

        internal int CSeq { get; set; }

        /// <summary>
        /// This stub holds the CSeq method as a plain string. SIPSorcery holds it as a
        /// SIPMethodsEnum.
        /// </summary>
        internal string CSeqMethod { get; set; }

        public List<SIPContactHeader> Contact { get; set; } = new List<SIPContactHeader>();

        /// <summary>Expires header, -1 when absent.</summary>
        internal int Expires { get; set; } = -1;

        public string ReferTo { get; set; }

        public string Supported { get; set; }

        internal string ContentType { get; set; }

        /// <summary>Every other header, as whole "Name: value" lines.</summary>
        public List<string> UnknownHeaders { get; set; } = new List<string>();

        /// <summary>The branch parameter of the top Via: it ties a request to its responses.</summary>
        internal string Branch
        {
            get
            {
                Match m = Regex.Match(Vias.FirstOrDefault() ?? "", @";\s*branch=([^;,\s]+)", RegexOptions.IgnoreCase);
                return m.Success ? m.Groups[1].Value : "";
            }
        }

        /// <summary>The value of an unknown header (first of that name), or null.</summary>
        internal string GetUnknownHeaderValue(string name)
        {
            foreach (string line in UnknownHeaders)
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(colon + 1).Trim();
                }
            }

            return null;
        }

        internal SIPHeader Copy()
        {
            var copy = (SIPHeader)MemberwiseClone();
            copy.Vias = new List<string>(Vias);
            copy.From = From == null ? null : new SIPFromHeader(From.FromName, From.FromURI, From.FromTag);
            copy.To = To == null ? null : new SIPToHeader(To.ToName, To.ToURI, To.ToTag);
            copy.Contact = new List<SIPContactHeader>(Contact ?? new List<SIPContactHeader>());
            copy.UnknownHeaders = new List<string>(UnknownHeaders ?? new List<string>());
            return copy;
        }

        internal void Write(StringBuilder sb, bool isRequest, string body)
        {
            foreach (string via in Vias)
            {
                sb.Append("Via: ").Append(via).Append("\r\n");
            }

            sb.Append("From: ").Append(From).Append("\r\n");
            sb.Append("To: ").Append(To).Append("\r\n");
            sb.Append("Call-ID: ").Append(CallId).Append("\r\n");
            sb.Append("CSeq: ").Append(CSeq).Append(' ').Append(CSeqMethod).Append("\r\n");
            foreach (SIPContactHeader contact in Contact ?? new List<SIPContactHeader>())
            {
                sb.Append("Contact: ").Append(contact).Append("\r\n");
            }

            if (isRequest)
            {
                // This stub always writes a fixed Max-Forwards of 70 on requests. SIPSorcery
                // instead writes the header's MaxForwards value, which starts at 70 but can be
                // changed.
                sb.Append("Max-Forwards: 70\r\n");
            }

            if (Expires >= 0)
            {
                sb.Append("Expires: ").Append(Expires).Append("\r\n");
            }

            if (ReferTo != null)
            {
                sb.Append("Refer-To: ").Append(ReferTo).Append("\r\n");
            }

            if (Supported != null)
            {
                sb.Append("Supported: ").Append(Supported).Append("\r\n");
            }

            foreach (string line in UnknownHeaders ?? new List<string>())
            {
                sb.Append(line).Append("\r\n");
            }

            if (!string.IsNullOrEmpty(body) && ContentType != null)
            {
                sb.Append("Content-Type: ").Append(ContentType).Append("\r\n");
            }

            sb.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(body ?? "")).Append("\r\n\r\n");
        }

        /// <summary>Fills the header from "Name: value" lines (folded lines already joined).</summary>
        internal static SIPHeader Parse(IEnumerable<string> lines)
        {
            var header = new SIPHeader();
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }

                string name = line.Substring(0, colon).Trim().ToLowerInvariant();
                string value = line.Substring(colon + 1).Trim();
                switch (name)
                {
                    case "via":
                    case "v":
                        header.Vias.AddRange(SplitList(value));
                        break;
                    case "from":
                    case "f":
                        ParseNameAddr(value, out string fromName, out SIPURI fromUri, out string fromTag, out _);
                        header.From = new SIPFromHeader(fromName, fromUri, fromTag);
                        break;
                    case "to":
                    case "t":
                        ParseNameAddr(value, out string toName, out SIPURI toUri, out string toTag, out _);
                        header.To = new SIPToHeader(toName, toUri, toTag);
                        break;
                    case "call-id":
                    case "i":
                        header.CallId = value;
                        break;
                    case "cseq":
                        string[] cseq = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        header.CSeq = int.Parse(cseq[0]);
                        header.CSeqMethod = cseq.Length > 1 ? cseq[1] : "";
                        break;
                    case "contact":
                    case "m":
                        foreach (string item in SplitList(value).Where(c => c != "*"))
                        {
                            header.Contact.Add(SIPContactHeader.Parse(item));
                        }

                        break;
                    case "expires":
                        header.Expires = int.TryParse(value, out int expires) ? expires : -1;
                        break;
                    case "refer-to":
                    case "r":
                        header.ReferTo = value;
                        break;
                    case "supported":
                    case "k":
                        header.Supported = value;
                        break;
                    case "content-type":
                    case "c":
                        header.ContentType = value;
                        break;
                    case "content-length":
                    case "l":
                    // This stub drops Content-Length and Max-Forwards when parsing; Write
                    // recomputes Content-Length from the body. SIPSorcery keeps both values in the
                    // header's ContentLength and MaxForwards.
                    case "max-forwards":
                        break;
                    default:
                        // In this stub, every other header, including Route, Record-Route, Allow
                        // and User-Agent, ends up here as a raw line. SIPSorcery parses those into
                        // their own header properties.
                        header.UnknownHeaders.Add(line.Substring(0, colon).Trim() + ": " + value);
                        break;
                }
            }

            return header;
        }

        /// <summary>Splits a comma-separated header value, leaving commas inside &lt;&gt; and quotes alone.</summary>
        internal static List<string> SplitList(string value)
        {
            var items = new List<string>();
            bool quoted = false;
            int angle = 0, start = 0;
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
                    items.Add(value.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }

            items.Add(value.Substring(start).Trim());
            return items.Where(s => s.Length > 0).ToList();
        }

        /// <summary>Reads ["name"] &lt;uri&gt;;params or uri;params; tag is the tag parameter, parameters all header parameters.</summary>
        internal static void ParseNameAddr(string value, out string name, out SIPURI uri, out string tag, out string parameters)
        {
            name = null;
            string uriText;
            int lt = value.IndexOf('<');
            int gt = value.IndexOf('>', lt + 1);
            if (lt >= 0 && gt > lt)
            {
                name = value.Substring(0, lt).Trim().Trim('"');
                name = name.Length == 0 ? null : name;
                uriText = value.Substring(lt + 1, gt - lt - 1);
                parameters = value.Substring(gt + 1).Trim();
            }
            else
            {
                int semi = value.IndexOf(';');
                uriText = semi < 0 ? value : value.Substring(0, semi);
                parameters = semi < 0 ? "" : value.Substring(semi);
            }

            uri = SIPURI.ParseSIPURIRelaxed(uriText);
            Match m = Regex.Match(parameters, @";\s*tag=([^;\s]+)", RegexOptions.IgnoreCase);
            tag = m.Success ? m.Groups[1].Value : null;
        }

        internal static string FormatNameAddr(string name, SIPURI uri, string tag)
        {
            return (name != null ? "\"" + name + "\" " : "") + "<" + uri + ">" + (tag != null ? ";tag=" + tag : "");
        }
    }

    public class SIPFromHeader
    {
        internal SIPFromHeader(string name, SIPURI uri, string tag)
        {
            FromName = name;
            FromURI = uri;
            FromTag = tag;
        }

        internal string FromName { get; }

        public SIPURI FromURI { get; }

        public string FromTag { get; internal set; }

        public override string ToString()
        {
            return SIPHeader.FormatNameAddr(FromName, FromURI, FromTag);
        }
    }

    public class SIPToHeader
    {
        internal SIPToHeader(string name, SIPURI uri, string tag)
        {
            ToName = name;
            ToURI = uri;
            ToTag = tag;
        }

        internal string ToName { get; }

        public SIPURI ToURI { get; }

        public string ToTag { get; internal set; }

        public override string ToString()
        {
            return SIPHeader.FormatNameAddr(ToName, ToURI, ToTag);
        }
    }

    public class SIPContactHeader
    {
        /// <summary>Host of a contact the transport fills with its own address and port when it sends the message.</summary>
        internal const string UnknownHost = "0.0.0.0:0";

        internal SIPContactHeader(SIPURI contactURI, string parameters)
        {
            ContactURI = contactURI;
            Parameters = parameters ?? "";
        }

        internal SIPURI ContactURI { get; }

        /// <summary>Header parameters after the URI (";expires=60").</summary>
        internal string Parameters { get; }

        /// <summary>The expires parameter, -1 when absent.</summary>
        internal int Expires
        {
            get
            {
                Match m = Regex.Match(Parameters, @";\s*expires=(\d+)", RegexOptions.IgnoreCase);
                return m.Success ? int.Parse(m.Groups[1].Value) : -1;
            }
        }

        /// <summary>A contact with no address yet (sip:0.0.0.0:0): the transport puts its own in when it sends.</summary>
        public static SIPContactHeader GetDefaultSIPContactHeader(SIPSchemesEnum scheme)
        {
            return new SIPContactHeader(new SIPURI(scheme, null, UnknownHost, null), null);
        }

        internal static SIPContactHeader Parse(string value)
        {
            SIPHeader.ParseNameAddr(value, out _, out SIPURI uri, out _, out string parameters);
            return new SIPContactHeader(uri, parameters);
        }

        public override string ToString()
        {
            return "<" + ContactURI + ">" + Parameters;
        }
    }
}
