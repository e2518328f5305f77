/*
 * Drives the CTI monitor's divert, auto-answer and intercept requests against a PBX run in this
 * process, and checks each request twice: by the EError it returns and by the connection states
 * the monitor then holds for the devices. Each test starts the PBX before the program, then waits
 * for the target device's m_CrossId before it sends any request. In finally, each test stops the
 * program, then the PBX, and deletes the documents and call history that the calls left for its
 * users. The intercept test inserts its own domain, link and users from inline JSON and deletes
 * them by guid afterwards, while the other tests use the shipped seed.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.CTI;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;
using static TWS_Server.Tests.SipTestData;

namespace TWS_Server.Tests
{
    /// <summary>Redirecting a ringing call through the CTI monitor of the seed's phase III domain CTI_P3 (users 301 and 302), from the
    /// program's start, against the PBX stand-in (stubs/CstaPbx) in its p3 flavour, run in this process; the directed pickup through
    /// a domain of the test's own whose phase III link is of a PBX type that intercepts by directed pickup (BroadSoft).</summary>
    public class CtiRedirectTests
    {
        private const string Domain = "domain-cti-p3";

        public CtiRedirectTests() => TestEntryAssembly.Ensure();

        /// <summary>The test's domain CTI_BSFT: a phase III link of PBX type BROADSOFT on 127.0.0.1:3013, users 311 and 312.</summary>
        private const string BroadSoft = @"{
  ""CDomain"": [ { ""Guid"": ""domain-cti-bsft"", ""Name"": ""CTI_BSFT"" } ],
  ""CPbxLink"": [ { ""Guid"": ""pbxlink-cti-bsft"", ""DomainGuid"": ""domain-cti-bsft"", ""PbxType"": ""BROADSOFT"", ""Protocol"": ""E_CSTA"", ""Ip"": ""127.0.0.1"", ""Port"": 3013, ""Audit"": 60 } ],
  ""CContact"": [
    { ""Guid"": ""user-cti-311"", ""IsUser"": true, ""DomainGuid"": ""domain-cti-bsft"", ""Firstname"": ""CTI"", ""Lastname"": ""User 311"",
      ""UserInfos"": { ""Username"": ""u311"", ""Enabled"": true }, ""Presences"": [ { ""Number"": 1, ""Type"": ""PhoneAvailability"" } ],
      ""Devices"": [ { ""_id"": ""device-cti-311"", ""Number"": ""311"", ""DomainGuid"": ""domain-cti-bsft"", ""Type"": ""DT_HARDIP"", ""Protocole"": ""E_SIP"", ""PbxLinkGuid"": ""pbxlink-cti-bsft"" } ] },
    { ""Guid"": ""user-cti-312"", ""IsUser"": true, ""DomainGuid"": ""domain-cti-bsft"", ""Firstname"": ""CTI"", ""Lastname"": ""User 312"",
      ""UserInfos"": { ""Username"": ""u312"", ""Enabled"": true }, ""Presences"": [ { ""Number"": 1, ""Type"": ""PhoneAvailability"" } ],
      ""Devices"": [ { ""_id"": ""device-cti-312"", ""Number"": ""312"", ""DomainGuid"": ""domain-cti-bsft"", ""Type"": ""DT_HARDIP"", ""Protocole"": ""E_SIP"", ""PbxLinkGuid"": ""pbxlink-cti-bsft"" } ] } ]
}";

        /// <summary>
        /// The property is evaluated on each access, so it looks up the monitor of the program run
        /// that is current at that moment.
        /// </summary>
        private static IGenericMonitor Monitor => CtiSeed.Monitor(Domain);

        /// <summary>
        /// An empty array means the device holds no call, and the waits below rely on that to see a
        /// call leave a device.
        /// </summary>
        private static CGenericConnection[] Connections(string number, string domain = Domain) => ((Device)CtiSeed.Monitor(domain).Devices[number]).p_genericConnections.Values.OfType<CGenericConnection>().ToArray();

        /// <summary>
        /// Gives the device's first connection in that state, or null; for example, In("302",
        /// EConnectionState.Alerting) is non-null only while 302 rings.
        /// </summary>
        private static CGenericConnection In(string number, EConnectionState state, string domain = Domain) => Connections(number, domain).FirstOrDefault(c => c.m_currentState == state);

        [Fact]
        public void DivertCallQueued_ThenDivertCallFromQueue_TheDestinationAnswersByItself()
        {
            var pbx = Start();
            try
            {
                Assert.True(WaitFor(() => ((Device)CtiSeed.Monitor(Domain).Devices["302"])?.m_CrossId != null, 45), "302 is not monitored");
                // No call is at 301 yet, so the divert is expected to fail with BadConnectionID
                // rather than Success.
                Assert.Equal(EError.BadConnectionID, Monitor.DivertCallQueued("301", "302"));

                pbx.Call("0612345678", "301");
                Assert.True(WaitFor(() => In("301", EConnectionState.Alerting) != null), "301 does not ring");
                Assert.Equal(EError.Success, Monitor.DivertCallQueued("301", "302"));
                // This wait needs both conditions at once: 301 holds no connection at all and 302
                // rings, so a call still left at 301 fails the step.
                Assert.True(WaitFor(() => Connections("301").Length == 0 && In("302", EConnectionState.Alerting) != null), "not diverted to 302");

                // The connection id comes from 302's ringing call; 302 is the device the call is
                // on, and 301 is where it goes.
                Assert.Equal(EError.Success, Monitor.DivertCallFromQueue(In("302", EConnectionState.Alerting).m_connectionId, "302", "301"));
                // The test never asks 301 to answer, so reaching Connected at 301 shows that the
                // destination answered by itself.
                Assert.True(WaitFor(() => Connections("302").Length == 0 && In("301", EConnectionState.Connected) != null), "not diverted back to 301 and answered there");
            }
            finally
            {
                Stop(pbx);
            }
        }

        [Fact]
        public void AutoAnswerCallFrom_AnswersTheCallFromThatParty()
        {
            var pbx = Start();
            try
            {
                Assert.True(WaitFor(() => ((Device)CtiSeed.Monitor(Domain).Devices["302"])?.m_CrossId != null, 45), "302 is not monitored");
                // Auto-answer for calls from 301 is set at 302 before the call exists; after
                // MakeCall, the test only waits for 302 to reach Connected.
                Assert.Equal(EError.Success, Monitor.AutoAnswerCallFrom("302", "301"));
                Assert.Equal(EError.Success, Monitor.MakeCall("301", "302"));
                Assert.True(WaitFor(() => In("302", EConnectionState.Connected) != null), "302 does not answer the call from 301");
            }
            finally
            {
                Stop(pbx);
            }
        }

        [Fact]
        public void InterceptCall_OnABroadSoftLink_PicksTheRingingCallUp()
        {
            const string domain = "domain-cti-bsft";
            // Port 3013 matches the Port of the inline link, so this domain's monitor connects to
            // this PBX and not to the one on 3000.
            var pbx = new CstaPbx.Pbx(3013, "p3");
            pbx.Start();
            var settings = ConfigurationManager.AppSettings;
            // CContext is initialised from the app settings before the inserts, in the same way
            // CtiSeed.Write does it.
            CContext.Init(settings["DataPath"], settings["ConfigPath"], new Dictionary<string, int>());
            // Each top-level JSON key is used as a collection name, and each element of its array
            // is inserted there as one document.
            foreach (var collection in LiteDB.JsonSerializer.Deserialize(BroadSoft).AsDocument)
                foreach (var document in collection.Value.AsArray)
                    CContext.Database.Insert(collection.Key, document.AsDocument);
            TWS_Server_Console.Program.Start();
            try
            {
                Assert.True(WaitFor(() => ((Device)CtiSeed.Monitor(domain).Devices["312"])?.m_CrossId != null, 45), "312 is not monitored");
                pbx.Call("0612345678", "311");
                Assert.True(WaitFor(() => In("311", EConnectionState.Alerting, domain) != null), "311 does not ring");
                // 312 takes the call that rings at 311; the next wait needs 311 to have no
                // connection and 312 to be Connected.
                Assert.Equal(EError.Success, CtiSeed.Monitor(domain).InterceptCall("312", "311"));
                Assert.True(WaitFor(() => Connections("311", domain).Length == 0 && In("312", EConnectionState.Connected, domain) != null), "not picked up");
            }
            finally
            {
                // This test's users are passed, so Stop removes their documents and history
                // instead of those of the default users 301 and 302.
                Stop(pbx, "user-cti-311", "user-cti-312");
                CContext.Database.Delete<CDomain>(domain);
                CContext.Database.Delete<CPbxLink>("pbxlink-cti-bsft");
                CContext.Database.Delete<CContact>("user-cti-311");
                CContext.Database.Delete<CContact>("user-cti-312");
            }
        }

        /// <summary>
        /// The PBX listens first, the seed is written next, and the program starts last, so the
        /// domain is already in the database when the program starts.
        /// </summary>
        private static CstaPbx.Pbx Start()
        {
            var pbx = new CstaPbx.Pbx(3000, "p3");
            pbx.Start();
            CtiSeed.Write(Domain);
            TWS_Server_Console.Program.Start();
            return pbx;
        }

        private static void Stop(CstaPbx.Pbx pbx, params string[] users)
        {
            // The program stops before the PBX, and CContext is initialised again before the
            // deletes that follow.
            TWS_Server_Console.Program.Stop();
            pbx.Stop();
            // When no users are passed, the cleanup falls back to the seed's users 301 and 302.
            users = users.Length == 0 ? new[] { "user-cti-301", "user-cti-302" } : users;
            var settings = ConfigurationManager.AppSettings;
            CContext.Init(settings["DataPath"], settings["ConfigPath"], new Dictionary<string, int>());
            // The guids of the documents those users own are collected first and then deleted in a
            // single call, with 100 as the second argument.
            CContext.Database.Delete<CDocument>(CContext.Database.Queryable<CDocument>().Where(d => users.Contains(d.OwnerGuid)).Select(d => d.Guid).ToList(), 100);
            CContext.Database.Delete<CCallHistory>(CContext.Database.Queryable<CCallHistory>().Where(h => users.Contains(h.UserGuid)).Select(h => h.Guid).ToList(), 100);
        }
    }
}
