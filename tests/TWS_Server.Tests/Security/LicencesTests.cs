using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_SecurityController;
using Xunit;

namespace TWS_Server.Tests
{
    /// <summary>Without a valid licence every product has 0 licences: the controller answers from that state.</summary>
    public class LicencesTests
    {
        private const string User = "user-1", Group = "group-1";

        public LicencesTests() => TestContext.Fresh();

        /// <summary>The guard's own encryption of the licence file's settings.</summary>
        private static string Encrypt(string text) => (string)typeof(CSecurityController).Assembly.GetType("Licensing.LicenseGuard")
            .GetMethod("EncryptText").Invoke(null, new object[] { text });

        [Fact]
        public void Unlicensed_RefusesUsersDropsLicensedApplicationsAndHasNoFreeChannels()
        {
            CContext.Database.Save(new CContact { Guid = User, IsUser = true });
            CContext.Database.Save(new CAuthorization { GuidWho = Group, GuidWhat = CTwsApplicationsGuids.VIS, GuidWhatType = (int)ETwsObject.eApplication });
            CContext.Database.Save(new CBotsGroup { ApplicationGuid = CTwsApplicationsGuids.PHP, Devices = new List<CDevice> { new CDevice(), new CDevice() } });
            var controller = new CSecurityController();

            Assert.False(controller.CanAddUsersToGroup(new[] { User }, Group));
            Assert.Empty(CContext.Database.Queryable<CUserLicence>());
            Assert.Equal(new[] { CTwsApplicationsGuids.RUL }, controller.DropUnauthorizedApplications(User, new[] { CTwsApplicationsGuids.VIS, CTwsApplicationsGuids.RUL }));
            Assert.False(controller.CanAddSomeonesToApplication(new[] { User }, CTwsApplicationsGuids.VIS));
            Assert.Equal(new[] { CTwsApplicationsGuids.RUL }, controller.DropUnauthorizedApplications(User, new[] { CTwsApplicationsGuids.VIS, CTwsApplicationsGuids.RUL }));
            Assert.Equal(-2, controller.GetFreeAudioChannelLicences());
            Assert.Equal(0, controller.GetFreeVideoChannelLicences());
        }

        [Fact]
        public void SaveLicenceFile_WritesTheFileAndTheGuardReloadsItButRefusesItsCodes()
        {
            var controller = new CSecurityController();
            Assert.Null(controller.GetDongleIdent());
            string content = $@"<licence.xml>
  <Settings><Source>{Encrypt("SerialCodeLocal")}</Source></Settings>
  <licence.xml><Product>{CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.SRV)}</Product><Code>SRV-CODE-1</Code><Checksum>00000000000000000000000000000000</Checksum></licence.xml>
  <licence.xml><Product>{CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.VIS)}</Product><Code>VIS-CODE-1</Code><Checksum>0123456789ABCDEF0123456789ABCDEF</Checksum></licence.xml>
  <Expiration>01/01/2001</Expiration>
</licence.xml>";

            Assert.Equal(0, controller.SaveLicenceFile(content));

            Assert.Equal(content, File.ReadAllText(Path.Combine(CContext.ConfigPath, "licence.xml")));
            Assert.False(string.IsNullOrEmpty(controller.GetDongleIdent())); // the serial now comes from the machine's fingerprint
            Assert.All(new CSecurityManagerSvc().GetAvailableLicences(), available => Assert.Equal(0, available));
            var status = controller.GetLicencesStatus();
            Assert.All(status.Take(status.Length - 1), product => Assert.Equal(0, product.AvailableLicences));
            Assert.Contains(new DateTime(2001, 1, 1).ToString("d"), status.Last().ApplicationName);
        }

        [Fact]
        public void SaveLicenceFile_OfAnUnreadableFile_AnswersMinus10AndTheGuardsMonitorLivesOnWithNoLicence()
        {
            var controller = new CSecurityController();
            Assert.Equal(-10, controller.SaveLicenceFile("not a licence"));

            // One round of the guard's monitor, which reloads the file each minute, on a thread standing as the monitor.
            var guard = typeof(CSecurityController).Assembly.GetType("Licensing.LicenseGuard");
            var monitorThread = guard.GetField("monitorThread", BindingFlags.NonPublic | BindingFlags.Static);
            object monitor = monitorThread.GetValue(null);
            Exception failure = null;
            var round = new Thread(() => { try { guard.GetMethod("MonitorDongle").Invoke(null, null); } catch (TargetInvocationException e) { failure = e.InnerException; } }) { IsBackground = true };
            monitorThread.SetValue(null, round);
            round.Start();
            Assert.False(round.Join(3000)); // it waits for its next round
            Assert.Null(failure);
            monitorThread.SetValue(null, monitor);
            round.Interrupt();
            Assert.All(new CSecurityManagerSvc().GetAvailableLicences(), available => Assert.Equal(0, available));
        }

        [Fact]
        public void CleanLicences_RemovesTheLicencesAndGroupMembersOfWhoIsNoLongerAUser()
        {
            CContext.Database.Save(new CContact { Guid = User, IsUser = true });
            CContext.Database.Save(new CUserLicence { Guid = User, Applications = new List<string>() });
            CContext.Database.Save(new CUserLicence { Guid = "gone", Applications = new List<string>() });
            CContext.Database.Save(new CGroup { Guid = Group, UsersGuids = new List<string> { User, "gone" } });

            new CSecurityController().CleanLicences();

            Assert.True(SecurityStartTests.WaitFor(() => CContext.Database.Queryable<CUserLicence>().Count() == 1));
            Assert.Equal(User, CContext.Database.Queryable<CUserLicence>().Single().Guid);
            Assert.Equal(new[] { User }, CContext.Database.Queryable<CGroup>().Single().UsersGuids);
        }
    }
}
