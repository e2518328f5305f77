/*
 * Declares a callback type whose single parameter is a module command response.
 */
using Telvirex.TWS.Server.SocketsEx;
using PlugIn;

namespace Telvirex.TWS.Server.SIP
{
	public delegate void OnCommandEventDelegate(ModuleCommandResp cmd);
}
