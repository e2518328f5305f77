/*
 * Exercises the polling manager in three ways. Two tests start and stop the whole program, then
 * read service states, the server log and the private media purge thread. Two run
 * CCheck_Services.Clean on a fresh context after installing services through
 * ServiceController.Install, and check which ones end up running. The last calls the obsolete
 * CPollingManagerSvc's private DeleteDocuments by reflection, with the obsolete warning suppressed
 * around it.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Telvirex.TWS.Server.TWS_GenericServices.Lib;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;

namespace TWS_Server.Tests
{
    /// <summary>The polling manager from the program's start, the service checks, and the obsolete manager's media purge.</summary>
    public class PollingManagerTests
    {
        /// <summary>
        /// Checks every 100 ms, up to seconds × 10 times (300 checks for 30 s), and returns the
        /// status at the end.
        /// </summary>
        private static bool BecomesRunning(ServiceController service, int seconds)
        {
            for (int i = 0; i < seconds * 10 && service.Status != ServiceControllerStatus.Running; i++) Thread.Sleep(100);
            return service.Status == ServiceControllerStatus.Running;
        }

        [Fact]
        public void ProgramStart_StartsThePollingManagerWhoseServiceCheckRunsAtOnce()
        {
            // Taken before Start, so these same controller objects are the ones checked after the
            // program's service check.
            var installed = ServiceController.GetServices(); // the services of the shipped list (Data/TWS_Services.txt)
            TWS_Server_Console.Program.Start();
            try
            {
                // The database service must reach Running within 30 s, while Telenor stays
                // stopped.
                Assert.True(BecomesRunning(installed.Single(s => s.ServiceName == CTwsWindowsServices.Database), 30));
                Assert.Equal(ServiceControllerStatus.Stopped, installed.Single(s => s.ServiceName == CTwsWindowsServices.Telenor).Status);
                Assert.Contains("Polling manager started", TestContext.ReadLog(Path.Combine(CContext.DataPath, "TWS_Server.log")));
            }
            finally { TWS_Server_Console.Program.Stop(); }
        }

        [Fact]
        public void ProgramStart_RunsTheMediaPurgeOnABackgroundThreadThatStopsWithTheProgram()
        {
            // Built from the DataPath app setting rather than from CContext, and read before the
            // program starts.
            string log = Path.Combine(Path.GetFullPath(ConfigurationManager.AppSettings["DataPath"]), "TWS_Server.log");
            // Only the text after this offset is searched, so lines from earlier runs cannot
            // satisfy or fail the checks.
            int before = File.Exists(log) ? TestContext.ReadLog(log).Length : 0; // in characters: the log holds accented ones
            TWS_Server_Console.Program.Start();
            // Reads the private static thread field right after Start, so the same thread can be
            // joined after Stop.
            var purge = (Thread)typeof(TWS_Server_Console.Program).GetField("s_mediaPurgeThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            try
            {
                Assert.True(purge.IsBackground);
                // The start line in the log shows that the purge thread really ran.
                Assert.True(SecurityStartTests.WaitFor(() => TestContext.ReadLog(log).Substring(before).Contains("CPollingManagerSvc.Start()")));
            }
            finally { TWS_Server_Console.Program.Stop(); }
            // After Stop the purge thread must end within five seconds.
            Assert.True(purge.Join(5000));
            Thread.Sleep(1); // the stop left the caller's thread uninterrupted
            // No ThreadInterruptedException may appear in the log text written during this run.
            Assert.DoesNotContain("ThreadInterruptedException", TestContext.ReadLog(log).Substring(before));
        }

        [Fact]
        public void CheckServices_StartsAStoppedServiceTheConfigurationNeedsAndLeavesTheOthers()
        {
            TestContext.Fresh();
            // The saved recorder configuration makes the recorder service needed. Telenor is
            // automatic but not needed, and Atns is disabled, so both must stay stopped.
            CContext.Database.Save(new CRecorderConfig());
            var recorder = ServiceController.Install(CTwsWindowsServices.Recorder, "TWS Recorder", ServiceStartMode.Automatic);
            var telenor = ServiceController.Install(CTwsWindowsServices.Telenor, "TWS Telenor", ServiceStartMode.Automatic);
            var atns = ServiceController.Install(CTwsWindowsServices.Atns, "TWS Atns", ServiceStartMode.Disabled);

            new CCheck_Services().Clean();

            Assert.Equal(ServiceControllerStatus.Running, recorder.Status);
            Assert.Equal(ServiceControllerStatus.Stopped, telenor.Status);
            Assert.Equal(ServiceControllerStatus.Stopped, atns.Status);
        }

        [Fact]
        public void CheckServices_WithBotsGroups_StopsTheMediaServicesAndRunsTheSipOnes()
        {
            TestContext.Fresh();
            // A saved bots group makes the check stop the running Media service and start the
            // stopped Media SIP one.
            CContext.Database.Save(new CBotsGroup());
            var media = ServiceController.Install(CTwsWindowsServices.Media, "TWS Media", ServiceStartMode.Automatic);
            media.Start();
            var mediaSip = ServiceController.Install(CTwsWindowsServices.MediaSIP, "TWS Media SIP", ServiceStartMode.Automatic);

            new CCheck_Services().Clean();

            Assert.Equal(ServiceControllerStatus.Stopped, media.Status);
            Assert.Equal(ServiceControllerStatus.Running, mediaSip.Status);
        }

#pragma warning disable CS0612
        [Fact]
        public void DeleteDocuments_PurgesExpiredDownloadedMediaAndKeepsRecentOnes()
        {
            TestContext.Fresh();
            // With 24 hours, the 48-hour-old downloaded media loses both its document and its
            // file, while the 1-hour-old one keeps both.
            CContext.Controllers.Parameters.SetValueForInstall("TWS_SERVICES_DELETE_VIDEO_IMG_HOURS", 24);
            string dir = Path.Combine(CContext.DataPath, "media");
            Directory.CreateDirectory(dir);
            CDocument Media(string name, int hoursAgo)
            {
                string path = Path.Combine(dir, name);
                File.WriteAllText(path, "x");
                var doc = new CDocument { Guid = name, MediaFile = new CMediaFile { Path = path, Directory = dir, State = EMailMessageState.MEDIA_FILE_IS_DOWNLOADED.ToString(), DateEnd = DateTime.Now.AddHours(-hoursAgo) } };
                CContext.Database.Save(doc);
                return doc;
            }
            Media("old.mp4", 48);
            Media("recent.mp4", 1);

            // DeleteDocuments is private and takes no arguments, so it is invoked on a new
            // instance with null.
            typeof(CPollingManagerSvc).GetMethod("DeleteDocuments", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new CPollingManagerSvc(), null);

            Assert.Equal(new[] { "recent.mp4" }, CContext.Database.Queryable<CDocument>().Select(d => d.Guid).ToArray());
            Assert.Equal(new[] { "recent.mp4" }, Directory.GetFiles(dir).Select(Path.GetFileName).ToArray());
        }
#pragma warning restore CS0612
    }
}
