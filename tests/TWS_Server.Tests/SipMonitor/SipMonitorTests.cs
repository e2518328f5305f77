/*
 * Runs the whole program from Program.Start to Program.Stop against a SipTestPeer, which acts as
 * registrar and as the remote SIP party, and checks the test domain's monitor from outside. Each
 * test writes its configuration with SipTestData.Write using the peer's port, starts the program,
 * then watches SIP messages on the peer and JSON events on the program's JSON port. Program.Stop
 * and Remove run in a finally block, so the next test starts from the same database rows. The
 * monitor is looked up in the running program's list, so it is read between Start and Stop; the
 * last test keeps a reference to inspect it after Stop.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Telvirex.TWS.Server.SIP;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;
using static TWS_Server.Tests.SipTestData;

namespace TWS_Server.Tests
{
    /// <summary>The SIP domain monitor (001) from the program's start: the user's virtual SIP phone registers with the registrar
    /// (SipTestPeer on 127.0.0.1), takes calls on its lines and diverts them, is stopped and started from the web, and stopped by Shutdown.</summary>
    public class SipMonitorTests
    {
        /// <summary>
        /// Each test instance makes sure the AppDomain has an entry assembly before the program
        /// starts; after the first run Ensure finds one and returns at once.
        /// </summary>
        public SipMonitorTests() => TestEntryAssembly.Ensure();

        /// <summary>
        /// Single throws unless exactly one monitor serves the test domain; it reads
        /// Program.SipMonitors, so use it only while the program runs.
        /// </summary>
        private static CMonitor Monitor => TWS_Server_Console.Program.SipMonitors.Single(m => m.m_domain.Guid == Domain);

        [Fact]
        public void Start_RegistersTheVirtualPhone_ACallReachesALineWithItsCallEvent_DivertCallRedirectsIt()
        {
            // The peer is created first because its port goes into the PBX link and device
            // configuration; it is disposed only after the finally block, so it is still listening
            // while the program stops.
            using (var peer = new SipTestPeer())
            {
                // Saves the domain, its PBX link, the user with device 601 and queue 650, all
                // pointing at the peer's port, before Start reads them.
                Write(peer.Port);
                TWS_Server_Console.Program.Start();
                try
                {
                    // Connects to the program's JSON event port; Next below returns the first
                    // event that matches a predicate, so unrelated events are passed over.
                    using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                    {
                        // Registration happens in the background, so WaitFor polls the peer's
                        // Registered map every 100 ms, for up to ten seconds.
                        Assert.True(WaitFor(() => peer.Registered.ContainsKey(Phone)), "the virtual phone did not register");

                        // Invite returns the call id the peer used; later asserts use it to match
                        // responses and the event's connection id.
                        string callId = peer.Invite(Phone, "0611223344");
                        // A 180 shows the virtual phone took the call on one of its lines.
                        Assert.StartsWith("SIP/2.0 180", peer.WaitResponse(callId, 180));
                        // Matched on the phone number as object name, since the JSON stream also
                        // carries the program's other events.
                        JObject callEvent = events.Next(m => (string)m["eventType"] == "CallEvent" && (string)m["objectName"] == Phone);
                        Assert.Equal(User, (string)callEvent["userGuid"]);
                        // Traced here: the first connection of the first call object carries the
                        // SIP call id as connection id, 0611223344 as speaker and state Alerting.
                        JToken connection = callEvent["genericCallEvent"][0]["m_Connections"][0];
                        Assert.Equal(callId, (string)connection["m_connectionId"]);
                        Assert.Equal("0611223344", (string)connection["p_genericSpeakers"][0]["m_publicUserNumber"]);
                        Assert.Equal((int)EConnectionState.Alerting, (int)connection["m_currentState"]);
                        // A second call takes a second line, so the diverts below start with two
                        // lines in use.
                        string secondCallId = peer.Invite(Phone, "0611223345");
                        Assert.StartsWith("SIP/2.0 180", peer.WaitResponse(secondCallId, 180));
                        events.Next(m => (string)m["eventType"] == "CallEvent" && m.ToString().Contains(secondCallId)); // its line holds it

                        // DivertCall is called on the monitor's device 601 directly; with no
                        // DivertMethod parameter the phone answers the INVITE with a 302 redirect
                        // instead of a REFER.
                        Assert.Equal(EError.ErrorNone, Monitor.GetDevice(Phone).DivertCall(callId, "700"));
                        string redirect = peer.WaitResponse(callId, 300);
                        Assert.StartsWith("SIP/2.0 302", redirect);
                        // Contact carries the destination 700 at the peer's address and port.
                        Assert.Contains("sip:700@127.0.0.1:" + peer.Port, SipTestPeer.Header(redirect, "Contact"));
                        // Diversion names the diverting phone 601; its port is not fixed, so the
                        // pattern accepts any digits.
                        Assert.Matches(@"^<sip:601@127\.0\.0\.1:\d+>$", SipTestPeer.Header(redirect, "Diversion"));

                        // The second call is diverted past the first call's line, now idle; both lines are free again for three calls.
                        Assert.Equal(EError.ErrorNone, Monitor.GetDevice(Phone).DivertCall(secondCallId, "700"));
                        Assert.StartsWith("SIP/2.0 302", peer.WaitResponse(secondCallId, 300));
                        // All three new INVITEs ringing shows both diverted calls released their
                        // lines; the busy test shows that a fourth call in progress gets 486.
                        for (int line = 0; line < 3; line++)
                        {
                            Assert.StartsWith("SIP/2.0 180", peer.WaitResponse(peer.Invite(Phone, "061122335" + line), 180));
                        }
                    }
                }
                finally
                {
                    // Stop and Remove run even when an assert fails, so the next test does not
                    // meet a running program or this test's rows.
                    TWS_Server_Console.Program.Stop();
                    Remove();
                }
            }
        }

        /// <summary>A user's device on the server's SIP stack (protocol PJSIP) is monitored through a PJSIP account of the monitor:
        /// a call to it reaches the event clients (the account's CallEvent and, through the SIP provider, the device's) and its
        /// call log is saved when it ends.</summary>
        [Fact]
        public void Start_APJSIPDevicesCall_ReachesTheEventClientsThroughTheMonitor_ItsCallLogSavedWhenItEnds()
        {
            // A contact of its own, apart from the shared User, so the cleanup below removes only
            // this test's contact and the logs keyed by its guid.
            const string pjsipUser = "user-pjsip-test";
            using (var peer = new SipTestPeer())
            {
                Write(peer.Port);
                // Saved after Write has initialized CContext; the device is a soft phone with
                // protocol PJSIP, its proxy is the peer and its username is 602.
                CContext.Database.Save(new CContact
                {
                    Guid = pjsipUser, IsUser = true, DomainGuid = Domain,
                    Devices = new List<CDevice> { new CDevice { Guid = "device-pjsip-test", Number = "602", DomainGuid = Domain, Type = EDeviceType.DT_SOFTIP, Protocole = EProtocol.PJSIP,
                        SipConfiguration = new CSipConfiguration { Proxy = "127.0.0.1", ProxyPort = peer.Port, Username = "602" } } },
                });
                TWS_Server_Console.Program.Start();
                try
                {
                    using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                    using (var caller = SipQueueTests.Account("MC", "660"))
                    {
                        caller.Send(new { Command = "MakeCall", AccountId = "MC", Number = "602", resa_id = "" });
                        // Two call events reach the JSON clients for 602. This one is the
                        // account's, told apart by an object guid other than the device's guid.
                        JObject ofAccount = events.Next(m => (string)m["eventType"] == "CallEvent" && (string)m["objectName"] == "602" && (string)m["objectGuid"] != "device-pjsip-test");
                        Assert.Equal(pjsipUser, (string)ofAccount["userGuid"]);
                        // This one is the device's own event, passed on through the SIP provider,
                        // and it carries the same user guid.
                        JObject ofDevice = events.Next(m => (string)m["eventType"] == "CallEvent" && (string)m["objectGuid"] == "device-pjsip-test");
                        Assert.Equal(pjsipUser, (string)ofDevice["userGuid"]);
                        JToken connection = ofDevice["genericCallEvent"][0]["m_Connections"][0];
                        Assert.Equal((int)EConnectionState.Alerting, (int)connection["m_currentState"]);
                        // The device is free, so its alerting connection must not carry the busy
                        // reason; the caller shows as 660.
                        Assert.NotEqual((int)EStateReason.CrBusy, (int)connection["m_currentReason"]);
                        Assert.Equal("660", (string)connection["m_Users"][0]["m_publicUserNumber"]);

                        // The call id comes from the caller's own call event, because ClearCall
                        // needs it as Cid.
                        string cid = (string)caller.Next(m => (string)m["eventType"] == "CallEvent")["objectGuid"];
                        // Clearing before 602 answers makes the call a missed one.
                        caller.Send(new { Command = "ClearCall", AccountId = "MC", Cid = cid });
                        // A missed call: the log is saved, then the user's missed calls are counted (the save's last write).
                        Assert.True(WaitFor(() => CContext.Database.Queryable<CNotification>().Any(n => n.OwnerGuid == pjsipUser)), "no missed call");
                        // Once the notification exists, the call history and document were already
                        // written before it, so they are checked without waiting.
                        Assert.True(CContext.Database.Queryable<CCallHistory>().Any(h => h.UserGuid == pjsipUser), "no call log");
                        // Exactly one document belongs to this user; it must be closed, and its
                        // only speaker is the caller 660.
                        CDocument document = CContext.Database.Queryable<CDocument>().Single(d => d.OwnerGuid == pjsipUser);
                        Assert.False(document.IsOpen);
                        Assert.Equal("660", document.Call.Speakers.Single().Phone);
                    }
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    Remove();
                    // These rows are not covered by Remove: the PJSIP contact, plus the documents,
                    // history and notifications found by its guid and deleted by id list.
                    CContext.Database.Delete<CContact>(pjsipUser);
                    CContext.Database.Delete<CDocument>(CContext.Database.Queryable<CDocument>().Where(d => d.OwnerGuid == pjsipUser).Select(d => d.Guid).ToList(), 100);
                    CContext.Database.Delete<CCallHistory>(CContext.Database.Queryable<CCallHistory>().Where(h => h.UserGuid == pjsipUser).Select(h => h.Guid).ToList(), 100);
                    CContext.Database.Delete<CNotification>(CContext.Database.Queryable<CNotification>().Where(n => n.OwnerGuid == pjsipUser).Select(n => n.Guid).ToList(), 100);
                }
            }
        }

        [Fact]
        public void DivertCall_ByRefer_AnswersAndRefersToTheDestination_ATransferNotify200EndsTheCall()
        {
            using (var peer = new SipTestPeer())
            {
                // DivertMethod 1, owned by the user, makes DivertCall answer the call and send a
                // REFER instead of a 302. The (CRule)null cast picks the single-rule Write
                // overload with no rule.
                Write(peer.Port, (CRule)null, new CParameter { Name = "DivertMethod", Value = "1", OwnerGuid = User });
                TWS_Server_Console.Program.Start();
                try
                {
                    Assert.True(WaitFor(() => peer.Registered.ContainsKey(Phone)));
                    using var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]);
                    string callId = peer.Invite(Phone, "0611223344");
                    Assert.NotNull(peer.WaitResponse(callId, 180));
                    events.Next(m => (string)m["eventType"] == "CallEvent" && (string)m["objectName"] == Phone); // the line holds the call only after its 180

                    // The result is not asserted here; the outcome is checked on the wire: a 200
                    // to the INVITE, then a REFER in that dialog.
                    Monitor.GetDevice(Phone).DivertCall(callId, "700");
                    Assert.StartsWith("SIP/2.0 200", peer.WaitResponse(callId, 200));
                    string refer = peer.WaitRequest("REFER");
                    Assert.NotNull(refer);
                    // Refer-To is compared without its angle brackets and names 700 at the peer;
                    // Diversion again names 601.
                    Assert.Equal("sip:700@127.0.0.1:" + peer.Port, SipTestPeer.Header(refer, "Refer-To").Trim('<', '>'));
                    Assert.Matches(@"^<sip:601@127\.0\.0\.1:\d+>$", SipTestPeer.Header(refer, "Diversion"));

                    // A NOTIFY whose sipfrag body is a 200 reports that the transfer succeeded;
                    // the phone then ends its own leg with a BYE.
                    peer.SendInDialogue(callId, "NOTIFY", "Event: refer\r\nContent-Type: message/sipfrag\r\n", "SIP/2.0 200 OK\r\n");
                    Assert.NotNull(peer.WaitRequest("BYE"));
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    Remove();
                }
            }
        }

        [Fact]
        public void RequestsOutsideADialog_AFourthCallIsBusy_OptionsAnswered_InfoRefused()
        {
            using (var peer = new SipTestPeer())
            {
                Write(peer.Port);
                TWS_Server_Console.Program.Start();
                try
                {
                    Assert.True(WaitFor(() => peer.Registered.ContainsKey(Phone)));
                    // Three INVITEs occupy every line of the virtual phone.
                    for (int line = 0; line < 3; line++)
                    {
                        Assert.StartsWith("SIP/2.0 180", peer.WaitResponse(peer.Invite(Phone, "061122334" + line), 180));
                    }

                    // With every line in use, a fourth INVITE is refused with 486 Busy Here.
                    Assert.StartsWith("SIP/2.0 486", peer.WaitResponse(peer.Invite(Phone, "0611223349"), 200));
                    // Requests outside any dialog: OPTIONS is answered 200 and INFO is refused
                    // with 405.
                    Assert.StartsWith("SIP/2.0 200", peer.WaitResponse(peer.Request(Phone, "OPTIONS", "0611223349"), 200));
                    Assert.StartsWith("SIP/2.0 405", peer.WaitResponse(peer.Request(Phone, "INFO", "0611223349"), 200));
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    Remove();
                }
            }
        }

        [Fact]
        public void Start_AConnectedUsersPhoneIsLeftToTheUser_NoVirtualPhoneIsRegistered()
        {
            using (var peer = new SipTestPeer())
            {
                Write(peer.Port);
                CContact user = CContext.Database.Queryable<CContact>().Single(c => c.Guid == User);
                // A Connection presence marks the user as connected, so Start leaves device 601 to
                // the user and does not start its virtual phone.
                user.Presences = new List<CPresence> { new CPresence { Type = EPresenceType.Connection } };
                CContext.Database.Save(user);
                TWS_Server_Console.Program.Start();
                try
                {
                    // Checked right after Start with no wait: the number was never put in
                    // virtualSipDevice, and the peer has no registration for it.
                    Assert.DoesNotContain(Phone, Monitor.virtualSipDevice);
                    Assert.False(peer.Registered.ContainsKey(Phone));
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    Remove();
                }
            }
        }

        [Fact]
        public void WebUnRegisterThenWebRegister_StopAndStartTheUsersVirtualPhone()
        {
            using (var peer = new SipTestPeer())
            {
                Write(peer.Port);
                TWS_Server_Console.Program.Start();
                try
                {
                    Assert.True(WaitFor(() => peer.Registered.ContainsKey(Phone)));

                    // WebUnRegisterVirtualSip, with "TWS" and the phone number, returns NoError;
                    // the peer then loses the registration and the number leaves virtualSipDevice.
                    Assert.Equal(EError.NoError, Monitor.WebUnRegisterVirtualSip("TWS", Phone));
                    Assert.True(WaitFor(() => !peer.Registered.ContainsKey(Phone)), "still registered");
                    Assert.DoesNotContain(Phone, Monitor.virtualSipDevice);

                    // WebRegisterVirtualSip reverses it: the phone registers again and its number
                    // is back in virtualSipDevice.
                    Assert.Equal(EError.NoError, Monitor.WebRegisterVirtualSip("TWS", Phone));
                    Assert.True(WaitFor(() => peer.Registered.ContainsKey(Phone)), "not registered again");
                    Assert.Contains(Phone, Monitor.virtualSipDevice);
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    Remove();
                }
            }
        }

        [Fact]
        public void ProgramStop_ShutsTheMonitorDown_WhichUnregistersTheVirtualPhone()
        {
            using (var peer = new SipTestPeer())
            {
                Write(peer.Port);
                TWS_Server_Console.Program.Start();
                CMonitor monitor;
                try
                {
                    Assert.True(WaitFor(() => peer.Registered.ContainsKey(Phone)));
                    // The monitor is captured before Stop, because Monitor looks it up in the
                    // running program's list.
                    monitor = Monitor;
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    Remove();
                }

                // After Stop the monitor has been shut down: the peer loses the registration, the
                // status is Disconnected and the device's last error is MONITOR_DISABLED.
                Assert.True(WaitFor(() => !peer.Registered.ContainsKey(Phone)), "still registered");
                Assert.Equal(EServerStatus.Disconnected, monitor.m_Status);
                Assert.Equal(EServerError.MONITOR_DISABLED, monitor.GetDevice(Phone).m_LastError);
            }
        }
    }
}
