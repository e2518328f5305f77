// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sip.Address: addresses ("Name" <uri>) and URIs (sip:user@host:port;params).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Unigone.SipAPI.Sip.Address
{
    public abstract class Address
    {
        private string m_displayName;
        private GenericURI m_uri;

        public GenericURI getURI()
        {
            return m_uri;
        }

        public void setURI(GenericURI uri)
        {
            m_uri = uri;
        }

        public string getDisplayName()
        {
            return m_displayName;
        }

        public void setDisplayName(string displayName)
        {
            m_displayName = displayName;
        }

        /// <summary>user@host:port of a SIP URI, else the URI's text.</summary>
        public string getUserAtHostPort()
        {
            return m_uri is SipURI sip ? sip.getUserAtHostPort() : m_uri?.ToString();
        }

        /// <summary>The user of a sip:, sips: or tel: URI (without user parameters or password), or null.</summary>
        public string getUser()
        {
            string uri = m_uri?.ToString() ?? string.Empty;
            int colon = uri.IndexOf(':');
            if (colon < 0)
            {
                return null;
            }

            string scheme = uri.Substring(0, colon).ToLowerInvariant();
            string rest = uri.Substring(colon + 1);
            if (scheme == "sip" || scheme == "sips")
            {
                int at = rest.IndexOf('@');
                if (at < 0)
                {
                    return null;
                }

                rest = rest.Substring(0, at);
            }
            else if (scheme != "tel")
            {
                return null;
            }

            int cut = rest.IndexOfAny(new[] { ';', ':' });
            return Uri.UnescapeDataString(cut < 0 ? rest : rest.Substring(0, cut));
        }

        public override string ToString()
        {
            return (m_displayName == null ? string.Empty : "\"" + m_displayName + "\" ") + "<" + m_uri + ">";
        }
    }

    public class SipAddress : Address
    {
    }

    /// <summary>A URI of any scheme, kept as its text.</summary>
    public class GenericURI
    {
        private readonly string m_text;

        public GenericURI(string text)
        {
            m_text = text;
        }

        protected GenericURI()
        {
        }

        /// <summary>A SipURI for sip: and sips:, else a GenericURI.</summary>
        internal static GenericURI Parse(string text)
        {
            string lower = text.ToLowerInvariant();
            return lower.StartsWith("sip:", StringComparison.Ordinal) || lower.StartsWith("sips:", StringComparison.Ordinal) ? SipURI.Parse(text) : new GenericURI(text);
        }

        public override string ToString()
        {
            return m_text;
        }
    }

    public class SipURI : GenericURI
    {
        private string m_scheme = "sip";
        private string m_user;
        private HostPort m_hostPort = new HostPort();
        private readonly Parameters m_parameters = new Parameters();
        private string m_headers;

        internal static new SipURI Parse(string text)
        {
            var uri = new SipURI();
            int colon = text.IndexOf(':');
            uri.m_scheme = text.Substring(0, colon);
            string rest = text.Substring(colon + 1);
            int question = rest.IndexOf('?');
            if (question >= 0)
            {
                uri.m_headers = rest.Substring(question + 1);
                rest = rest.Substring(0, question);
            }

            int at = rest.LastIndexOf('@');
            if (at >= 0)
            {
                uri.m_user = rest.Substring(0, at);
                rest = rest.Substring(at + 1);
            }

            int semicolon = rest.IndexOf(';');
            if (semicolon >= 0)
            {
                uri.m_parameters.Parse(rest.Substring(semicolon + 1));
                rest = rest.Substring(0, semicolon);
            }

            int portColon = rest.StartsWith("[", StringComparison.Ordinal) ? rest.IndexOf(':', rest.IndexOf(']') + 1) : rest.IndexOf(':');
            uri.m_hostPort.setHost(new Host(portColon < 0 ? rest : rest.Substring(0, portColon)));
            if (portColon >= 0)
            {
                uri.m_hostPort.setPort(int.Parse(rest.Substring(portColon + 1)));
            }

            return uri;
        }

        public void setUser(string user)
        {
            m_user = user;
        }

        public void setHost(string host)
        {
            m_hostPort.setHost(new Host(host));
        }

        public void setPort(int port)
        {
            m_hostPort.setPort(port);
        }

        public HostPort getHostPort()
        {
            return m_hostPort;
        }

        public void setHostPort(HostPort hostPort)
        {
            m_hostPort = hostPort;
        }

        public void setParameter(string name, string value)
        {
            m_parameters.Set(name, value);
        }

        public string getUserAtHostPort()
        {
            return (m_user == null ? string.Empty : m_user + "@") + m_hostPort;
        }

        public override string ToString()
        {
            return m_scheme + ":" + getUserAtHostPort() + m_parameters + (m_headers == null ? string.Empty : "?" + m_headers);
        }
    }

    public class HostPort
    {
        private Host m_host;
        private int m_port = -1;

        public Host getHost()
        {
            return m_host;
        }

        public void setHost(Host host)
        {
            m_host = host;
        }

        public void setPort(int port)
        {
            m_port = port;
        }

        public override string ToString()
        {
            return m_host + (m_port < 0 ? string.Empty : ":" + m_port);
        }
    }

    public class Host
    {
        private readonly string m_hostname;

        public Host(string hostname)
        {
            m_hostname = hostname;
        }

        public string getHostname()
        {
            return m_hostname;
        }

        /// <summary>An IPv6 address is written in brackets.</summary>
        public override string ToString()
        {
            return m_hostname.Contains(":") && !m_hostname.StartsWith("[", StringComparison.Ordinal) ? "[" + m_hostname + "]" : m_hostname;
        }
    }

    /// <summary>The ;name=value parameters of a URI or a header, in their order.</summary>
    internal class Parameters
    {
        private readonly List<KeyValuePair<string, string>> m_list = new List<KeyValuePair<string, string>>();

        public string Get(string name)
        {
            return m_list.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        public void Set(string name, string value)
        {
            int i = m_list.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                m_list.Add(new KeyValuePair<string, string>(name, value));
            }
            else
            {
                m_list[i] = new KeyValuePair<string, string>(name, value);
            }
        }

        public void CopyFrom(Parameters other)
        {
            m_list.Clear();
            m_list.AddRange(other.m_list);
        }

        /// <summary>Reads "a=1;b;c=2" (without the leading ';').</summary>
        public void Parse(string text)
        {
            foreach (string part in text.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                int equal = part.IndexOf('=');
                Set(equal < 0 ? part : part.Substring(0, equal).Trim(), equal < 0 ? null : part.Substring(equal + 1).Trim());
            }
        }

        public override string ToString()
        {
            return string.Concat(m_list.Select(p => ";" + p.Key + (p.Value == null ? string.Empty : "=" + p.Value)));
        }
    }
}
