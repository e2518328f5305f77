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
        private static string Q(string device) => $"tokenGuid={Token}&szDevice={device}";

        [Fact]
        public void StoredToken_IsMyDevice_ResolveAndNormalizeNumbers_UserPresence()
        {
            using (var peer = new SipTestPeer())
            {
                WriteToolkit(peer.Port);
                CContext.Database.Save(new CContact { Guid = "contact-toolkit-test", DomainGuid = Domain, Lastname = "Martin", PhoneNumbers = new List<CPhoneNumber> { new CPhoneNumber { PhoneNumberReverse = "443322116" } } });
                CContact user = CContext.Database.Queryable<CContact>().Single(c => c.Guid == User);
                user.UserInfos = new CUserInfos { Username = "jdoe" };
                CContext.Database.Save(user);
                TWS_Server_Console.Program.Start();
                try
                {
                    Assert.Equal("true", Get("TWS_IsMyDevice", $"tokenGuid={Token}&Device={Phone}").Value);
                    Assert.Equal("false", Get("TWS_IsMyDevice", $"tokenGuid={Token}&Device=700").Value);
                    Assert.Equal("Martin", Get("TWS_Resolve", $"tokenGuid={Token}&number=%2B33 6 11 22 33 44").Field("Lastname").Value);
                    var party = Get("TWS_ResolveForCall", $"tokenGuid={Token}&number=06 11 22 33 44");
                    Assert.Equal("Martin", party.Field("Lastname").Value);
                    Assert.Equal("0611223344", party.Field("m_publicUserNumber").Value);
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
        public void UnknownTokenOrDeviceOrKey_AnswerTheDocumentedErrors()
        {
            using (var peer = new SipTestPeer())
            {
                WriteToolkit(peer.Port);
                TWS_Server_Console.Program.Start();
                try
                {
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
