using TWS_Database;

namespace TWS_Models
{
    /// <summary>The user connected in the client: the user's guid, token (CToken.Guid is what the server's calls take), parameters
    /// and what the server says of the connection.</summary>
    public class CUser
    {
        public string Guid { get; set; }
        public CToken Token { get; set; }
        public CParameters Parameters { get; set; }
        /// <summary>The user's calls go through a softphone, which reports them itself: the server's call and server events are skipped.</summary>
        public bool IsUsingSoftphone { get; set; }
        public CServerInfos ServerInfos { get; } = new CServerInfos();
    }

    public class CServerInfos
    {
        /// <summary>The client's address as the server sees it (MessageEvent IPAddress).</summary>
        public string IpFromServer { get; set; }
    }

    /// <summary>The client application's environment, sent to the event service when it connects.</summary>
    public class CAppEnvironment
    {
        public string MachineName { get; set; } = System.Environment.MachineName;
        public string OSVersion { get; set; } = System.Environment.OSVersion.ToString();
    }
}
