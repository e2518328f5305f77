/*
 * Drives the ACD agent and call park functions of domain CTI_P2 against the PBX on port 3002 in
 * its p2 flavour. Each test starts the PBX, writes the seed, starts the program, and waits up to
 * 45 s until device 601 has a cross id. The agent test logs agent A17 in and out and steps it
 * through its states, reading each resulting agent event from the JSON event port. The park test
 * has the PBX call 601, then parks that call at 700. Both stop the program and the PBX in finally,
 * and the park test also deletes the records the call left.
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
    /// <summary>ACD agents and call park of the seed's phase II domain CTI_P2 (PBX type Ericsson, link 127.0.0.1:3002, user 601) from
    /// the program's start, against the PBX stand-in (stubs/CstaPbx) in its p2 flavour, run in this process.</summary>
    public class CtiAgentsTests
    {
        private const string Domain = "domain-cti-p2";

        /// <summary>
        /// Runs before each test, ahead of any program start.
        /// </summary>
        public CtiAgentsTests() => TestEntryAssembly.Ensure();

        [Fact]
        public void AgentLoginLogoutAndState_ReachThePbx_ItsAgentEventsReachTheEventPort()
        {
            var pbx = new CstaPbx.Pbx(3002, "p2");
            pbx.Start();
            CtiSeed.Write(Domain);
            TWS_Server_Console.Program.Start();
            try
            {
                IGenericMonitor monitor = CtiSeed.Monitor(Domain);
                // A cross id on device 601 means the monitor is watching it. Only then do agent
                // requests reach the PBX.
                Assert.True(WaitFor(() => ((Device)CtiSeed.Monitor(Domain).Devices["601"])?.m_CrossId != null, 45), "601 is not monitored");
                // Connects to the port registered under the JSON name, so the agent events sent
                // during the steps below can be read in order.
                using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                {
                    // The event that follows must report LoggedIn and carry the agent id A17 and
                    // the group G1 given here.
                    Assert.Equal(EError.Normal, monitor.AgentLogin("601", "601", "A17", "G1", "1234"));
                    JToken agent = AgentEvent(events);
                    Assert.Equal(EPresenceAgent.LoggedIn, State(agent));
                    Assert.Equal(new[] { "A17", "G1" }, new[] { (string)agent["AgentID"], (string)agent["AgentGroup"] });
                    Assert.Equal((int)EPresenceAgent.LoggedIn, monitor.QueryAgentState("601"));

                    Assert.Equal(EError.Normal, monitor.AgentLogout("601", "A17", "1234"));
                    Assert.Equal(EPresenceAgent.LoggedOff, State(AgentEvent(events)));
                    Assert.Equal((int)EPresenceAgent.LoggedOff, monitor.QueryAgentState("601"));

                    // the agent logs in again by its state: the agent's id, not the device, goes to the PBX
                    Assert.Equal(EError.Normal, monitor.SetAgentState("601", "A17", (int)EPresenceAgent.State_LoggedIn));
                    Assert.Equal("A17", (string)AgentEvent(events)["AgentID"]);
                    // Each state change is followed by reading the next agent event. Because
                    // AgentEvent takes the next matching message, the loop's order is the order
                    // the events are checked in.
                    foreach (EPresenceAgent state in new[] { EPresenceAgent.State_Ready, EPresenceAgent.State_NotReady, EPresenceAgent.State_Busy, EPresenceAgent.State_WorkingAfterCall })
                    {
                        Assert.Equal(EError.Normal, monitor.SetAgentState("601", "A17", (int)state));
                        Assert.Equal(state, State(AgentEvent(events)));
                    }
                }

                // A device the monitor does not know gives -1.
                Assert.Equal(-1, monitor.QueryAgentState("699"));
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
                pbx.Stop();
            }
        }

        [Fact]
        public void ParkCall_TheCallLeavesTheDeviceForTheParkPosition()
        {
            var pbx = new CstaPbx.Pbx(3002, "p2");
            pbx.Start();
            CtiSeed.Write(Domain);
            TWS_Server_Console.Program.Start();
            try
            {
                IGenericMonitor monitor = CtiSeed.Monitor(Domain);
                Assert.True(WaitFor(() => Device601()?.m_CrossId != null, 45), "601 is not monitored");
                pbx.Call("0612345678", "601");
                Assert.True(WaitFor(() => Device601().getGenericActiveConnection() != null), "the call does not reach 601");
                // Parks 601's active connection at position 700, and 601 must then have no
                // connections left.
                Assert.Equal(EError.Normal, monitor.ParkCall(Device601().getGenericActiveConnection().m_connectionId, "601", "700"));
                Assert.True(WaitFor(() => Connections().Length == 0), "the call is not parked");
                // Once the call is parked, 601 has no active call, so parking "the active call"
                // reports an invalid argument.
                Assert.Equal(EError.INVALIDARGUMENT, monitor.ParkCallActive("601", "700"));
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
                pbx.Stop();
                CContext.Init(ConfigurationManager.AppSettings["DataPath"], ConfigurationManager.AppSettings["ConfigPath"], new Dictionary<string, int>());
                // The context is initialised again after Stop, so the documents and call histories
                // the call left for user-cti-601 can be deleted and later runs start without them.
                CContext.Database.Delete<CDocument>(CContext.Database.Queryable<CDocument>().Where(d => d.OwnerGuid == "user-cti-601").Select(d => d.Guid).ToList(), 100);
                CContext.Database.Delete<CCallHistory>(CContext.Database.Queryable<CCallHistory>().Where(h => h.UserGuid == "user-cti-601").Select(h => h.Guid).ToList(), 100);
            }
        }

        private static Device Device601() => (Device)CtiSeed.Monitor(Domain).Devices["601"];

        private static CGenericConnection[] Connections() => Device601().p_genericConnections.Values.OfType<CGenericConnection>().ToArray();

        /// <summary>The agent state an agent event names (by one of the enum's names for it).</summary>
        private static EPresenceAgent State(JToken agent) => (EPresenceAgent)System.Enum.Parse(typeof(EPresenceAgent), (string)agent["AgentState"]);

        /// <summary>The next agent event on the event port.</summary>
        private static JToken AgentEvent(JsonSocketClient events)
        {
            // Skips messages of other types and returns the genericObjectEvent of the first
            // message whose eventType is AgentEvent.
            return events.Next(m => (string)m["eventType"] == "AgentEvent")["genericObjectEvent"];
        }
    }
}
