// Stand-in for the SIPSorcery library (namespace SIPSorcery.Sys): a range of UDP ports handed out in turn for RTP.
using System;

namespace SIPSorcery.Sys
{
    public class PortRange
    {
        private readonly int m_start;
        private readonly int m_end;
        private readonly object m_sync = new object();
        private int m_next;

        /// <summary>Even ports from start to end (RTP takes even ports); shuffle: the first one handed out is picked at
        /// random in the range, so that two ranges over the same ports do not start on the same one.</summary>
        public PortRange(int start, int end, bool shuffle)
        {
            m_start = start + start % 2;
            m_end = end;
            m_next = shuffle ? m_start + 2 * new Random(Guid.NewGuid().GetHashCode()).Next((m_end - m_start) / 2 + 1) : m_start;
        }

        /// <summary>The next port of the range, going round to the start after the end.</summary>
        public int GetNextPort()
        {
            lock (m_sync)
            {
                int port = m_next;
                m_next = m_next + 2 > m_end ? m_start : m_next + 2;
                return port;
            }
        }
    }
}
