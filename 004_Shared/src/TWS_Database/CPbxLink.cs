using TWS_Constants;

namespace TWS_Database
{
    /// <summary>A link to a PBX: its type and the protocol the server speaks to it.</summary>
    public class CPbxLink
    {
        public string Guid { get; set; }
        public EPbxType PbxType { get; set; }
        public EPbxProtocol Protocol { get; set; }
        public string DomainGuid { get; set; }
        /// <summary>Where the PBX is.</summary>
        public string Ip { get; set; }
        public int Port { get; set; }
        /// <summary>The account the server logs in to the PBX with.</summary>
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>Whether the users' soft phones (their generic devices) are monitored over the link too.</summary>
        public bool LoginSoftPhoneEnabled { get; set; }
        /// <summary>The PBX's SIP domain; links of one SIP domain share one SIP provider.</summary>
        public string PbxDomain { get; set; }
        /// <summary>Seconds between two audits of the link.</summary>
        public int Audit { get; set; }
    }
}
