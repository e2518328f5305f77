using System;
using TWS_Constants;

namespace TWS_Database
{
    /// <summary>An API key: the key sent in the API-key header, for whom and what, and until when it holds.</summary>
    public class CApiKey
    {
        public string Guid { get; set; }
        public string Key { get; set; }
        public EApiKeyType Type { get; set; }
        public EApiKeyScope Scope { get; set; }
        public string ServerName { get; set; }
        public string CompanyGuid { get; set; }
        public string OwnerGuid { get; set; }
        public DateTime Expiration { get; set; }
    }
}
