namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>How a host cuts its byte stream into messages: each message ends with the host's delimiter bytes.</summary>
    public enum DelimiterType
    {
        /// <summary>The delimiter ends each message and is left out of the received buffer (JSON services).</summary>
        StaticDelimiter,
        /// <summary>The delimiter ends each message and stays at the end of the received buffer (text protocols that parse it).</summary>
        Bytes
    }
}
