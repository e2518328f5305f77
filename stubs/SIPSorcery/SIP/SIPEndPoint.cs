// Stand-in for the SIPSorcery library (namespace SIPSorcery.SIP): a SIP end point (protocol, address, port) as the
// transport reports it in its trace events.
using System.Net;

namespace SIPSorcery.SIP
{
    public class SIPEndPoint
    {
        internal SIPEndPoint(IPEndPoint endPoint)
        {
            EndPoint = endPoint;
        }

        internal IPEndPoint EndPoint { get; }

        public override string ToString()
        {
            return "udp:" + EndPoint;
        }
    }
}
