// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sip.Message: a parsed SIP message and its address headers.
using System;
using System.Collections.Generic;
using System.Linq;
using Unigone.SipAPI.Sip.Header;

namespace Unigone.SipAPI.Sip.Message
{
    public class SIPMessage
    {
        private readonly List<KeyValuePair<string, string>> m_headers;

        public SIPMessage(List<KeyValuePair<string, string>> headers)
        {
            m_headers = headers;
        }

        public From getFrom()
        {
            string value = Find("From");
            return value == null ? null : new From(value);
        }

        /// <summary>The first (most recent) Diversion, or null.</summary>
        public Diversion getDiversion()
        {
            string value = Find("Diversion");
            return value == null ? null : new Diversion(value);
        }

        public Identity getIdentity()
        {
            string value = Find("Identity");
            return value == null ? null : new Identity(value);
        }

        public ReferredBy getReferBy()
        {
            string value = Find("Referred-By");
            return value == null ? null : new ReferredBy(value);
        }

        private string Find(string name)
        {
            return m_headers.Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();
        }
    }
}
