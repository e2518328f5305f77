/*
 * Starts the server program next to an EventSocket on port 8021 and checks both the commands the
 * CTI monitor sends it and the call events that reach a JSON event client. A third test gives the
 * ESL message parser a body whose length in bytes differs from its length in characters. Each
 * program test calls Seeded before Start, and its finally block stops the program before the
 * socket.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using FreeswitchEsl;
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
    /// <summary>The CTI monitor's Freeswitch link from the program's start: the seed's domain CTI_FS links to the event socket
    /// stand-in on 127.0.0.1:8021, which rings and hangs up the calls that its users make.</summary>
    public class FreeswitchTests
    {
        [Fact]
        public void Start_SubscribesToChannelStates_MakeCallOriginates_RingingAndHangupReachTheEventClients()
        {
            // Seeded must run before Program.Start, or the program opens a database that lacks the
            // CTI_FS domain.
            Seeded();
            var freeswitch = new EventSocket(8021, "ClueCon");
            freeswitch.Start();
            TWS_Server_Console.Program.Start();
            try
            {
                using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                {
                    CMonitor monitor = TWS_Server_Console.Program.CtiMonitors.Single(m => m.m_domain.Name == "CTI_FS");
                    Assert.True(WaitFor(() => (monitor.Devices["501"] as Device)?.m_CrossId == "501", 30), "501 not monitored");
                    // The link's setup, in this order: authenticate, subscribe to CHANNEL_STATE
                    // events, then filter them to the default calling context.
                    Assert.Equal(new[] { "auth ClueCon", "event plain CHANNEL_STATE", "filter Event-Calling-Context default" }, freeswitch.Commands);

                    // calling oneself: the device refuses it, Freeswitch is not asked
                    Assert.Equal(EError.SELF_CALL, ((IGenericMonitor)monitor).MakeCall("501", "501"));

                    ((IGenericMonitor)monitor).MakeCall("501", "502");
                    JToken ringing = Connection(events, EConnectionState.Alerting);
                    // Skip(3) passes over the setup commands, and Single proves the call sent
                    // exactly one more: an originate with 501 as caller id that dials 502 in the
                    // default context.
                    Assert.Equal("api originate [origination_caller_id_number=501]user/501 502 XML default", freeswitch.Commands.Skip(3).Single());
                    Assert.Equal("502", (string)ringing["p_genericSpeakers"][0]["m_publicUserNumber"]);

                    Assert.True(freeswitch.Hangup("501"));
                    // Matching connection ids shows that the Terminated event ends the same
                    // connection that was ringing.
                    Assert.Equal((string)ringing["m_connectionId"], (string)Connection(events, EConnectionState.Terminated)["m_connectionId"]);
                }
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
                freeswitch.Stop();
            }
        }

        [Fact]
        public void Start_WithAPasswordThatTheSwitchRefuses_TheLinkIsNotConnected()
        {
            Seeded();
            var freeswitch = new EventSocket(8021, "not-ClueCon");
            freeswitch.Start();
            // The capture is created before Start so that it records the log line the refused link
            // produces.
            var console = new TestContext.ConsoleCapture();
            TWS_Server_Console.Program.Start();
            try
            {
                Assert.True(WaitFor(() => console.ToString().Contains("Freeswitch 127.0.0.1:8021 not connected"), 30), "the refused link is taken as connected");
                // Only auth was sent, so nothing followed the refused authentication.
                Assert.Equal(new[] { "auth ClueCon" }, freeswitch.Commands);
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
                console.Dispose();
                freeswitch.Stop();
            }
        }

        [Fact]
        public void Parser_ABodyWithAnAccentEndsAtItsContentLengthInBytes()
        {
            var parser = new MessageParser();
            // The headers end at the blank line, and the 11-byte body has not come yet, so no
            // message is complete.
            Assert.Null(parser.addLine("Content-Type: api/response\nContent-Length: 11\n\n"));
            // This line is 10 characters but 11 bytes in UTF-8, because ë takes two bytes. The
            // message completes here only if the parser counts bytes.
            Assert.NotNull(parser.addLine("-ERR Zoë\n\n"));
        }

        /// <summary>The program fills an empty database from its seed: the database that other tests left is removed when it lacks the
        /// seed's Freeswitch domain.</summary>
        private static void Seeded()
        {
            var settings = ConfigurationManager.AppSettings;
            // An empty port map is enough to open the database for this check. The database is
            // then disposed so the program can open the file itself.
            CContext.Init(settings["DataPath"], settings["ConfigPath"], new Dictionary<string, int>());
            bool seeded = CContext.Database.Queryable<CDomain>().Any(d => d.Name == "CTI_FS");
            CContext.Database.Dispose();
            // Deleting TWS.db makes the program build a new database from its seed at Start.
            if (!seeded) File.Delete(Path.Combine(CContext.DataPath, "TWS.db"));
        }

        /// <summary>The connection of the next call event of 501 whose connection is in that state.</summary>
        private static JToken Connection(JsonSocketClient events, EConnectionState state)
        {
            // Waits for an event of 501 whose first call object's first connection is in the
            // requested state.
            JObject callEvent = events.Next(m => (string)m["eventType"] == "CallEvent" && (string)m["objectName"] == "501"
                && (int)m["genericCallEvent"][0]["m_Connections"][0]["m_currentState"] == (int)state);
            return callEvent["genericCallEvent"][0]["m_Connections"][0];
        }
    }
}
