/*
 * Declares a monitor-namespace handler with the same signature as the SIP event handler.
 */
using Telvirex.TWS.Server.SocketsEx;

namespace Telvirex.TWS.Server.SIPMonitor
{
	public delegate void OnEventServerHandler(ISocketConnection conn, string eventMessage);
}
