/*
 * Exercises the client library against the running server program and local resources.
 * CEventManager connects to the program's JSON event port. Events it receives are published on
 * CMessengerManager channels, each keyed by a guid or parameter name that a test registers
 * beforehand. Every test registers a recipient, and its finally block unregisters it so later
 * tests get no stray messages. Other tests type parameters and save a change through a web service
 * and the local profile, and store, list and remove files in a fresh client database.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.SIP;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Manager;
using TWS_Manager.Manager.libs;
using TWS_Models;
using TWS_Models.LocalDatabase;
using TWS_Models.Messenger;
using Xunit;

namespace TWS_Server.Tests
{
    /// <summary>The client library (006): the event manager against the program's event port, the parameters, the local files.</summary>
    public class ManagerTests
    {
        /// <summary>
        /// Builds a new user on each call, with a fixed guid and token, that shares the singleton
        /// CParameters.Instance.
        /// </summary>
        private static CUser User() => new CUser { Guid = "user-sip-210", Token = new CToken { Guid = "token-sip-210", UserGuid = "user-sip-210" }, Parameters = CParameters.Instance };

        /// <summary>
        /// Points the client library's JSON event connection at loopback on the given port. It must
        /// run before a CEventManager is constructed.
        /// </summary>
        private static void EventPort(int port)
        {
            CTwsManager.Ports.JSON.Servername = "127.0.0.1";
            CTwsManager.Ports.JSON.Port = port;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 50 times, 100 ms apart, about 5 seconds. It then checks once more, so a
            // condition that turns true during the last sleep still passes.
            for (int i = 0; i < 50 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void Events_AServerCallAndARelayedNotificationReachTheirChannels_ARepeatedCallEventIsDropped()
        {
            var recipient = new object();
            var serverCalls = new BlockingCollection<CGenericCCo[]>();
            var clientCalls = new BlockingCollection<CGenericCCo[]>();
            var notifications = new BlockingCollection<CNotification>();
            // The channels are registered before Start so that no event published in the meantime
            // is missed. The call channel is keyed by account guid, and the notification channel
            // by user guid.
            CMessengerManager.GENERICEVENT_CALL.Register<CGenericCCo[]>(recipient, serverCalls.Add, "guid-M");
            CMessengerManager.GENERICEVENT_CALL.Register<CGenericCCo[]>(recipient, clientCalls.Add, "guid-X");
            CMessengerManager.GENERICEVENT_NOTIFICATION.Register<CNotification>(recipient, notifications.Add, "user-sip-210");
            TWS_Server_Console.Program.Start();
            try
            {
                EventPort(CContext.Ports[EPortsName.JSON.ToString()]);
                // Stores the user's token so the server relays what this manager sends. The next
                // test shows that unknown tokens are not relayed.
                CContext.Database.Save(User().Token);
                var manager = new CEventManager(User(), EApplication.EApplication_TWS, "ManagerTests");
                Assert.True(manager.IsConnected);
                Assert.Equal("127.0.0.1", manager.LocalIp);

                // Account M, number 400 with guid guid-M, is set up by calling the SIP service
                // directly. Account A, number 401, is set up over the PJSIP services port.
                PJSIPService.Instance.OnInitAccountForMonitorService(new PlugIn.InitAccount { AccountId = "M", userGuid = "guid-M", UserName = "400", Proxy = "127.0.0.1", Password = "pw" }, null);
                PJSIPService.Instance.OnRegister(null, new PlugIn.Register { AccountId = "M" });
                using (var a = new JsonSocketClient(CContext.Ports[EPortsName.TWS_PJSIPServices.ToString()]))
                {
                    // Each Next reads the reply to the connection or to the command before it, so
                    // commands are sent one at a time.
                    a.Next();
                    a.Send(new { Module = "SIP", Command = "InitAccount", AccountId = "A", userGuid = "guid-A", UserName = "401", Proxy = "127.0.0.1", Password = "pw" });
                    a.Next();
                    a.Send(new { Module = "SIP", Command = "Register", AccountId = "A" });
                    a.Next();
                    a.Send(new { Command = "MakeCall", AccountId = "A", Number = "400", resa_id = "" });
                    // A calls 400, and the event arrives on the channel keyed guid-M, showing the
                    // Alerting connection of caller 401.
                    Assert.True(serverCalls.TryTake(out CGenericCCo[] call, 5000), "no call event on GENERICEVENT_CALL");
                    Assert.Contains(call[0].m_Connections, c => c.m_currentState == EConnectionState.Alerting && c.m_Users[0].m_publicUserNumber == "401");
                }

                // The notification goes out through the server and comes back on the channel keyed
                // by its userGuid.
                manager.SendGenericEvent(new CGenericEvent { eventType = "NotificationEvent", userGuid = "user-sip-210", genericNotificationEvent = new CNotification { Summary = "3 missed calls" } });
                Assert.True(notifications.TryTake(out CNotification notification, 5000), "no notification on GENERICEVENT_NOTIFICATION");
                Assert.Equal("3 missed calls", notification.Summary);

                var callEvent = new CGenericEvent
                {
                    eventType = "CallEvent", userGuid = "guid-X", objectName = "210",
                    genericCallEvent = new[] { new CGenericCCo { m_ccoId = "cco-1", m_Connections = new[] { new CGenericConnection { m_deviceNumber = "210", m_callLogId = "log-1" } } } },
                };
                manager.SendGenericEvent(callEvent);
                // The same call event is sent twice. Only one may reach guid-X, and the empty
                // second take within a second confirms that the repeat was dropped.
                manager.SendGenericEvent(callEvent);
                Assert.True(clientCalls.TryTake(out CGenericCCo[] relayed, 5000));
                Assert.Equal("cco-1", relayed[0].m_ccoId);
                Assert.False(clientCalls.TryTake(out _, 1000), "the repeated call event was sent");
            }
            finally
            {
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister(recipient);
                TWS_Server_Console.Program.Stop();
            }
        }

        [Fact]
        public void Events_OfAClientThatAnnouncedNoStoredToken_AreNotRelayed()
        {
            TWS_Server_Console.Program.Start();
            try
            {
                CContext.Database.Save(User().Token);
                int port = CContext.Ports[EPortsName.JSON.ToString()];
                using (var listener = new JsonSocketClient(port))
                using (var stranger = new JsonSocketClient(port))
                using (var client = new JsonSocketClient(port))
                {
                    // The stranger sends first, so if its notification were relayed, the listener
                    // would receive it before the client's.
                    stranger.Send(new { token = "token-unknown" });
                    stranger.Send(new { eventType = "NotificationEvent", objectName = "stranger" });
                    client.Send(new { token = "token-sip-210" });
                    client.Send(new { eventType = "NotificationEvent", objectName = "client" });
                    Func<Newtonsoft.Json.Linq.JObject, bool> notification = m => (string)m["eventType"] == "NotificationEvent";
                    Assert.Equal("client", (string)listener.Next(notification)["objectName"]);
                    // A second wait with a limit of 1 must fail, proving that the stranger's
                    // notification never arrived.
                    Assert.Throws<Xunit.Sdk.XunitException>(() => listener.Next(notification, 1));
                }
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
            }
        }

        [Fact]
        public void Events_AMessageThatIsNotJsonGoesToTheServerChannel()
        {
            TestContext.Fresh();
            var recipient = new object();
            var serverEvents = new BlockingCollection<CServerEvent>();
            CMessengerManager.GENERICEVENT_SERVER.Register<CServerEvent>(recipient, serverEvents.Add);
            // Port 0 lets the system pick a free port. The listener then acts as the server the
            // manager connects to.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                EventPort(((IPEndPoint)listener.LocalEndpoint).Port);
                // The constructor connects on its own, so the object is not kept.
                new CEventManager(User(), EApplication.EApplication_TWS, "ManagerTests");
                using (Socket server = listener.AcceptSocket())
                {
                    // Plain text ended by a zero byte. It comes out as a server event with the
                    // text, without the zero byte, and type EventMessage.
                    server.Send(Encoding.UTF8.GetBytes("Server is restarting\0"));
                    Assert.True(serverEvents.TryTake(out CServerEvent serverEvent, 5000));
                    Assert.Equal("Server is restarting", serverEvent.Message);
                    Assert.Equal("EventMessage", serverEvent.EventType);
                }
            }
            finally
            {
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister(recipient);
                listener.Stop();
            }
        }

        [Fact]
        public void Parameters_SetParametersTypesThem_AChangeIsSavedThroughTheWebServiceAndInTheLocalProfile()
        {
            string root = TestContext.Fresh();
            CTwsManager.DbLiteManager = new CDbLiteManager(Path.Combine(root, "client.db"));
            // Opens and closes a listener only to find a free port for the web service.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var web = TwsWebService.Program.Start(port);
            CTwsManager.TWS_Url = "http://127.0.0.1:" + port;
            var recipient = new object();
            var preferences = new BlockingCollection<CMiniParameter>();
            // The preference channel is keyed by parameter name, so only DivertMethod changes are
            // delivered here.
            CMessengerManager.PREFERENCECHANGED.Register<CMiniParameter>(recipient, preferences.Add, "DivertMethod");
            try
            {
                // Values arrive as strings and are typed per parameter: "1" becomes an int, "True"
                // a bool, "TYPE_IFBUSY" an enum. Names with a number suffix join the matching
                // list. The unknown name only must not throw.
                CParameters parameters = CTwsManager.ParameterManager.SetParameters(new[]
                {
                    new CMiniParameter { Name = "DivertMethod", Value = "1" }, new CMiniParameter { Name = "ModifyRules", Value = "True" },
                    new CMiniParameter { Name = "ForwardType", Value = "TYPE_IFBUSY" }, new CMiniParameter { Name = "NoSuchParameter", Value = "x" },
                    new CMiniParameter { Name = "QueueForwardNumbers1", Value = "0611223344" }, new CMiniParameter { Name = "QueueOptions1", Value = "record" },
                });
                Assert.Equal(1, parameters.DivertMethod.Value);
                Assert.True(parameters.ModifyRules.Value);
                Assert.Equal(EForwardType.TYPE_IFBUSY, parameters.ForwardType.Value);
                Assert.Contains(parameters.QueueForwardNumbers, q => q.MiniParameter.Name == "QueueForwardNumbers1" && q.Value == "0611223344");
                Assert.Contains(parameters.QueueOptions, q => q.MiniParameter.Name == "QueueOptions1" && q.Value == "record");

                // Saves a user row with User()'s guid, so GetFirst below has a profile to update.
                CTwsManager.DbLiteManager.Save(new CUserDb { Guid = "user-sip-210" });
                CListenerParameters.Init(parameters, User());
                // A single change, after Init, fans out three ways: the preference channel, the
                // web service keyed by token, and the local profile. The last two are written
                // asynchronously, so they are polled.
                parameters.DivertMethod.Value = 0;
                Assert.True(preferences.TryTake(out CMiniParameter changed, 5000));
                Assert.Equal("0", changed.Value);
                Assert.True(WaitFor(() => web.Parameters.TryGetValue("token-sip-210", out var saved) && saved["DivertMethod"] == "0"), "not saved through the web service");
                Assert.True(WaitFor(() => CTwsManager.DbLiteManager.GetFirst<CUserDb>().UserProfile.Parameters.Any(p => p.Name == "DivertMethod" && p.Value == "0")), "not saved in the local profile");
            }
            finally
            {
                // Reset removes the listeners so that later parameter changes in other tests are
                // not saved.
                CListenerParameters.Reset();
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister(recipient);
                web.Stop();
            }
        }

        [Fact]
        public void Files_SaveLoadLoadAllExistsRemove_AMissingFileLoadsAsNull_SaveStreamAsFile()
        {
            string root = TestContext.Fresh();
            CTwsManager.DbLiteManager = new CDbLiteManager(Path.Combine(root, "client.db"));
            var files = new CFilesManager();
            // Files are keyed by a guid-like path and keep their own name.
            files.Save("voicemail/1", "greeting.wav", new MemoryStream(Encoding.UTF8.GetBytes("hello")));
            files.Save("voicemail/2", "busy.wav", new MemoryStream(Encoding.UTF8.GetBytes("busy")));
            files.Save("picture/1", "me.png", new MemoryStream(Encoding.UTF8.GetBytes("png")));

            CFile greeting = files.Load("voicemail/1");
            Assert.Equal("greeting.wav", greeting.Name);
            // Size counts the 5 bytes of "hello".
            Assert.Equal(5, greeting.Size);
            // LoadAll with the prefix "voicemail/" returns both voicemails but not the picture.
            // The guids are sorted because the order they come back in is not fixed.
            Assert.Equal(new[] { "voicemail/1", "voicemail/2" }, files.LoadAll("voicemail/").Select(f => f.Guid).OrderBy(g => g));
            Assert.True(files.Exists("picture/1"));
            Assert.True(files.Remove("picture/1"));
            Assert.False(files.Exists("picture/1"));
            // Once a file is removed, or if it is missing, Load returns null rather than throwing.
            Assert.Null(files.Load("picture/1"));

            // Writes the loaded stream's contents to greeting.wav in the given directory.
            CFilesManager.SaveStreamAsFile(Path.Combine(root, "out", "voicemail"), greeting.Stream, "greeting.wav");
            Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "out", "voicemail", "greeting.wav")));
        }
    }
}
