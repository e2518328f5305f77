/*
 * Copies one domain's records from the seed JSON next to the test assembly into the program's
 * database, and finds the monitor the running program holds for that domain. Tests call Write
 * before Program.Start and Monitor after it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Telvirex.TWS.Server.CTI;
using TWS_Context;

namespace TWS_Server.Tests
{
    /// <summary>Puts one domain of the shipped seed (TWS_Data.json) in the program's database, as the first start does.</summary>
    internal static class CtiSeed
    {
        public static void Write(string domain)
        {
            var settings = ConfigurationManager.AppSettings;
            CContext.Init(settings["DataPath"], settings["ConfigPath"], new Dictionary<string, int>());
            var seed = LiteDB.JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "TWS_Data.json"))).AsDocument;
            // A record is copied when its Guid is the domain's guid or its DomainGuid points to
            // the domain.
            foreach (var collection in seed)
                foreach (var document in collection.Value.AsArray.Select(d => d.AsDocument).Where(d => d["Guid"] == domain || d["DomainGuid"] == domain))
                    CContext.Database.Insert(collection.Key, document);
        }

        /// <summary>
        /// Single throws when no monitor, or more than one, has this domain's guid.
        /// </summary>
        public static CMonitor Monitor(string domain) => TWS_Server_Console.Program.CtiMonitors.Single(m => m.m_domain.Guid == domain);
    }
}
