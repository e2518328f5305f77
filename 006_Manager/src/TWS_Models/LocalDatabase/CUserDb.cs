using System.Collections.Generic;
using LiteDB;

namespace TWS_Models.LocalDatabase
{
    /// <summary>The connected user as the client keeps it in its local database (CTwsManager.DbLiteManager).</summary>
    public class CUserDb
    {
        [BsonId]
        public string Guid { get; set; }
        public CUserProfileDb UserProfile { get; set; } = new CUserProfileDb();
    }

    public class CUserProfileDb
    {
        public IList<CMiniParameter> Parameters { get; set; } = new List<CMiniParameter>();
    }
}
