using TWS_Manager.Manager.libs;

namespace TWS_Manager
{
    /// <summary>The client library's settings and managers: the local database, the parameter manager, the server's ports and web URL.</summary>
    public static class CTwsManager
    {
        /// <summary>The client's local LiteDB file (user profile, files); set by the client application at its start.</summary>
        public static CDbLiteManager DbLiteManager { get; set; }
        public static CParameterManager ParameterManager { get; } = new CParameterManager();
        public static CPorts Ports { get; } = new CPorts();
        /// <summary>This running client's id: a SyncMyUI message from itself is not applied again.</summary>
        public static string AppId { get; set; } = System.Guid.NewGuid().ToString();
        /// <summary>The TWS web site's URL: its web service and the pictures.</summary>
        public static string TWS_Url { get; set; }
    }

    /// <summary>The server's event service ports: JSON (plain TCP) and JSONS (TLS), UseSSL choosing between them.</summary>
    public class CPorts
    {
        public bool UseSSL { get; set; }
        public CPort JSON { get; } = new CPort();
        public CPort JSONS { get; } = new CPort();
    }

    public class CPort
    {
        public string Servername { get; set; }
        public int Port { get; set; }
    }
}
