/*
 * Tests DTMF, call forwarding and the message waiting light on the CTI_P3 domain. Each test starts
 * an in-process CstaPbx.Pbx in its p3 flavour on port 3000, writes the domain with CtiSeed.Write,
 * starts the program and waits until 302 carries a cross id before acting through IGenericMonitor.
 * Results are read back from the PBX's recorded digits, from captured console lines, and from
 * ForwardEvent and voicemailUpdated messages on the JSON event port. Stop always shuts down the
 * program and then the PBX, and deletes the documents and call histories of users 301 and 302 so
 * the next test starts without them.
 */
using System.Collections.Generic;
using System.Configuration;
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
    /// <summary>DTMF, forwarding and the message waiting light of the seed's phase III domain CTI_P3 (users 301 and 302), from the
    /// program's start through the monitor's IGenericMonitor members, against the PBX stand-in (stubs/CstaPbx) in its p3 flavour.</summary>
    public class CtiFeaturesTests
    {
        private const string Domain = "domain-cti-p3";

        public CtiFeaturesTests() => TestEntryAssembly.Ensure();

        /// <summary>
        /// Read afresh from CtiSeed on each access, so it reflects the monitor of the program that
        /// is running now.
        /// </summary>
        private static IGenericMonitor Monitor => CtiSeed.Monitor(Domain);

        private static Device Phone(string number) => (Device)CtiSeed.Monitor(Domain).Devices[number];

        /// <summary>
        /// SingleOrDefault gives null when the device has no connection and throws if it has more
        /// than one.
        /// </summary>
        private static CGenericConnection Connection(string number) => Phone(number).p_genericConnections.Values.OfType<CGenericConnection>().SingleOrDefault();

        [Fact]
        public void SendDTMF_WithoutACall_IsRefused_OnTheAnsweredCall_ThePbxGetsTheDigits()
        {
            var pbx = new CstaPbx.Pbx(3000, "p3");
            pbx.Start();
            Start();
            try
            {
                IGenericMonitor monitor = Monitor;
                Assert.True(WaitFor(() => Phone("302")?.m_CrossId != null, 20), "302 is not monitored");
                // With no call on 301 there is no active call to send digits on, and the monitor
                // answers SERVER_EI_CALL_NOT_FOUND.
                Assert.Equal(EError.SERVER_EI_CALL_NOT_FOUND, monitor.ActionSendDTMFCallActive("301", "1"));

                monitor.MakeCall("301", "302");
                Assert.True(WaitFor(() => Connection("302")?.m_currentState == EConnectionState.Alerting), "302 does not ring");
                monitor.AnswerCall(Connection("302").m_connectionId, "302");
                // Waits for 301 itself to be Connected, since the digits go on 301's active call.
                Assert.True(WaitFor(() => Connection("301")?.m_currentState == EConnectionState.Connected), "not answered");

                Assert.Equal(EError.SERVER_OK, monitor.ActionSendDTMFCallActive("301", "12#"));
                // The PBX records the digits it got per device; the whole string "12#" has to
                // arrive.
                Assert.True(WaitFor(() => pbx.Digits("301") == "12#"), "the PBX got no digits");
            }
            finally
            {
                Stop(pbx);
            }
        }

        [Fact]
        public void SetForward_OnAndOff_AndSetAllForwards_ReachThePbx_ItsForwardingEventsGoToTheEventPort()
        {
            var pbx = new CstaPbx.Pbx(3000, "p3");
            pbx.Start();
            Start();
            try
            {
                IGenericMonitor monitor = Monitor;
                Assert.True(WaitFor(() => Phone("302")?.m_CrossId != null, 20), "302 is not monitored");
                // Both the capture and the event client are opened before SetForward, so its trace
                // line and its ForwardEvent are caught.
                using (var console = new TestContext.ConsoleCapture())
                using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                {
                    Assert.Equal(EError.EOK, monitor.SetForward("301", 2, 0, "0611223344", out long id));
                    Assert.Equal("0611223344", (string)ForwardEvent(events, "301")["Imm"]);
                    // The monitor's own forward info shows the same immediate number as the event.
                    Assert.Equal("0611223344", monitor.QueryDeviceForwardInfo("301").Imm);
                    // The console trace proves the monitor asked the PBX for the forwarding after
                    // setting it.
                    Assert.True(WaitFor(() => console.ToString().Contains("<- GetForwardingArgument")), "the forwarding was not asked of the PBX");
                    Assert.Equal(EError.EOK, monitor.ForwardUpdate("301"));

                    // Differs from the first call only by 1 instead of 0 and an empty number;
                    // afterwards the event carries no immediate forward.
                    Assert.Equal(EError.EOK, monitor.SetForward("301", 2, 1, "", out id));
                    Assert.Null((string)ForwardEvent(events, "301")["Imm"]);

                    // Only Busy is given; the result keeps the earlier cleared immediate forward
                    // as null.
                    CForwardInfo forwards = monitor.SetAllForwards("301", null, new CForwardInfo { Busy = "0655443322" });
                    Assert.Equal("0655443322", forwards.Busy);
                    Assert.Null(forwards.Imm);
                }
            }
            finally
            {
                Stop(pbx);
            }
        }

        [Fact]
        public void SetMessageLight_OnAndOff_ReachesThePbx_ItsEventsAreVoicemailUpdatedEvents()
        {
            var pbx = new CstaPbx.Pbx(3000, "p3");
            pbx.Start();
            Start();
            try
            {
                IGenericMonitor monitor = Monitor;
                Assert.True(WaitFor(() => Phone("302")?.m_CrossId != null, 20), "302 is not monitored");
                using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                {
                    Assert.Equal(EError.Success, monitor.SetMessageLight("302", true));
                    Assert.StartsWith("message waiting on is yes", VoicemailEvent(events, "302"));
                    Assert.Equal(EError.Success, monitor.SetMessageLight("302", false));
                    Assert.StartsWith("message waiting on is no", VoicemailEvent(events, "302"));
                }
            }
            finally
            {
                Stop(pbx);
            }
        }

        private static JToken ForwardEvent(JsonSocketClient events, string device)
        {
            // Returns the ForwardInfo object of the next ForwardEvent for the device, skipping all
            // other messages.
            return events.Next(m => (string)m["eventType"] == "ForwardEvent" && (string)m["objectName"] == device)["genericObjectEvent"]["ForwardInfo"];
        }

        private static string VoicemailEvent(JsonSocketClient events, string device)
        {
            // The event type is compared with the enum's name, and the text of the event is
            // returned for the StartsWith checks.
            return (string)events.Next(m => (string)m["eventType"] == EEventType.voicemailUpdated.ToString() && (string)m["objectName"] == device)["genericTextEvent"];
        }

        private static void Start()
        {
            // The domain has to be in the database before Program.Start, so that a monitor is
            // created for it.
            CtiSeed.Write(Domain);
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
            // Removes what the users' calls left behind, so tests that look for documents or call
            // logs start from none.
            CContext.Database.Delete<CDocument>(CContext.Database.Queryable<CDocument>().Where(d => d.OwnerGuid == "user-cti-301" || d.OwnerGuid == "user-cti-302").Select(d => d.Guid).ToList(), 100);
            CContext.Database.Delete<CCallHistory>(CContext.Database.Queryable<CCallHistory>().Where(h => h.UserGuid == "user-cti-301" || h.UserGuid == "user-cti-302").Select(h => h.Guid).ToList(), 100);
        }
    }
}
