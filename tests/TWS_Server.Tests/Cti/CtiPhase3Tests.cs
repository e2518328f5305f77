/*
 * Drives the whole server program against an in-process CstaPbx.Pbx in its p3 flavour on port 3000
 * and checks the CTI_P3 monitor through its devices, its link, the JSON event port, the database
 * and the toolkit's HTTP calls. Start inserts only the seed documents of the domain, read from the
 * file named by the SeedFile setting, and then starts the program; each test starts the PBX first
 * and waits until 302 has a cross id. Stop always shuts down the program and then the PBX and
 * deletes the documents and call histories of users 301 and 302. Calls are placed either by the
 * PBX (pbx.Call), which stands for the network or a phone, or through the monitor's
 * IGenericMonitor members; in both cases the test waits for the states that the PBX events set.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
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
    /// <summary>The CTI monitor of the seed's phase III domain CTI_P3 (PBX type Aastra, link 127.0.0.1:3000, users 301 and 302) from
    /// the program's start, against the PBX stand-in (stubs/CstaPbx) in its p3 flavour, run in this process.</summary>
    public class CtiPhase3Tests
    {
        private const string Domain = "domain-cti-p3";

        public CtiPhase3Tests() => TestEntryAssembly.Ensure();

        /// <summary>
        /// Read afresh from Program.CtiMonitors on each access; Single throws when there is no
        /// running monitor for the domain or there are several.
        /// </summary>
        private static CMonitor Monitor => TWS_Server_Console.Program.CtiMonitors.Single(m => m.m_domain.Guid == Domain);
        /// <summary>
        /// The link is read by its guid as a CGenericProvider to check m_Connected and m_RecvAudit.
        /// </summary>
        private static CGenericProvider Link => (CGenericProvider)Monitor.genericProvider["pbxlink-cti-p3"];

        private static Device Phone(string number) => (Device)Monitor.Devices[number];

        private static CGenericConnection[] Connections(string number) => Phone(number).p_genericConnections.Values.OfType<CGenericConnection>().ToArray();

        /// <summary>
        /// Null when the device has no connection; throws when it has two, which is why the busy
        /// case below uses Connections.
        /// </summary>
        private static CGenericConnection Connection(string number) => Connections(number).SingleOrDefault();

        [Fact]
        public void Start_AssociatesTheLink_MonitorsItsDevices_AuditsIt_AndTheLinkComesBackWithThePbx()
        {
            var pbx = new CstaPbx.Pbx(3000, "p3");
            pbx.Start();
            Start();
            try
            {
                // 45 s leaves time for the link to associate and for both devices to be monitored.
                Assert.True(WaitFor(() => Phone("302")?.m_CrossId != null, 45), "302 is not monitored");
                Assert.True(WaitFor(() => Monitor.m_Status == EServerStatus.Started), "the monitor did not start");
                Assert.True(Link.m_Connected);
                // The exact cross id of each device is checked, one per device.
                Assert.Equal("00000001", Phone("301").m_CrossId);
                Assert.Equal("00000002", Phone("302").m_CrossId);
                // The audit and the lost link's restart run at each audit period (its parameter's name is a hidden string: 60 s).
                Assert.True(WaitFor(() => Link.m_RecvAudit > 0, 80), "no system status answered");

                pbx.Stop();
                // Without a PBX the link has to report itself down before the restart is tried.
                Assert.True(WaitFor(() => !Link.m_Connected), "the link is still up");
                // The client connects before the new PBX starts, so the ServerEvent for 302 is not
                // missed.
                using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                {
                    // The variable is replaced, so the finally block stops the new PBX; the old
                    // one is already stopped.
                    pbx = new CstaPbx.Pbx(3000, "p3");
                    pbx.Start();
                    JObject monitored = events.Next(m => (string)m["eventType"] == "ServerEvent" && (string)m["objectName"] == "302", 140); // restarted at one period, associated again at the next
                    // The event's message is the name of an EServerError value, parsed back and
                    // compared with ServerErrorConnected.
                    Assert.Equal((int)EServerError.ServerErrorConnected, (int)(EServerError)System.Enum.Parse(typeof(EServerError), (string)monitored["genericServerEvent"]["message"]));
                }

                // An incoming call after the restart shows that the devices are monitored again.
                pbx.Call("0612345678", "301");
                Assert.True(WaitFor(() => Connection("301")?.m_currentState == EConnectionState.Alerting), "no call on the link that came back");
            }
            finally
            {
                Stop(pbx);
            }
        }

        [Fact]
        public void IncomingCall_DevicesCalls_AndABusyDevice_GiveTheirEventsToTheEventPort_AnEndedCallIsLogged()
        {
            var pbx = new CstaPbx.Pbx(3000, "p3");
            pbx.Start();
            Start();
            try
            {
                using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                {
                    Assert.True(WaitFor(() => Phone("302")?.m_CrossId != null, 45), "302 is not monitored");

                    // 302 calls an outside number; its single connection alerts while the far end
                    // rings.
                    pbx.Call("302", "0699887766");
                    Assert.True(WaitFor(() => Connection("302")?.m_currentState == EConnectionState.Alerting), "302's call does not ring at the number it called");
                    string call = Connection("302").m_connectionId;

                    pbx.Call("0612345678", "301");
                    // The caller's number is in m_Users here, while the ed3 events put it in
                    // p_genericSpeakers.
                    JToken delivered = CallEvent(events, "301");
                    Assert.Equal((int)EConnectionState.Alerting, (int)delivered["m_currentState"]);
                    Assert.Equal("0612345678", (string)delivered["m_Users"][0]["m_publicUserNumber"]);

                    // 302 is busy: 301's call fails; the failed event leaves it the originator's state, with the busy cause's reason.
                    pbx.Call("301", "302");
                    // Any is used because 301 can hold more than one connection at this point.
                    Assert.True(WaitFor(() => Connections("301").Any(c => c.m_currentState == EConnectionState.ecsOriginator && c.m_currentReason == EStateReason.ESR_Hooked)), "301's call did not fail");

                    ((IGenericMonitor)Monitor).ClearConnection(call, "302");
                    Assert.True(WaitFor(() => Connection("302") == null), "302's call is not cleared");
                    // Clearing ends the call, which writes the call history awaited here; Stop
                    // deletes it afterwards.
                    Assert.True(WaitFor(() => CContext.Database.Queryable<CCallHistory>().Any(h => h.UserGuid == "user-cti-302")), "302's call is not logged");
                }
            }
            finally
            {
                Stop(pbx);
            }
        }

        [Fact]
        public void MakeAnswerHoldRetrieveClear_ReachThePbx_TheConnectionsEndInTheStatesItsEventsSet()
        {
            var pbx = new CstaPbx.Pbx(3000, "p3");
            pbx.Start();
            Start();
            try
            {
                IGenericMonitor monitor = Monitor;
                Assert.True(WaitFor(() => Phone("302")?.m_CrossId != null, 45), "302 is not monitored");

                Assert.Equal(EError.Success, monitor.MakeCall("301", "302"));
                Assert.True(WaitFor(() => Connection("302")?.m_currentState == EConnectionState.Alerting), "302 does not ring");
                string call = Connection("302").m_connectionId;

                Assert.Equal(EError.Success, monitor.AnswerCall(call, "302"));
                // Both ends must be Connected before the hold, since the hold acts on the answered
                // call.
                Assert.True(WaitFor(() => Connection("301")?.m_currentState == EConnectionState.Connected && Connection("302").m_currentState == EConnectionState.Connected), "not answered");

                // The return values of hold and retrieve are not checked; only the states set by
                // the PBX events count.
                monitor.HoldCall(call, "301");
                Assert.True(WaitFor(() => Connection("301").m_currentState == EConnectionState.Hold), "not held");
                monitor.RetrieveCall(call, "301");
                Assert.True(WaitFor(() => Connection("301").m_currentState == EConnectionState.Retrieved), "not retrieved");

                monitor.ClearConnection(call, "301");
                // Clearing from 301 alone removes the connections at both ends.
                Assert.True(WaitFor(() => Connection("301") == null && Connection("302") == null), "not cleared");
            }
            finally
            {
                Stop(pbx);
            }
        }

        [Fact]
        public void MakeCall_FromANumberTheMonitorDoesNotMonitor_IsRefused()
        {
            var pbx = new CstaPbx.Pbx(3000, "p3");
            pbx.Start();
            Start();
            try
            {
                // 399 is not one of the domain's devices, so the monitor refuses before anything
                // reaches the PBX.
                Assert.Equal(EError.Error_Missing_Device, ((IGenericMonitor)Monitor).MakeCall("399", "302"));
            }
            finally
            {
                Stop(pbx);
            }
        }

        /// <summary>The toolkit web service's call control reaches the CTI monitor of the token's user.</summary>
        [Fact]
        public void Toolkit_MakeCallAndClearOverHttp_ReachTheCtiMonitorsPbx()
        {
            var pbx = new CstaPbx.Pbx(3000, "p3");
            pbx.Start();
            Start();
            // Saved after Start so the toolkit finds a token for user 301; finally deletes it
            // before Stop.
            CContext.Database.Save(new CToken { Guid = "token-cti-301", UserGuid = "user-cti-301" });
            try
            {
                Assert.True(WaitFor(() => Phone("302")?.m_CrossId != null, 45), "302 is not monitored");
                // The toolkit returns an integer, 0 on success; the query names the token, the
                // calling device and the called number.
                Assert.Equal(0, ToolkitTestClient.GetInt("TWS_MakeCall", "tokenGuid=token-cti-301&szDevice=301&szTo=302"));
                Assert.True(WaitFor(() => Connection("302")?.m_currentState == EConnectionState.Alerting), "302 does not ring");
                // The call id is read from 301's connection at request time, so 301 must already
                // show the call.
                Assert.Equal(0, ToolkitTestClient.GetInt("TWS_ClearConnection", "tokenGuid=token-cti-301&szCall=" + Connection("301").m_connectionId + "&szDevice=301"));
                Assert.True(WaitFor(() => Connection("301") == null && Connection("302") == null), "not cleared");
            }
            finally
            {
                CContext.Database.Delete<CToken>("token-cti-301");
                Stop(pbx);
            }
        }

        /// <summary>The seed's CTI_P3 domain, its PBX link and users in the program's database, and the program started.</summary>
        private static void Start()
        {
            // The database has to be initialised from the configured paths before the seed
            // documents can be inserted.
            var settings = ConfigurationManager.AppSettings;
            CContext.Init(settings["DataPath"], settings["ConfigPath"], new Dictionary<string, int>());
            // The seed file is one JSON object whose keys are collection names, each holding an
            // array of documents.
            var seed = LiteDB.JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["SeedFile"]))).AsDocument;
            foreach (var collection in seed)
                foreach (var document in collection.Value.AsArray.Select(d => d.AsDocument).Where(d => d["Guid"] == Domain || d["DomainGuid"] == Domain))
                    CContext.Database.Insert(collection.Key, document);
            TWS_Server_Console.Program.Start();
        }

        private static void Stop(CstaPbx.Pbx pbx)
        {
            TWS_Server_Console.Program.Stop();
            pbx.Stop();
            var settings = ConfigurationManager.AppSettings;
            // The context is initialised again after the program has stopped, since the deletes go
            // through CContext.Database.
            CContext.Init(settings["DataPath"], settings["ConfigPath"], new Dictionary<string, int>());
            CContext.Database.Delete<CDocument>(CContext.Database.Queryable<CDocument>().Where(d => d.OwnerGuid == "user-cti-301" || d.OwnerGuid == "user-cti-302").Select(d => d.Guid).ToList(), 100);
            // Removes the call logs, so a test that waits for any call log of user 302 cannot pass
            // on one left by an earlier test.
            CContext.Database.Delete<CCallHistory>(CContext.Database.Queryable<CCallHistory>().Where(h => h.UserGuid == "user-cti-301" || h.UserGuid == "user-cti-302").Select(h => h.Guid).ToList(), 100);
        }

        /// <summary>The device's first connection in its next call event on the event port.</summary>
        private static JToken CallEvent(JsonSocketClient events, string device)
        {
            // Skips messages until the next CallEvent for the device and returns the first
            // connection of its first call event.
            return events.Next(m => (string)m["eventType"] == "CallEvent" && (string)m["objectName"] == device)["genericCallEvent"][0]["m_Connections"][0];
        }
    }
}
