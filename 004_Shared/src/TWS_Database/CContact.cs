using System.Collections.Generic;

namespace TWS_Database
{
    /// <summary>A contact of the directory; users are contacts with IsUser set.</summary>
    public class CContact
    {
        public string Guid { get; set; }
        public bool IsUser { get; set; }
        public List<CDevice> Devices { get; set; }
        public string DomainGuid { get; set; }
        /// <summary>The person this contact card is of (one person can have cards in several directories).</summary>
        public string PersonGuid { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Company { get; set; }
        public ESource Source { get; set; }
        public CDirectoryInfos DirectoryInfos { get; set; }
        public List<CContactInfo> Phones { get; set; }
        public List<CContactInfo> Customs { get; set; }
        /// <summary>The phones in searchable form (DialingPlan.NormalizeNumberForReverse).</summary>
        public List<CPhoneNumber> PhoneNumbers { get; set; }
        public CDevice DefaultDevice { get; set; }
        public List<CPresence> Presences { get; set; }

        /// <summary>Where a contact card comes from.</summary>
        public enum ESource { Local, Iris, XivoPersonalWebServices, Xivo, Outlook, Ldap }
    }
}
