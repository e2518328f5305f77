using System;

namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>A host was given no delimiter to cut its messages with.</summary>
    public class BadDelimiterException : Exception
    {
        public BadDelimiterException(string message) : base(message)
        {
        }
    }
}
