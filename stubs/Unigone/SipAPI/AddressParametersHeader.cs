// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sip.Header: a header whose value is an address with parameters ("Name" <sip:user@host>;tag=...).
using SipAddress = Unigone.SipAPI.Sip.Address.Address;

namespace Unigone.SipAPI.Sip.Header
{
    public abstract class AddressParametersHeader
    {
        private readonly SipAddress m_address;

        /// <param name="value">the header's value; of several comma-separated values the first is taken</param>
        protected AddressParametersHeader(string value)
        {
            string first = FirstValue(value).Trim();
            int open = IndexOutsideQuotes(first, '<');
            string uri;
            if (open >= 0)
            {
                int close = first.IndexOf('>', open);
                uri = close > open ? first.Substring(open + 1, close - open - 1) : first.Substring(open + 1);
            }
            else
            {
                int semicolon = first.IndexOf(';');
                uri = semicolon < 0 ? first : first.Substring(0, semicolon);
            }

            m_address = new SipAddress(uri.Trim());
        }

        public SipAddress getAddress()
        {
            return m_address;
        }

        private static string FirstValue(string value)
        {
            bool quoted = false;
            int angle = 0;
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
                    return value.Substring(0, i);
                }
            }

            return value;
        }

        private static int IndexOutsideQuotes(string value, char wanted)
        {
            bool quoted = false;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && value[i] == wanted)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
