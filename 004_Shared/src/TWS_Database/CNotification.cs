using System;
using System.Collections.Generic;
using TWS_Constants;

namespace TWS_Database
{
    /// <summary>A notification shown to its owner (e.g. the missed calls counter, Parameter holding the count).</summary>
    public class CNotification
    {
        public string Guid { get; set; }
        public string NotifGuid { get; set; }
        public string OwnerGuid { get; set; }
        public List<string> Acls { get; set; }
        public int ActionType { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Parameter { get; set; }
        public string Summary { get; set; }
    }
}
