using System.Collections.Generic;

namespace TWS_Database
{
    /// <summary>The licensed applications (short names) a user holds a licence of.</summary>
    public class CUserLicence
    {
        /// <summary>The user's guid.</summary>
        public string Guid { get; set; }
        public List<string> Applications { get; set; }
        /// <summary>Changed since it was read: saved at the next save.</summary>
        public bool HasChanged { get; set; }
    }
}
