using System.Collections.Generic;

namespace TWS_Database
{
    /// <summary>A group of users (authorizations given to a group hold for its users).</summary>
    public class CGroup
    {
        public string Guid { get; set; }
        public List<string> UsersGuids { get; set; }
    }
}
