using TWS_Constants;
using TWS_Database;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>A party of a connection: its contact card (CContact) and the numbers and names the PBX gave for it.</summary>
    public class CGenericUser : CContact
    {
        /// <summary>The number in public (dialable) form.</summary>
        public string m_publicUserNumber;
        /// <summary>The number as the PBX gave it.</summary>
        public string m_rawUserNumber;
        /// <summary>The number in the PBX's internal form (an extension as dialled inside the PBX); auto-answer compares it.</summary>
        public string m_internalPublicUserNumber;
        /// <summary>The party hides its number.</summary>
        public bool m_IsRedList;
        /// <summary>The contact card is still to be looked up.</summary>
        public bool m_needUpdate;
        public string m_UserInfoName;
        public string m_UserInfoDisplay;
        /// <summary>The text shown for the party: the one set, else its number (the routing script reads the caller's number here).</summary>
        public string m_UserDisplay
        {
            get { return m_userDisplay ?? m_publicUserNumber; }
            set { m_userDisplay = value; }
        }

        private string m_userDisplay;
        /// <summary>The name the PBX gave.</summary>
        public string m_PbxName;

        public CGenericUser()
        {
        }

        /// <summary>A party known only by its number, in the given domain (the direction of the connection it is on is not kept).</summary>
        public CGenericUser(string domainGuid, EConnectionDirection direction, string number)
        {
            DomainGuid = domainGuid;
            m_publicUserNumber = number;
            m_rawUserNumber = number;
            m_internalPublicUserNumber = number;
        }
    }
}
