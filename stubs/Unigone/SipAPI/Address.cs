// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sip.Address: the URI of an address header.
using System;

namespace Unigone.SipAPI.Sip.Address
{
    public class Address
    {
        private readonly string m_uri;

        public Address(string uri)
        {
            m_uri = uri;
        }

        /// <summary>The user of a sip:, sips: or tel: URI (without user parameters or password), or null.</summary>
        public string getUser()
        {
            int colon = m_uri.IndexOf(':');
            if (colon < 0)
            {
                return null;
            }

            string scheme = m_uri.Substring(0, colon).ToLowerInvariant();
            string rest = m_uri.Substring(colon + 1);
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
    }
}
