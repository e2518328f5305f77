// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sdp.Parser: parses SDP text (RFC 4566) into a SessionDescription.
using System;
using Unigone.SipAPI.Sdp.Fields;

namespace Unigone.SipAPI.Sdp.Parser
{
    public class SDPParser
    {
        /// <exception cref="FormatException">a line is not "x=value" or does not fit its type</exception>
        public SessionDescription parse(string sdp)
        {
            var session = new SessionDescription();
            MediaDescription media = null;
            foreach (string raw in sdp.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0)
                {
                    continue;
                }

                if (line.Length < 2 || line[1] != '=')
                {
                    throw new FormatException("Not an SDP line: " + line);
                }

                SDPField field = SDPField.Create(line[0]);
                field.Decode(line.Substring(2));
                if (field is MediaField)
                {
                    media = new MediaDescription();
                    session.getMediaDescriptions(true).Add(media);
                }

                if (media == null)
                {
                    session.Append(field);
                }
                else
                {
                    media.Append(field);
                }
            }

            return session;
        }
    }
}
