namespace Telvirex.TWS.Server.SocketsEx
{
    /// <summary>What opens a host's connections: a listener (server) or a connector (client).</summary>
    public abstract class BaseSocketConnectionCreator
    {
        protected BaseSocketConnectionCreator(BaseSocketConnectionHost host, string name, EncryptType encryptType, CompressionType compressionType)
        {
            Host = host;
            Name = name;
            EncryptType = encryptType;
            CompressionType = compressionType;
        }

        public string Name { get; }

        public EncryptType EncryptType { get; }

        public CompressionType CompressionType { get; }

        internal BaseSocketConnectionHost Host { get; }

        internal abstract void Start();

        internal abstract void Stop();

        /// <summary>Called when one of the connections this creator opened has closed.</summary>
        internal virtual void ConnectionClosed()
        {
        }
    }
}
