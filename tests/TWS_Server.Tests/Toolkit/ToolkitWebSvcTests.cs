/*
 * These tests drive the toolkit web service end to end over HTTP. Each test opens a SipTestPeer
 * and writes the toolkit settings for its port before Program.Start, so they are in place when the
 * service starts. It then calls service methods through Get, Post and GetInt and checks the XML or
 * integer answers. The finally block stops the program and removes the toolkit settings before the
 * using block disposes the peer, so each test starts from a fresh service.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;
using static TWS_Server.Tests.SipTestData;
using static TWS_Server.Tests.ToolkitTestClient;

namespace TWS_Server.Tests
{
    /// <summary>The toolkit web service (009) over HTTP from the program's start, with the SIP tests' domain: its user (token
    /// Token) has the device 601, whose virtual SIP phone registers at the test's SIP peer.</summary>
    public class ToolkitWebSvcTests
    {
        /// <summary>
        /// Builds the query shared by the device-scoped methods. For example, Q(Phone) +
        /// "&amp;szApp=TWS" gives tokenGuid=&lt;Token&gt;&amp;szDevice=601&amp;szApp=TWS.
        /// </summary>
        private static string Q(string device) => $"tokenGuid={Token}&szDevice={device}";

        [Fact]
        public void StoredToken_IsMyDevice_ResolveAndNormalizeNumbers_UserPresence()
        {
            using (var peer = new SipTestPeer())
            {
                WriteToolkit(peer.Port);
                // The stored number is kept reversed: read backwards, "443322116" is 611223344.
                // Those are the trailing digits shared by both spellings of the number resolved
                // below.
                CContext.Database.Save(new CContact { Guid = "contact-toolkit-test", DomainGuid = Domain, Lastname = "Martin", PhoneNumbers = new List<CPhoneNumber> { new CPhoneNumber { PhoneNumberReverse = "443322116" } } });
                // Gives the domain's user a username so that TWS_GetUserPresence below can find it
                // as jdoe.
                CContact user = CContext.Database.Queryable<CContact>().Single(c => c.Guid == User);
                user.UserInfos = new CUserInfos { Username = "jdoe" };
                CContext.Database.Save(user);
                TWS_Server_Console.Program.Start();
                try
                {
                    // TWS_IsMyDevice takes Device rather than szDevice, so Q is not used here.
                    Assert.Equal("true", Get("TWS_IsMyDevice", $"tokenGuid={Token}&Device={Phone}").Value);
                    Assert.Equal("false", Get("TWS_IsMyDevice", $"tokenGuid={Token}&Device=700").Value);
                    // %2B is the URL encoding of '+', so the service receives +33 6 11 22 33 44
                    // and still matches the contact.
                    Assert.Equal("Martin", Get("TWS_Resolve", $"tokenGuid={Token}&number=%2B33 6 11 22 33 44").Field("Lastname").Value);
                    var party = Get("TWS_ResolveForCall", $"tokenGuid={Token}&number=06 11 22 33 44");
                    Assert.Equal("Martin", party.Field("Lastname").Value);
                    // The public number comes back as given, with its spaces removed.
                    Assert.Equal("0611223344", party.Field("m_publicUserNumber").Value);
                    // Normalizing keeps the leading plus and drops the spaces and parentheses.
                    // Resolving, on the next line, answers the same digits without the plus.
                    Assert.Equal("+33611223344", Get("TWS_NormalizeNumber", $"tokenGuid={Token}&szTo=%2B33 (6) 11 22 33 44").Value);
                    Assert.Equal("33611223344", Get("TWS_ResolveNumber", $"tokenGuid={Token}&szTo=%2B33 6 11 22 33 44").Value);
                    var presence = Get("TWS_GetUserPresence", "username_or_email=jdoe");
                    Assert.Equal(User, presence.Field("userGuid").Value);
                    Assert.Equal("false", presence.Field("connected").Value);
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    RemoveToolkit();
                    CContext.Database.Delete<CContact>("contact-toolkit-test");
                }
            }
        }

        [Fact]
        public void WebUnRegisterAndRegisterVirtualSip_WebStopAndStartMonitor()
        {
            using (var peer = new SipTestPeer())
            {
                WriteToolkit(peer.Port);
                TWS_Server_Console.Program.Start();
                try
                {
                    // Registration happens after Start, so the test polls until the peer has seen
                    // the phone's REGISTER before it unregisters it.
                    Assert.True(WaitFor(() => peer.Registered.ContainsKey(Phone)));
                    // These toolkit methods answer 0 on success. The peer's registration table
                    // then shows the effect of each call.
                    Assert.Equal(0, GetInt("TWS_WebUnRegisterVirtualSip", Q(Phone) + "&szApp=TWS"));
                    Assert.True(WaitFor(() => !peer.Registered.ContainsKey(Phone)), "still registered");
                    Assert.Equal(0, GetInt("TWS_WebRegisterVirtualSip", Q(Phone) + "&szApp=TWS"));
                    Assert.True(WaitFor(() => peer.Registered.ContainsKey(Phone)), "not registered again");

                    // Monitoring is checked only by its return codes.
                    Assert.Equal(0, GetInt("TWS_WebStopMonitor", Q(Phone) + "&szApp=TWS"));
                    Assert.Equal(0, GetInt("TWS_WebStartMonitor", Q(Phone) + "&szApp=TWS"));
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    RemoveToolkit();
                }
            }
        }

        [Fact]
        public void CallControl_DivertCallRedirectsTheRingingCall_HoldIsNotASipPhonesJob()
        {
            using (var peer = new SipTestPeer())
            {
                WriteToolkit(peer.Port);
                TWS_Server_Console.Program.Start();
                try
                {
                    Assert.True(WaitFor(() => peer.Registered.ContainsKey(Phone)));
                    // The peer sends an INVITE to the phone. The 180 Ringing shows that the call
                    // is ringing on the virtual phone before call control is tried.
                    string callId = peer.Invite(Phone, "0611223344");
                    Assert.NotNull(peer.WaitResponse(callId, 180));

                    // Holding a ringing call on a SIP phone answers ErrorFunctionFailed.
                    Assert.Equal((int)EError.ErrorFunctionFailed, GetInt("TWS_HoldCall", Q(Phone) + "&szCall=" + callId));
                    Assert.Equal(0, GetInt("TWS_DivertCall", Q(Phone) + "&szCall=" + callId + "&szTo=700"));
                    string redirect = peer.WaitResponse(callId, 300);
                    Assert.StartsWith("SIP/2.0 302", redirect);
                    Assert.Contains("sip:700@127.0.0.1:" + peer.Port, SipTestPeer.Header(redirect, "Contact"));
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    RemoveToolkit();
                }
            }
        }

        [Fact]
        public void Forwards_SetQueriedAndAllSetByPost_AgentStateAndDeviceSetsFromTheMonitor()
        {
            using (var peer = new SipTestPeer())
            {
                WriteToolkit(peer.Port);
                TWS_Server_Console.Program.Start();
                try
                {
                    // intType=0 sets the immediate forward, which the query shows as the Imm
                    // field.
                    Assert.Equal(0, GetInt("TWS_SetForwardOnByDevice", Q(Phone) + "&szTo=700&intType=0"));
                    Assert.Equal("700", Get("TWS_QueryDeviceForwardInfoByDevice", Q(Phone)).Field("Imm").Value);
                    // The doubled braces are literal braces in the interpolated JSON. One POST
                    // deletes the Imm forward to 700 and sets a Busy forward to 710.
                    var all = Post("TWS_SetAllForwards", $"{{\"tokenGuid\":\"{Token}\",\"userGuid\":\"{User}\",\"fwdToDelete\":{{\"Imm\":\"700\"}},\"fwdToSet\":{{\"Busy\":\"710\"}}}}");
                    Assert.Equal("710", all.Field("Busy").Value);
                    // intType=2 clears the Busy forward. The query then reports Busy as an element
                    // whose nil attribute is "true".
                    Assert.Equal(0, GetInt("TWS_SetForwardOffByDevice", Q(Phone) + "&intType=2"));
                    Assert.Equal("true", Get("TWS_QueryDeviceForwardInfoByDevice", Q(Phone)).Field("Busy").Attributes().Single(a => a.Name.LocalName == "nil").Value);

                    // With no agent logged in, the agent state query answers -1.
                    Assert.Equal(-1, GetInt("TWS_QueryAgentState", Q(Phone)));
                    // the agent's password goes in the body of a POST
                    Assert.Equal((int)EError.ErrorFunctionFailed, int.Parse(Post("TWS_AgentLogin", $"{{\"tokenGuid\":\"{Token}\",\"szDevice\":\"{Phone}\",\"agentDevice\":\"{Phone}\",\"agentID\":\"A1\",\"agentGroup\":\"G1\",\"password\":\"1234\"}}").Value));
                    Assert.Empty(Get("TWS_GetMyDeviceSetList", Q(Phone)).Elements());
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    RemoveToolkit();
                }
            }
        }

        [Fact]
        public void EventService_ACallsEventComesBackFromGetEventAndWaitForGenericEvent()
        {
            using (var peer = new SipTestPeer())
            {
                WriteToolkit(peer.Port);
                TWS_Server_Console.Program.Start();
                try
                {
                    Assert.True(WaitFor(() => peer.Registered.ContainsKey(Phone)));
                    // The returned id identifies this event session for TWS_GetEvent and for the
                    // disconnect at the end.
                    string eventId = Get("TWS_ConnectToEventService", "tokenGuid=" + Token).Value;
                    // The wait is started on a pool task before the INVITE, and the half-second
                    // sleep gives it time to reach the server before the call event is raised.
                    Task<System.Xml.Linq.XElement> waiting = Task.Run(() => Post("TWs_WaitForGenricEvent", "{}"));
                    System.Threading.Thread.Sleep(500);
                    string callId = peer.Invite(Phone, "0611223344");

                    var callEvent = Get("TWS_GetEvent", "eventId=" + eventId);
                    // The type attribute carries a namespace prefix, and splitting on ':' keeps
                    // only the class name.
                    Assert.Equal("CTLKCallEvent", callEvent.Attributes().Single(a => a.Name.LocalName == "type").Value.Split(':').Last());
                    Assert.Equal(Phone, callEvent.Field("objectName").Value);
                    Assert.Equal(callId, callEvent.Field("m_connectionId").Value);
                    // Result blocks until the waiting POST returns with the call event.
                    Assert.Equal("CallEvent", waiting.Result.Field("eventType").Value);
                    Assert.Equal(0, GetInt("TWS_DisconnectFromEventService", "eventId=" + eventId));
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    RemoveToolkit();
                }
            }
        }

        [Fact]
        public void CallData_SetGetChangeKey_ApiKeys_CreateListDelete()
        {
            using (var peer = new SipTestPeer())
            {
                WriteToolkit(peer.Port);
                TWS_Server_Console.Program.Start();
                try
                {
                    // The first store with add=true succeeds. A second add on the same key answers
                    // -1 and keeps the first data, as the read of call-2 shows.
                    Assert.Equal(0, GetInt("TWS_SetCallData", "key=call-1&data=order 42&add=true"));
                    Assert.Equal(-1, GetInt("TWS_SetCallData", "key=call-1&data=other&add=true"));
                    // Changing the key moves the stored data from call-1 to call-2.
                    Assert.Equal(0, GetInt("TWS_ChangeKeyCallData", "oldkey=call-1&newkey=call-2"));
                    Assert.Equal("order 42", Get("TWS_GetCallData", "key=call-2").Value);

                    // The created key's Guid is read back from the listing for the same company.
                    string keyGuid = Get("TWS_CreateApiKey", "servername=garant&guidCompany=company-toolkit-test&ownerguid=" + User).Field("Guid").Value;
                    Assert.Equal(keyGuid, Get("TWS_GetApiKeys", "guidCompany=company-toolkit-test").Field("Guid").Value);
                    // A successful delete returns an ErrorMessage marked nil. Afterwards the
                    // company's list holds no CApiKey element.
                    Assert.True(Get("TWS_DeleteApiKey", "apiKeyGuid=" + keyGuid).Field("ErrorMessage").Attributes().Any(a => a.Name.LocalName == "nil"));
                    Assert.Null(Get("TWS_GetApiKeys", "guidCompany=company-toolkit-test").Field("CApiKey"));
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    RemoveToolkit();
                }
            }
        }

        [Fact]
        public void UnknownTokenOrDeviceOrKey_AnswerTheDocumentedErrors()
        {
            using (var peer = new SipTestPeer())
            {
                WriteToolkit(peer.Port);
                TWS_Server_Console.Program.Start();
                try
                {
                    // An unknown token gives INVALIDARGUMENT. A device the user lacks, 999, gives
                    // Error_Missing_Device. An unknown call data key or event id gives -1.
                    Assert.Equal((int)EError.INVALIDARGUMENT, GetInt("TWS_MakeCall", "tokenGuid=unknown&szDevice=601&szTo=700"));
                    Assert.Equal((int)EError.Error_Missing_Device, GetInt("TWS_HoldCallActive", Q("999")));
                    Assert.Equal("-1", Get("TWS_GetCallData", "key=unknown").Value);
                    Assert.Equal(-1, GetInt("TWS_DisconnectFromEventService", "eventId=unknown"));
                }
                finally
                {
                    TWS_Server_Console.Program.Stop();
                    RemoveToolkit();
                }
            }
        }
    }
}
