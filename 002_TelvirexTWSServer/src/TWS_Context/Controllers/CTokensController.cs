using System;
using System.Linq;
using TWS_Database;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            public static CTokensController Tokens { get; } = new CTokensController();
        }
    }

    /// <summary>The access tokens (CToken).</summary>
    public class CTokensController
    {
        private const string c_AdminUser = "admin";
        private readonly object m_lock = new object();
        private string m_adminToken;

        /// <summary>The token the server uses for its own calls to the web site: delivered once to the admin and kept in the tokens.</summary>
        public string ADMIN_TOKEN
        {
            get
            {
                lock (m_lock)
                {
                    if (m_adminToken == null || !CContext.Database.Queryable<CToken>().Any(t => t.Guid == m_adminToken))
                    {
                        var token = new CToken { UserGuid = c_AdminUser, DeliveryTime = DateTime.Now };
                        CContext.Database.Save(token);
                        m_adminToken = token.Guid;
                    }
                    return m_adminToken;
                }
            }
        }
    }
}
