using Newtonsoft.Json.Linq;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.CTI;
using TWS_Constants;
using TWS_Context;
using Xunit;
using static TWS_Server.Tests.SipTestData;

namespace TWS_Server.Tests
{
    /// <summary>ACD agents of the seed's phase II domain CTI_P2 (PBX type Ericsson, link 127.0.0.1:3002, user 601) from the program's
    /// start, against the PBX stand-in (stubs/CstaPbx) in its p2 flavour, run in this process.</summary>
    public class CtiAgentsTests
    {
        private const string Domain = "domain-cti-p2";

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
                Assert.True(WaitFor(() => ((Device)CtiSeed.Monitor(Domain).Devices["601"])?.m_CrossId != null, 45), "601 is not monitored");
                using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                {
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
                }

                Assert.Equal(-1, monitor.QueryAgentState("699"));
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
                pbx.Stop();
            }
        }

        /// <summary>The agent state an agent event names (by one of the enum's names for it).</summary>
        private static EPresenceAgent State(JToken agent) => (EPresenceAgent)System.Enum.Parse(typeof(EPresenceAgent), (string)agent["AgentState"]);

        /// <summary>The next agent event on the event port.</summary>
        private static JToken AgentEvent(JsonSocketClient events)
        {
            return events.Next(m => (string)m["eventType"] == "AgentEvent")["genericObjectEvent"];
        }
    }
}
