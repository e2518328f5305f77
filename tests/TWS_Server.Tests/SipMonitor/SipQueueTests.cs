/*
 * Drives queue 650 through the running program, using two PJSIP accounts on the program's PJSIP
 * command socket: caller 660 and agent 661. QueueCall writes the configuration and a one-second
 * announcement file, starts the program, opens the JSON event client and both accounts, and has
 * the caller dial 650. It then hands the three clients to a test's check; Stop, Remove and
 * deleting the announcement run in a finally block. Checks pick call events by the state of the
 * event's own connection, and check the queue's call log and document in the database.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;
using static TWS_Server.Tests.SipTestData;

namespace TWS_Server.Tests
{
    /// <summary>The phone queue 650 (001's CQueueManager and routing script) from the program's start: a caller and an agent are
    /// accounts of the PJSIP command socket; the queue's rule routes the call; the queue's call log is saved at the end.</summary>
    public class SipQueueTests
    {
        public SipQueueTests() => TestEntryAssembly.Ensure();

        /// <summary>
        /// Handshake order: the socket first sends Init, then InitAccount and Register must each be
        /// answered OK before the client is returned. The caller owns the client and disposes it.
        /// </summary>
        internal static JsonSocketClient Account(string accountId, string number)
        {
            var client = new JsonSocketClient(CContext.Ports[EPortsName.TWS_PJSIPServices.ToString()]);
            Assert.Equal("Init", (string)client.Next()["Command"]);
            client.Send(new { Module = "SIP", Command = "InitAccount", AccountId = accountId, userGuid = "guid-" + accountId, UserName = number, Proxy = "127.0.0.1", Password = "pw" });
            Assert.Equal("OK", (string)client.Next()["Message"]);
            client.Send(new { Module = "SIP", Command = "Register", AccountId = accountId });
            Assert.Equal("OK", (string)client.Next()["Message"]);
            return client;
        }

        /// <summary>A PCM WAV of a constant level (every sample 0x2020), 8 kHz 16 bits mono.</summary>
        private static byte[] Wav(int seconds)
        {
            var wav = new MemoryStream();
            using (var writer = new BinaryWriter(wav))
            {
                // 8000 samples per second at 2 bytes each gives 16000 data bytes per second;
                // Wav(1) is 16000 data bytes after a 44-byte header.
                int size = 16000 * seconds;
                // The RIFF size is 36 plus the data size, which counts every byte after the RIFF
                // size field.
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + size); writer.Write("WAVEfmt ".ToCharArray());
                // fmt chunk: 16 bytes long, format 1 (PCM), 1 channel, 8000 Hz, 16000 bytes per
                // second, block align 2, 16 bits per sample.
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(16000); writer.Write((short)2); writer.Write((short)16);
                // Every data byte is 0x20, so each 16-bit sample reads 0x2020 in either byte
                // order.
                writer.Write("data".ToCharArray()); writer.Write(size); writer.Write(Enumerable.Repeat((byte)0x20, size).ToArray());
            }

            // MemoryStream.ToArray still works after the writer has closed the stream.
            return wav.ToArray();
        }

        private static JToken Connection(JObject callEvent)
        {
            // Flattens the connections of every call object in the event and picks the one whose
            // id is the event's object guid; Single throws if there is none or more than one.
            return callEvent["genericCallEvent"].SelectMany(cco => cco["m_Connections"]).Single(c => (string)c["m_connectionId"] == (string)callEvent["objectGuid"]);
        }

        private static Func<JObject, bool> CallEvent(EConnectionState state)
        {
            // For example, CallEvent(Alerting) on the agent's client matches the forwarded call
            // ringing there, and skips other events from that account.
            return m => (string)m["eventType"] == "CallEvent" && (int)Connection(m)["m_currentState"] == (int)state;
        }

        /// <summary>Runs the program with the queue's rule (and parameters), a caller 660 and an agent 661, the caller calling the queue.</summary>
        private static void QueueCall(CRule rule, Action<JsonSocketClient, JsonSocketClient, JsonSocketClient> check, params CParameter[] parameters)
        {
            // Writes the configuration with these rules and parameters at the registrar's port,
            // then runs the shared flow.
            QueueCall(port => Write(port, rule, parameters), check);
        }

        private static void QueueCall(Action<int> write, Action<JsonSocketClient, JsonSocketClient, JsonSocketClient> check)
        {
            using (var registrar = new SipTestPeer())
            {
                write(registrar.Port);
                // The queue's default announcement, where CQueueManager.GetAnnouncement looks for it (a Windows path: one file name here).
                string announcement = CContext.DataPath + "\\TWS_MediaServer\\TWS-ALT\\" + QueueNumber + ".wav";
                // Wav(1) gives a one-second announcement.
                File.WriteAllBytes(announcement, Wav(1));
                TWS_Server_Console.Program.Start();
                try
                {
                    using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                    using (var caller = Account("QC", "660"))
                    using (var agent = Account("QA", "661"))
                    {
                        // The call starts only after both accounts are registered, so the agent
                        // can be reached when a rule forwards the call.
                        caller.Send(new { Command = "MakeCall", AccountId = "QC", Number = QueueNumber, resa_id = "" });
                        check(events, caller, agent);
                    }
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    Remove();
                    File.Delete(announcement);
                }
            }
        }

        [Fact]
        public void ImmediateRule_TheCallIsQueuedAnsweredAndForwarded_ItsLogSavedWithTheCallersCardWhenTheAgentAnswers()
        {
            QueueCall(port =>
            {
                // Writes an unconditional rule to 661, plus a contact whose reverse number is
                // built with the dialing plan from 660, so the log can carry the caller's card.
                Write(port, QueueRule(EForwardType.TYPE_UNCONDITIONAL, "661"));
                CContext.Database.Save(new CContact { Guid = "contact-660", PersonGuid = "person-660", DomainGuid = Domain, Firstname = "Ana", Lastname = "Caller",
                    PhoneNumbers = new System.Collections.Generic.List<CPhoneNumber> { new CPhoneNumber { PhoneNumberReverse = CContext.Controllers.DialingPlan.NormalizeNumberForReverse(Domain, "660") } } });
            }, (events, caller, agent) =>
            {
                // The queue event carries the queue guid as user, 650 as object name, state
                // ucdRandomCco and the caller 660.
                JObject queued = events.Next(m => (string)m["eventType"] == "CallQueueEvent");
                Assert.Equal(new[] { Queue, QueueNumber }, new[] { (string)queued["userGuid"], (string)queued["objectName"] });
                Assert.Equal((int)ECCoState.ucdRandomCco, (int)queued["genericCallQueueEvent"][0]["m_ccoState"]);
                Assert.Equal("660", (string)queued["genericCallQueueEvent"][0]["m_QueueConnections"]["m_Users"]["m_publicUserNumber"]);

                // The forwarded call rings at the agent with the caller 660, and with 650 as the
                // last party that redirected it.
                JObject forwarded = agent.Next(CallEvent(EConnectionState.Alerting));
                Assert.Equal("660", (string)Connection(forwarded)["m_Users"][0]["m_publicUserNumber"]);
                Assert.Equal(QueueNumber, (string)Connection(forwarded)["genericLastRedirectedUser"]["m_publicUserNumber"]);
                // The caller sees Connected because the queue answered the call before forwarding
                // it.
                caller.Next(CallEvent(EConnectionState.Connected));

                // The agent answering ends the queue's call; its log has alerting device 650,
                // answering device 661, contact number 660, and a closed document carrying the
                // caller's card.
                agent.Send(new { Command = "AnswerCall", AccountId = "QA", Cid = (string)forwarded["objectGuid"] });
                Assert.True(WaitFor(() => CContext.Database.Queryable<CCallHistory>().Any(h => h.UserGuid == Queue)), "no call log");
                CCallHistory log = CContext.Database.Queryable<CCallHistory>().Single(h => h.UserGuid == Queue);
                Assert.Equal(new[] { QueueNumber, "661", "660" }, new[] { log.AlertingDevice, log.AnsweringDevice, log.ContactPhoneNumber });
                CDocument document = CContext.Database.Queryable<CDocument>().Single(d => d.OwnerGuid == Queue);
                Assert.False(document.IsOpen);
                Assert.Equal(QueueNumber, document.Call.Device);
                Assert.Contains(document.Call.Speakers, sp => sp.PersonGuid == "person-660" && sp.Lastname == "Caller" && sp.Phone == "660");
            });
        }

        /// <summary>The queue answers the call and plays its announcement to the caller until the rule forwards it.</summary>
        [Fact]
        public void NoAnswerRule_TheCallerHearsTheAnnouncement_ForwardedOnlyAfterTheWait()
        {
            // WAITTIMENOREPLY 3, owned by the queue for the RUL application, is the wait before
            // the no-answer rule forwards the call.
            var wait = new CParameter { Name = "WAITTIMENOREPLY", Value = "3", OwnerGuid = Queue, Application = CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.RUL) };
            QueueCall(QueueRule(EForwardType.TYPE_IFNOANSWER, "661"), (events, caller, agent) =>
            {
                // The clock starts before the caller's Connected event; the range from 2500 to
                // 8000 ms around the three-second wait shows the forward came after it, not at
                // once.
                var clock = Stopwatch.StartNew();
                string cid = (string)caller.Next(CallEvent(EConnectionState.Connected))["objectGuid"];
                string heard = Path.Combine(CContext.DataPath, "heard.wav");
                // Records what the caller hears while the queue holds it.
                caller.Send(new { Command = "RecordStart", AccountId = "QC", Cid = cid, FileName = heard });
                JObject forwarded = agent.Next(CallEvent(EConnectionState.Alerting));
                Assert.InRange(clock.ElapsedMilliseconds, 2500, 8000);
                Assert.Equal("660", (string)Connection(forwarded)["m_Users"][0]["m_publicUserNumber"]);
                caller.Send(new { Command = "RecordStop", AccountId = "QC", Cid = cid });
                caller.Next(m => (string)m["Command"] == "RecordStop");
                // A 0x20 byte in the recording past a 44-byte header shows the announcement
                // reached the caller.
                Assert.Contains((byte)0x20, File.ReadAllBytes(heard).Skip(44));
            }, wait);
        }

        /// <summary>A dPCV rule forwards only when all the users authorized for the queue are busy; else it is passed over and the
        /// next rule (here: clear the call) is played.</summary>
        [Fact]
        public void AllUsersBusyRule_ForwardsWhenTheyAreBusy_ElseTheNextRulePlays()
        {
            // Runs the whole program twice: once with the authorized user busy, once not.
            foreach (bool busy in new[] { true, false })
            {
                QueueCall(port =>
                {
                    // Priority 1 is a dPCV rule to 661 and priority 2 clears the call; User is
                    // authorized for the queue, and its presence is busy only when StatusBusy is
                    // CONNECTED.
                    Write(port, new[] { QueueRule(EForwardType.TYPE_dPCV, "661", 1), QueueRule(EForwardType.TYPE_UNCONDITIONAL, ETWSGlobalName.EndUser.ToString(), 2) });
                    CContext.Database.Save(new CAuthorization { SomethingGuid = Queue, UserGuid = User, UserType = EGuidType.User });
                    CContact user = CContext.Database.Queryable<CContact>().Single(c => c.Guid == User);
                    user.Presences = new System.Collections.Generic.List<CPresence> { new CPresence { Type = EPresenceType.Connection, StatusBusy = busy ? "CONNECTED" : "" } };
                    CContext.Database.Save(user);
                }, (events, caller, agent) =>
                {
                    // Busy: the dPCV rule forwards and the agent rings. Not busy: the rule is
                    // passed over, and the second rule ends the caller's call.
                    if (busy)
                        Assert.Equal("660", (string)Connection(agent.Next(CallEvent(EConnectionState.Alerting)))["m_Users"][0]["m_publicUserNumber"]);
                    else
                        caller.Next(CallEvent(EConnectionState.Terminated));
                });
            }
        }

        [Fact]
        public void EndUserRule_ClearsTheCall()
        {
            QueueCall(QueueRule(EForwardType.TYPE_UNCONDITIONAL, ETWSGlobalName.EndUser.ToString()), (events, caller, agent) =>
            {
                // The EndUser rule ends the caller's call, and a closed document for the queue
                // shows its log was still saved.
                caller.Next(CallEvent(EConnectionState.Terminated));
                Assert.True(WaitFor(() => CContext.Database.Queryable<CDocument>().Any(d => d.OwnerGuid == Queue && !d.IsOpen)), "no call log");
            });
        }
    }
}
