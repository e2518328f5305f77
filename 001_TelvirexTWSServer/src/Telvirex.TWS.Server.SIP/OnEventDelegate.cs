using Telvirex.TWS.Server.SocketsEx;

namespace Telvirex.TWS.Server.SIP
{
    /// <summary>A JSON command came on a socket of the PJSIP service (the form of PJSIPService.OnEventDelegateMethod).</summary>
    public delegate void OnEventDelegate(ISocketConnection conn, string eventMessage);
}
