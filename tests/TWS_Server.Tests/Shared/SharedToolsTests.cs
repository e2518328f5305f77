/*
 * Covers helper classes: red-list checks against a stored contact, whether a user should be
 * started given its application authorizations, short id generation, ToolsBox's byte and string
 * conversions, and CCallAction.reset. The constructor resets the context before each test.
 * Authorize saves one application authorization per listed application guid.
 */
using System.Collections.Generic;
using System.Linq;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;

namespace TWS_Server.Tests
{
    public class SharedToolsTests
    {
        public SharedToolsTests() { TestContext.Fresh(); }

        [Fact]
        public void IsCallerorUserInRedList_WhenThePartyOrTheStoredPhoneIsHidden()
        {
            // The stored phone marked RedList True makes device 0612345678 red-listed, while an
            // unknown number is not.
            CContext.Database.Save(new CContact { Guid = "c1", Lastname = "Hidden",
                Phones = new List<CContactInfo> { new CContactInfo { RawValue = "0612345678", RedList = "True" } },
                PhoneNumbers = new List<CPhoneNumber> { new CPhoneNumber { PhoneNumberReverse = "876543216" } } });

            Assert.True(CHelp.IsCallerorUserInRedList(new CGenericConnection("dom1", "user1", "conn1") { m_deviceNumber = "0612345678" }));
            Assert.False(CHelp.IsCallerorUserInRedList(new CGenericConnection("dom1", "user1", "conn1") { m_deviceNumber = "0700000000" }));
            // A connection with no device number is red-listed through a user flagged m_IsRedList.
            Assert.True(CHelp.IsCallerorUserInRedList(new CGenericConnection { m_Users = new[] { new CGenericUser { m_IsRedList = true } } }));
        }

        [Fact]
        public void ShouldStartThisUser_NeedsTheServerOrALicenceWithAClientApplication()
        {
            Authorize("server", CTwsApplicationsGuids.SRV);
            Authorize("licensed", CTwsApplicationsGuids.STA, CTwsApplicationsGuids.PHP);
            Authorize("licenceOnly", CTwsApplicationsGuids.STE);
            Authorize("clientOnly", CTwsApplicationsGuids.VIS);

            // Only server and licensed start; a lone licence or a lone client application is not
            // enough, and allAutoStart admits clientOnly but still not licenceOnly.
            var started = new[] { "server", "licensed", "licenceOnly", "clientOnly", "nobody" }.Where(u => CHelp.shouldStartThisUser(u));
            Assert.Equal(new[] { "server", "licensed" }, started);
            Assert.True(CHelp.shouldStartThisUser("clientOnly", allAutoStart: true));
            Assert.False(CHelp.shouldStartThisUser("licenceOnly", allAutoStart: true));
        }

        [Fact]
        public void ShortId_GeneratesFromTheAskedCharacters()
        {
            string id = ShortId.Generate();
            // A default id is 7 to 14 characters long, made only of letters and the three signs
            // -_!.
            Assert.InRange(id.Length, 7, 14);
            Assert.All(id, c => Assert.True(char.IsLetter(c) || "-_!".Contains(c)));
            // With these flags the id is exactly 300 characters, all letters or digits, with at
            // least one digit.
            string withNumbers = ShortId.Generate(true, false, 300);
            Assert.Equal(300, withNumbers.Length);
            Assert.Contains(withNumbers, char.IsDigit);
            Assert.All(withNumbers, c => Assert.True(char.IsLetterOrDigit(c)));
        }

        [Fact]
        public void ToolsBox_ConvertsIpsDigitsAndDtmf()
        {
            byte[] ip = new byte[4];
            // IpToByte returns how many bytes it wrote, 4 for a dotted quad, and -1 for an empty
            // string.
            Assert.Equal(4, ToolsBox.IpToByte("192.168.0.1", ref ip));
            Assert.Equal("192.168.0.1", ToolsBox.IpToString(ref ip));
            Assert.Equal(-1, ToolsBox.IpToByte("", ref ip));
            byte[] dtmf = new byte[6];
            // Digits map to themselves, A to 10, D to 13, # to 14 and * to 15.
            ToolsBox.StringToDTMF("09AD#*", ref dtmf);
            Assert.Equal(new byte[] { 0, 9, 10, 13, 14, 15 }, dtmf);
            byte[] digits = new byte[3];
            ToolsBox.StringToByte("7#*", ref digits);
            Assert.Equal(new byte[] { 7, 14, 15 }, digits);
            // Each byte is written as its decimal number, so 14 takes two characters and 7, 14, 0
            // becomes 7140.
            Assert.Equal("7140", ToolsBox.ByteToString(new byte[] { 7, 14, 0 }));
        }

        [Fact]
        public void CallActionReset_ClearsEveryFlag()
        {
            var action = new CCallAction();
            // Every public property is cast to bool below; setting all of them to true first shows
            // that reset clears each one.
            var flags = typeof(CCallAction).GetProperties();
            foreach (var flag in flags) flag.SetValue(action, true);
            action.reset();
            Assert.All(flags, flag => Assert.False((bool)flag.GetValue(action), flag.Name));
        }

        private static void Authorize(string user, params string[] applications)
        {
            foreach (string application in applications)
                CContext.Database.Save(new CAuthorization { UserGuid = user, SomethingGuid = application, SomethingType = EGuidType.Application });
        }
    }
}
