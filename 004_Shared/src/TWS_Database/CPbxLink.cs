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
    }
}
