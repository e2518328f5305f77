using System;
using System.Linq;
using System.Security.Cryptography;
using TWS_Constants;
using TWS_Database;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            public static CApiKeysController ApiKeys { get; } = new CApiKeysController();
        }
    }

    /// <summary>The API keys that callers send in the CProtocols.HEADER_NAME_API_KEY header.</summary>
    public class CApiKeysController
    {
        /// <summary>Creates and stores a new random key for the type and scope, valid for lifetimeMinutes.</summary>
        public CApiKey Create(EApiKeyType type, EApiKeyScope scope, string lifetimeMinutes, string serverName, string companyGuid, string ownerGuid)
        {
            byte[] random = new byte[32];
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            var key = new CApiKey
            {
                Key = BitConverter.ToString(random).Replace("-", ""),
                Type = type,
                Scope = scope,
                ServerName = serverName,
                CompanyGuid = companyGuid,
                OwnerGuid = ownerGuid,
                Expiration = DateTime.Now.AddMinutes(int.Parse(lifetimeMinutes)),
            };
            CContext.Database.Save(key);
            return key;
        }

        /// <summary>The company's keys.</summary>
        public CApiKey[] GetByCompany(string companyGuid)
        {
            return CContext.Database.Queryable<CApiKey>().Where(k => k.CompanyGuid == companyGuid).ToArray();
        }

        /// <summary>Deletes the key; an error when there is no key of that guid.</summary>
        public CResult Delete(string apiKeyGuid)
        {
            if (!CContext.Database.Queryable<CApiKey>().Any(k => k.Guid == apiKeyGuid)) return new CResult { ErrorMessage = "No API key " + apiKeyGuid };
            return CContext.Database.Delete<CApiKey>(apiKeyGuid);
        }
    }
}
