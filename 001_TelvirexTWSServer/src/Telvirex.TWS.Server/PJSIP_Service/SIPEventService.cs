/*
 * Declares a callback type taking a socket connection and an event message string.
 */
using Telvirex.TWS.Server.SocketsEx;

namespace Telvirex.TWS.Server.SIP
{
	public delegate void OnEventServerHandler(ISocketConnection conn, string eventMessage);
}
