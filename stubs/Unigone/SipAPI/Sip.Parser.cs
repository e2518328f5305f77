// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Sip.Parser: parses SIP text (a string, a datagram or the next message of a stream) into SIPRequest / SIPResponse.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unigone.SipAPI.Sip.Address;
using Unigone.SipAPI.Sip.Header;
using Unigone.SipAPI.Sip.Message;

namespace Unigone.SipAPI.Sip.Parser
{
    /// <summary>Told of a header that does not parse; when one is set, the header is kept as text instead of failing the message.</summary>
    public interface SIPParserExceptionListener
    {
        void handleException(Exception ex, SIPMessage sipMessage, Type headerClass, string headerText, string messageText);
    }

    /// <summary>Told the text of each message parsed.</summary>
    public interface SIPParserTraceListener
    {
        void handleTrace(string messageText);
    }

    public class SIPParser
    {
        private static readonly Dictionary<string, string> s_compactNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "b", "Referred-By" }, { "c", "Content-Type" }, { "f", "From" }, { "i", "Call-ID" }, { "l", "Content-Length" },
            { "m", "Contact" }, { "r", "Refer-To" }, { "t", "To" }, { "v", "Via" }
        };

        private int m_bufferCapacity = 65536;
        private int m_inputBufferCapacity = 4096;
        private byte[] m_pending = new byte[0];
        private SIPParserExceptionListener m_exceptionListener;
        private SIPParserTraceListener m_traceListener;

        /// <summary>The largest message (head and body) that parse(Stream) accepts.</summary>
        public void setBufferCapacity(int capacity)
        {
            m_bufferCapacity = capacity;
        }

        /// <summary>How many bytes parse(Stream) asks the stream for at a time.</summary>
        public void setInputBufferCapacity(int capacity)
        {
            m_inputBufferCapacity = capacity;
        }

        public void setExceptionListener(SIPParserExceptionListener listener)
        {
            m_exceptionListener = listener;
        }

        public void setExceptionListener(SIPParserTraceListener listener)
        {
            m_traceListener = listener;
        }

        /// <exception cref="FormatException">the text is not a SIP request or response</exception>
        public SIPMessage parse(string message)
        {
            return parse(Encoding.UTF8.GetBytes(message));
        }

        /// <summary>One whole message, e.g. a datagram; the body is what follows the head, cut at Content-Length.</summary>
        /// <exception cref="FormatException">the data is not a SIP request or response</exception>
        public SIPMessage parse(byte[] data)
        {
            int start = SkipLineEnds(data, 0);
            int headEnd = HeadEnd(data, start, out int bodyStart);
            if (headEnd < 0)
            {
                headEnd = bodyStart = data.Length;
            }

            SIPMessage message = ParseHead(data, start, headEnd, out int contentLength);
            int length = Math.Min(contentLength < 0 ? data.Length - bodyStart : contentLength, data.Length - bodyStart);
            message.setRawContent(data.Skip(bodyStart).Take(length).ToArray());
            Trace(data, start, bodyStart + length);
            return message;
        }

        /// <summary>Reads the next message of a stream (a TCP connection): its head, then Content-Length bytes of body.</summary>
        /// <exception cref="IOException">the stream ended</exception>
        /// <exception cref="FormatException">the data is not a SIP message, or is larger than the buffer capacity</exception>
        public SIPMessage parse(Stream stream)
        {
            int headEnd, bodyStart;
            while (true)
            {
                m_pending = m_pending.Skip(SkipLineEnds(m_pending, 0)).ToArray();
                headEnd = HeadEnd(m_pending, 0, out bodyStart);
                if (headEnd >= 0)
                {
                    break;
                }

                Read(stream);
            }

            SIPMessage message = ParseHead(m_pending, 0, headEnd, out int contentLength);
            int end = bodyStart + Math.Max(contentLength, 0);
            while (m_pending.Length < end)
            {
                Read(stream);
            }

            message.setRawContent(m_pending.Skip(bodyStart).Take(end - bodyStart).ToArray());
            Trace(m_pending, 0, end);
            m_pending = m_pending.Skip(end).ToArray();
            return message;
        }

        private void Read(Stream stream)
        {
            if (m_pending.Length >= m_bufferCapacity)
            {
                throw new FormatException("SIP message larger than " + m_bufferCapacity + " bytes");
            }

            var buffer = new byte[m_inputBufferCapacity];
            int read = stream.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                throw new IOException("The SIP stream ended");
            }

            m_pending = m_pending.Concat(buffer.Take(read)).ToArray();
        }

        private void Trace(byte[] data, int start, int end)
        {
            m_traceListener?.handleTrace(Encoding.UTF8.GetString(data, start, end - start));
        }

        /// <summary>Skips the CRLFs sent between messages (keep-alives).</summary>
        private static int SkipLineEnds(byte[] data, int start)
        {
            while (start < data.Length && (data[start] == '\r' || data[start] == '\n'))
            {
                start++;
            }

            return start;
        }

        /// <summary>The end of the head (the first empty line), or -1.</summary>
        private static int HeadEnd(byte[] data, int start, out int bodyStart)
        {
            for (int i = start; i < data.Length - 1; i++)
            {
                if (data[i] == '\n' && data[i + 1] == '\n')
                {
                    bodyStart = i + 2;
                    return i;
                }

                if (data[i] == '\n' && data[i + 1] == '\r' && i + 2 < data.Length && data[i + 2] == '\n')
                {
                    bodyStart = i + 3;
                    return i;
                }
            }

            bodyStart = -1;
            return -1;
        }

        /// <param name="contentLength">the Content-Length header's value, or -1 without one</param>
        private SIPMessage ParseHead(byte[] data, int start, int end, out int contentLength)
        {
            string text = Encoding.UTF8.GetString(data, start, end - start);
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            string startLine = lines[0].Trim();
            string[] parts = startLine.Split(new[] { ' ' }, 3);
            SIPMessage message;
            if (startLine.StartsWith("SIP/2.0 ", StringComparison.Ordinal))
            {
                message = new SIPResponse(int.Parse(parts[1]), parts.Length > 2 ? parts[2] : string.Empty);
            }
            else if (startLine.EndsWith(" SIP/2.0", StringComparison.Ordinal) && parts.Length == 3)
            {
                var request = new SIPRequest();
                request.setMethod(parts[0]);
                request.setRequestURI(GenericURI.Parse(parts[1]));
                message = request;
            }
            else
            {
                throw new FormatException("Not a SIP message: " + startLine);
            }

            var fields = new List<KeyValuePair<string, string>>();
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && fields.Count > 0)
                {
                    // a folded line continues the header before it
                    var last = fields[fields.Count - 1];
                    fields[fields.Count - 1] = new KeyValuePair<string, string>(last.Key, last.Value + " " + line.Trim());
                    continue;
                }

                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    throw new FormatException("Not a SIP header: " + line);
                }

                string name = line.Substring(0, colon).Trim();
                fields.Add(new KeyValuePair<string, string>(s_compactNames.TryGetValue(name, out var longName) ? longName : name, line.Substring(colon + 1).Trim()));
            }

            contentLength = -1;
            foreach (var field in fields)
            {
                if (field.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    contentLength = int.Parse(field.Value);
                    continue;
                }

                IEnumerable<string> values = SIPHeader.IsList(field.Key) ? AddressParametersHeader.SplitList(field.Value) : new[] { field.Value };
                foreach (string value in values)
                {
                    message.AppendHeader(Decode(field.Key, value, message, text));
                }
            }

            return message;
        }

        private SIPHeader Decode(string name, string value, SIPMessage message, string messageText)
        {
            SIPHeader header = SIPHeader.Create(name);
            try
            {
                header.Decode(value);
                return header;
            }
            catch (Exception ex) when (m_exceptionListener != null && (ex is FormatException || ex is OverflowException))
            {
                m_exceptionListener.handleException(ex, message, header.GetType(), name + ": " + value, messageText);
                return new SIPHeader(name, value);
            }
        }
    }
}
