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
        /// <summary>The PBX's SIP domain; links of one SIP domain share one SIP provider.</summary>
        public string PbxDomain { get; set; }
        /// <summary>Seconds between two audits of the link.</summary>
        public int Audit { get; set; }
    }
}
