/*
 * Drives the whole server program against an in-process CstaPbx.Pbx speaking the ed3 flavour on
 * port 3001, then checks the result through the CTI monitor's devices and connections, the JSON
 * event port, the captured console and the database. Every test goes through Run, which inserts
 * only the seed documents of the domain, starts the PBX before the program, waits until the
 * monitor is Started and both devices carry a cross id, runs the test body, and in all cases stops
 * the program and the PBX and removes the call logs and documents of users 401 and 402. Expect
 * polls the connection states of both devices as one joined string, so each step waits for the PBX
 * events that arrive asynchronously. Monitor, Provider and Phone look the live objects up on every
 * read, so they only work while the program runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.CTI;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;
using static TWS_Server.Tests.SipTestData;

namespace TWS_Server.Tests
{
    /// <summary>The CTI monitor of the seed's CSTA XML ed3 domain (CTI_ED3: PBX link eCSTAXmlTSAPI on 127.0.0.1:3001, users 401 and
    /// 402) from the program's start, against the PBX stand-in (stubs/CstaPbx, flavour ed3) run in this process.</summary>
    public class CtiEd3Tests
    {
        public CtiEd3Tests() => TestEntryAssembly.Ensure();

        /// <summary>
        /// Run copies into the database only the seed documents whose Guid or DomainGuid equals
        /// this value.
        /// </summary>
        private const string Domain = "domain-cti-ed3";
        /// <summary>
        /// Both Run and the restart in the first test bind the PBX to this port, which has to match
        /// the seed's link for the provider to connect.
        /// </summary>
        private const int Port = 3001;

        /// <summary>
        /// Read afresh from Program.CtiMonitors on each access; Single throws when there is no
        /// monitor for the domain or there are several, so use it only inside Run's job.
        /// </summary>
        private static CMonitor Monitor => TWS_Server_Console.Program.CtiMonitors.Single(m => m.m_domain.Guid == Domain);

        /// <summary>
        /// The cast to CProvider gives access to m_Connected; it throws InvalidCastException if the
        /// link's provider is of another type.
        /// </summary>
        private static CProvider Provider => (CProvider)Monitor.genericProvider["pbxlink-cti-ed3"];

        private static Device Phone(string number) => (Device)Monitor.Devices[number];

        /// <summary>
        /// States come out in the dictionary's enumeration order, and Expect compares the joined
        /// text, so with two connections on one device their order matters.
        /// </summary>
        private static EConnectionState[] States(string number) =>
            Phone(number).p_genericConnections.Values.Cast<CGenericConnection>().Select(c => c.m_currentState).ToArray();

        [Fact]
        public void Start_LinksAndMonitorsTheDevices_AuditsEveryPeriod_ALostLinkComesBackWithThePbx()
        {
            // Captures the console so the audit's "<- RequestSystemStatus" trace can be found; it
            // is disposed in finally even when Run throws.
            var console = new TestContext.ConsoleCapture();
            try
            {
                Run(pbx =>
                {
                    // Run has already waited for both devices to get a cross id, so the link is
                    // checked here without waiting.
                    Assert.True(Provider.m_Connected);
                    Assert.Equal(EServerStatus.Started, Monitor.m_Status);
                    // The audit and the lost link's restart run at each audit period (its parameter's name is a hidden string: 60 s).
                    Assert.True(WaitFor(() => console.ToString().Split('\n').Any(l => l.StartsWith("<- RequestSystemStatus")), 80), "no audit");

                    // Stopping the PBX that Run started makes the provider lose its link; Run's
                    // finally calls Stop on this same object again.
                    pbx.Stop();
                    Assert.True(WaitFor(() => !Provider.m_Connected), "the link did not see the PBX go");
                    // A new PBX on the same port and flavour; the provider has to reconnect on its
                    // own, and the 80 s wait covers one audit period plus margin.
                    var back = new CstaPbx.Pbx(Port, "ed3");
                    back.Start();
                    try
                    {
                        Assert.True(WaitFor(() => Provider.m_Connected, 80), "the link did not come back");
                    }
                    finally
                    {
                        // Stopped here because Run only knows the first PBX object.
                        back.Stop();
                    }
                });
            }
            finally
            {
                console.Dispose();
            }
        }

        [Fact]
        public void Calls_FromTheNetworkAndFromADevice_UpdateTheConnectionsSendTheirCallEventsAndSaveTheCallLog()
        {
            Run(pbx =>
            {
                // The client connects before the call is placed, so the CallEvent for 401 is among
                // the messages it reads.
                using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                {
                    pbx.Call("0612345678", "401");
                    // Next skips messages until one matches, here the call event whose objectName
                    // is 401.
                    JObject delivered = events.Next(m => (string)m["eventType"] == "CallEvent" && (string)m["objectName"] == "401");
                    Assert.Equal("user-cti-401", (string)delivered["userGuid"]);
                    JToken connection = delivered["genericCallEvent"][0]["m_Connections"][0];
                    Assert.Equal((int)EConnectionState.Alerting, (int)connection["m_currentState"]);
                    Assert.Equal("0612345678", (string)connection["p_genericSpeakers"][0]["m_publicUserNumber"]);
                    // The connection id from the event is the call id that AnswerCall and
                    // ClearConnection use below.
                    string call = (string)connection["m_connectionId"];

                    Assert.Equal(EError.Success, ((IGenericMonitor)Monitor).AnswerCall(call, "401"));
                    // One state given: 401 Connected and 402 with no connection, that is the text
                    // "Connected/".
                    Expect("established", EConnectionState.Connected);
                    pbx.Call("402", "401"); // 401 is busy: originated, then failed (busy), which leaves the originated connection
                    Expect("originated", EConnectionState.Connected, EConnectionState.ecsOriginator);
                    // 402 originated the failed call, so its single connection is outgoing.
                    Assert.Equal(EConnectionDirection.Outgoing, Phone("402").p_genericConnections.Values.Cast<CGenericConnection>().Single().m_connectionDirection);
                    Assert.Equal(EError.Success, ((IGenericMonitor)Monitor).ClearConnection(call, "401"));
                    // Clearing the answered call ends it, and a call history for user-cti-401 is
                    // then awaited; Run deletes these logs so a later test cannot find an old one.
                    Assert.True(WaitFor(() => CContext.Database.Queryable<CCallHistory>().Any(h => h.UserGuid == "user-cti-401")), "no call log");
                }
            });
        }

        [Fact]
        public void MakeCall_AnswerHoldRetrieveClear_TheConnectionsFollowThePbxEvents()
        {
            Run(pbx =>
            {
                IGenericMonitor monitor = Monitor;
                Assert.Equal(EError.Success, monitor.MakeCall("401", "402"));
                // After MakeCall both ends show Alerting in this flavour's events: expected text
                // "Alerting/Alerting".
                Expect("make call", EConnectionState.Alerting, EConnectionState.Alerting);
                // 402 has exactly one connection; its key is the call id, and the same id is then
                // used for actions on either device.
                string call = Phone("402").p_genericConnections.Keys.Cast<string>().Single();

                Assert.Equal(EError.Success, monitor.AnswerCall(call, "402"));
                Expect("answer", EConnectionState.Connected, EConnectionState.Connected);
                Assert.Equal(EError.Success, monitor.HoldCall(call, "401"));
                // Hold changes only 401's connection; 402 stays Connected.
                Expect("hold", EConnectionState.Hold, EConnectionState.Connected);
                Assert.Equal(EError.Success, monitor.RetrieveCall(call, "401"));
                // After retrieve the state reads Retrieved, not Connected.
                Expect("retrieve", EConnectionState.Retrieved, EConnectionState.Connected);
                Assert.Equal(EError.Success, monitor.ClearConnection(call, "402"));
                // No state given: the expected text "/" means neither device has a connection
                // left.
                Expect("clear");
            });
        }

        [Fact]
        public void HoldCallActive_WithNoCall_IsRefusedWithNoActiveCall()
        {
            // 401 has no connection here, so there is no active call to hold.
            Run(pbx => Assert.Equal(EError.ERROR_NOACTIVECALL, ((IGenericMonitor)Monitor).HoldCallActive("401")));
        }

        /// <summary>Waits until 401 and 402 have their connection in these states (none when no state is given for a device).</summary>
        private static void Expect(string step, params EConnectionState[] states)
        {
            // Builds the current text, for example "Hold/Connected" while 401 holds a call that
            // 402 keeps.
            Func<string> now = () => string.Join(",", States("401")) + "/" + string.Join(",", States("402"));
            // Worked cases: (Alerting, Alerting) gives "Alerting/Alerting", (Connected) gives
            // "Connected/", none gives "/"; any state after the second is ignored.
            string expected = states.Length == 0 ? "/" : states.Length == 1 ? states[0] + "/" : states[0] + "/" + states[1];
            // The failure message carries the step name and the last text read, which shows where
            // the states stopped.
            Assert.True(WaitFor(() => now() == expected), step + ": " + now());
        }

        /// <summary>Starts the stand-in on the seed's port and the program with the seed's CTI_ED3 domain (and the parameters),
        /// waits until the monitor has started and monitors both devices, runs the job, then stops both and removes the call logs.</summary>
        private static void Run(Action<CstaPbx.Pbx> job)
        {
            var settings = ConfigurationManager.AppSettings;
            // The database has to be initialised from the configured paths before the seed
            // documents can be inserted.
            CContext.Init(settings["DataPath"], settings["ConfigPath"], new Dictionary<string, int>());
            // The seed is one JSON object: each key is a collection name and its value an array of
            // documents.
            var seed = LiteDB.JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "TWS_Data.json"))).AsDocument;
            foreach (var collection in seed)
                foreach (var document in collection.Value.AsArray.Select(d => d.AsDocument).Where(d => d["Guid"] == Domain || d["DomainGuid"] == Domain))
                    CContext.Database.Insert(collection.Key, document);

            // The PBX is listening before the program starts, so the link can connect during
            // startup.
            var pbx = new CstaPbx.Pbx(Port, "ed3");
            pbx.Start();
            TWS_Server_Console.Program.Start();
            try
            {
                // Up to 30 s covers the start, the association and the monitoring of both devices.
                Assert.True(WaitFor(() => TWS_Server_Console.Program.CtiMonitors.Any(m => m.m_domain.Guid == Domain && m.m_Status == EServerStatus.Started)
                    && Phone("401")?.m_CrossId != null && Phone("402")?.m_CrossId != null, 30), "the monitor did not start");
                // The job gets the PBX object so it can place calls or stop it.
                job(pbx);
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
                pbx.Stop();
                // The context is initialised again after Program.Stop, because the deletes below
                // go through CContext.Database.
                CContext.Init(settings["DataPath"], settings["ConfigPath"], new Dictionary<string, int>());
                // Removes both users' call histories, so a test that waits for any call log cannot
                // pass on one left by an earlier test.
                CContext.Database.Delete<CCallHistory>(CContext.Database.Queryable<CCallHistory>().Where(h => h.UserGuid == "user-cti-401" || h.UserGuid == "user-cti-402").Select(h => h.Guid).ToList(), 100);
                CContext.Database.Delete<CDocument>(CContext.Database.Queryable<CDocument>().Where(d => d.OwnerGuid == "user-cti-401" || d.OwnerGuid == "user-cti-402").Select(d => d.Guid).ToList(), 100);
            }
        }
    }
}
