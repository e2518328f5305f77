using Telvirex.TWS.Server.SocketsEx;

namespace Telvirex.TWS.Server.CTI
{
    /// <summary>Called with each whole message that Freeswitch's event socket sends on the connection.</summary>
    public delegate void OnBasicMessageEvenHandler(ISocketConnection connection, BasicMessage message);

    /// <summary>Freeswitch events the provider subscribes to (sent as CHANNEL_STATE: MessageParser.ToUpperWithUnderscores of the name).</summary>
    public enum EventName
    {
        ChannelState,
    }
}
