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

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts on a fresh context.
        /// </summary>
        public LicencesTests() => TestContext.Fresh();

        [Fact]
        public void Unlicensed_RefusesUsersDropsLicensedApplicationsAndHasNoFreeChannels()
        {
            CContext.Database.Save(new CContact { Guid = User, IsUser = true });
            CContext.Database.Save(new CAuthorization { GuidWho = Group, GuidWhat = CTwsApplicationsGuids.VIS, GuidWhatType = (int)ETwsObject.eApplication });
            CContext.Database.Save(new CBotsGroup { ApplicationGuid = CTwsApplicationsGuids.PHP, Devices = new List<CDevice> { new CDevice(), new CDevice() } });
            var controller = new CSecurityController();

            // The group grants VIS, which needs a licence, so the user is refused and no user
            // licence is created.
            Assert.False(controller.CanAddUsersToGroup(new[] { User }, Group));
            Assert.Empty(CContext.Database.Queryable<CUserLicence>());
            // Both licensed applications are dropped, before and after the refused grant.
            Assert.Empty(controller.DropUnauthorizedApplications(User, new[] { CTwsApplicationsGuids.VIS, CTwsApplicationsGuids.RUL }));
            Assert.False(controller.CanAddSomeonesToApplication(new[] { User }, CTwsApplicationsGuids.VIS));
            Assert.Empty(controller.DropUnauthorizedApplications(User, new[] { CTwsApplicationsGuids.VIS, CTwsApplicationsGuids.RUL }));
            // The bots group holds two devices while no channel licences exist, so the count only
            // has to be at most 0.
            Assert.True(controller.GetFreeAudioChannelLicences() <= 0);
            Assert.True(controller.GetFreeVideoChannelLicences() <= 0);
        }

        [Fact]
        public void SaveLicenceFile_WritesTheFileAndTheGuardReloadsItWithNoLicence()
        {
            var controller = new CSecurityController();
            string content = "<licence><product>SRV</product><code>SRV-CODE-1</code></licence>";

            // 0 means the file was saved.
            Assert.Equal(0, controller.SaveLicenceFile(content));

            // The file's name and its elements' names are hidden strings: the reload finds no licence in it.
            Assert.Equal(content, File.ReadAllText(Directory.GetFiles(CContext.ConfigPath).Single()));
            Assert.All(new CSecurityManagerSvc().GetAvailableLicences(), available => Assert.Equal(0, available));
            Assert.All(controller.GetLicencesStatus(), product => Assert.Equal(0, product.AvailableLicences));
        }

        [Fact]
        public void SaveLicenceFile_OfAnUnreadableFile_AnswersMinus10AndTheGuardsMonitorLivesOnWithNoLicence()
        {
            var controller = new CSecurityController();
            // -10 means the content could not be read as a licence.
            Assert.Equal(-10, controller.SaveLicenceFile("not a licence"));

            // One round of the guard's monitor, which reloads the file each minute, on a thread standing as the monitor.
            var guard = typeof(CSecurityController).Assembly.GetType("Licensing.LicenseGuard");
            // The static monitor field is swapped for this thread, so MonitorDongle runs as if it
            // were the monitor. The original is restored afterwards.
            var monitorThread = guard.GetField("monitorThread", BindingFlags.NonPublic | BindingFlags.Static);
            object monitor = monitorThread.GetValue(null);
            Exception failure = null;
            // Invoke wraps any exception from the round. The inner one is kept to assert none
            // occurred.
            var round = new Thread(() => { try { guard.GetMethod("MonitorDongle").Invoke(null, null); } catch (TargetInvocationException e) { failure = e.InnerException; } }) { IsBackground = true };
            monitorThread.SetValue(null, round);
            round.Start();
            Assert.False(round.Join(3000)); // it waits for its next round
            Assert.Null(failure);
            monitorThread.SetValue(null, monitor);
            // Interrupt wakes the round from its wait so the thread ends. The resulting exception
            // is caught inside it after failure was checked.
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

            // Completes in the background, hence WaitFor.
            new CSecurityController().CleanLicences();

            Assert.True(SecurityStartTests.WaitFor(() => CContext.Database.Queryable<CUserLicence>().Count() == 1));
            Assert.Equal(User, CContext.Database.Queryable<CUserLicence>().Single().Guid);
            // "gone" has no contact, so both its licence and its group membership are removed.
            Assert.Equal(new[] { User }, CContext.Database.Queryable<CGroup>().Single().UsersGuids);
        }
    }
}
