/*
 * Plays a Yealink phone against the link. An HttpListener with Basic authentication on a free
 * loopback port queues each request the link sends as "user:password rawUrl". HTTP GET callbacks
 * to the link's REST host report offkook and the call's states. The test reads call events from
 * the event port and the program's console output, then checks that AnswerCall turns into a
 * request to the phone. The program, the console capture and the listener are released in finally.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.CTI;
using TWS_Constants;
using TWS_Context;
using Xunit;
using static TWS_Server.Tests.SipTestData;

namespace TWS_Server.Tests
{
    /// <summary>The seed's Yealink phones' link (CTI_YLK: the link's REST host on 127.0.0.1:3090, user 551) from the program's start:
    /// the test plays the phone, calling the host back and answering the link's HTTP commands on its own HTTP server.</summary>
    public class PhoneHttpTests
    {
        private const string Domain = "domain-cti-ylk";
        private const string Host = "http://127.0.0.1:3090/TWSSipProvider/lp/rest/CYealinkProvider/";

        [Fact]
        public void YealinkPhone_CallbacksReachTheDeviceAndTheClients_AnswerCallReachesThePhone()
        {
            // The phone's HTTP port must be free before the listener binds it, and FreePort
            // returns one the system has just handed out.
            int port = FreePort();
            string phoneIp = "127.0.0.1:" + port;
            var commands = new BlockingCollection<string>();
            var phone = new HttpListener { AuthenticationSchemes = AuthenticationSchemes.Basic };
            phone.Prefixes.Add("http://" + phoneIp + "/");
            phone.Start();
            // Only one request is awaited at a time. Answer handles it and calls BeginGetContext
            // again, so every command of the link is captured and not just the first.
            phone.BeginGetContext(Answer, null);
            void Answer(IAsyncResult ar)
            {
                HttpListenerContext context = phone.EndGetContext(ar);
                var user = (HttpListenerBasicIdentity)context.User.Identity;
                // With Basic authentication the identity is an HttpListenerBasicIdentity, so the
                // credentials the link sent can be asserted along with the URL.
                commands.Add(user.Name + ":" + user.Password + " " + context.Request.RawUrl);
                context.Response.Close();
                phone.BeginGetContext(Answer, null);
            }

            var console = new TestContext.ConsoleCapture();
            CtiSeed.Write(Domain);
            TWS_Server_Console.Program.Start();
            try
            {
                CMonitor monitor = CtiSeed.Monitor(Domain);
                Assert.True(WaitFor(() => (monitor.Devices["551"] as Device)?.m_CrossId == "551", 30), "551 not monitored");
                using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                {
                    // a call from a phone that has not announced itself (offkook): the link takes the device from the call's local number
                    Callback("incommingcall?device=551&ip=127.0.0.9:1&callid=c0&local=551&remote=0611223344");
                    Assert.Contains("Could not found active dial", console.ToString());
                    Assert.Equal((int)EConnectionState.Alerting, (int)Connection(events, "c0")["m_currentState"]);
                    Callback("terminatedcall?device=551&ip=127.0.0.9:1&callid=c0&local=551&remote=0611223344");
                    Assert.True(WaitFor(() => ((Device)monitor.Devices["551"]).p_genericConnections.Count == 0), "the call was not cleared");

                    // offkook with the listener's address is what lets AnswerCall below produce a
                    // request there, which must arrive within 5 s and start with admin:admin and
                    // the servlet path.
                    Callback("offkook?device=551&ip=" + phoneIp + "&model=T46S&firmware=66.70");
                    Callback("incommingcall?device=551&ip=" + phoneIp + "&callid=c1&local=551&remote=0611223344");
                    JToken alerting = Connection(events, "c1");
                    Assert.Equal("c1", (string)alerting["m_connectionId"]);
                    Assert.Equal((int)EConnectionState.Alerting, (int)alerting["m_currentState"]);

                    Assert.Equal(EError.Success, ((IGenericMonitor)monitor).AnswerCall("c1", "551"));
                    Assert.True(commands.TryTake(out string command, 5000), "the phone got no command");
                    Assert.StartsWith("admin:admin /servlet?key=F_HANDDOWN&", command);

                    // The phone's establishedcall callback is what the test expects to bring the
                    // Connected state.
                    Callback("establishedcall?device=551&ip=" + phoneIp + "&callid=c1&local=551&remote=0611223344&direction=inbound");
                    JToken connected = events.Next(m => (string)m["eventType"] == "CallEvent" && (string)m["objectName"] == "551")["genericCallEvent"][0]["m_Connections"][0];
                    Assert.Equal((int)EConnectionState.Connected, (int)connected["m_currentState"]);

                    Callback("terminatedcall?device=551&ip=" + phoneIp + "&callid=c1&local=551&remote=0611223344");
                    Assert.True(WaitFor(() => ((Device)monitor.Devices["551"]).p_genericConnections.Count == 0), "the call was not cleared");
                }
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
                console.Dispose();
                phone.Close();
            }
        }

        /// <summary>
        /// Skips call events of 551 until one whose first connection has the given callid.
        /// SelectToken gives null when an event lacks that path, so such events are skipped instead
        /// of throwing.
        /// </summary>
        private static JToken Connection(JsonSocketClient events, string callId)
        {
            return events.Next(m => (string)m["eventType"] == "CallEvent" && (string)m["objectName"] == "551"
                && (string)m.SelectToken("genericCallEvent[0].m_Connections[0].m_connectionId") == callId)["genericCallEvent"][0]["m_Connections"][0];
        }

        private static void Callback(string query)
        {
            using (var client = new WebClient())
            {
                client.DownloadString(Host + query);
            }
        }

        private static int FreePort()
        {
            // Binding port 0 makes the system choose a free port. The listener is stopped at once
            // so the caller can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
