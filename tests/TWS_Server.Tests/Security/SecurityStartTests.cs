using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Threading;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Interfaces;
using TWS_SecurityController;
using Xunit;

namespace TWS_Server.Tests
{
    /// <summary>The program's start runs the security manager's loop and publishes the security controller over .NET Remoting.</summary>
    public class SecurityStartTests
    {
        /// <summary>
        /// Polls every 100 ms, so 10 seconds means up to 100 checks. The last check runs after the
        /// loop, so a condition that turns true during the final sleep still passes.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void ProgramStart_PublishesTheSecurityControllerAndAnswersRemotingTestThroughAProxy()
        {
            TWS_Server_Console.Program.Start();
            try
            {
                var proxy = (ISecurityController)Activator.GetObject(typeof(ISecurityController), $"tcp://127.0.0.1:{CContext.Ports["Security"]}/SecurityController");
                Assert.True(RemotingServices.IsTransparentProxy(proxy));
                Assert.Equal(0, proxy.RemotingTest());
            }
            finally { TWS_Server_Console.Program.Stop(); }
        }

        [Fact]
        public void ManagerLoop_EvenWithAnUnreadableLicenceFile_SignalsALogonUpdateOnMoreLicencesUsedThanAvailable()
        {
            TestContext.Fresh();
            // The licence file is saved but cannot be parsed, so the manager loop must still run
            // without a readable licence.
            Assert.Equal(-10, new CSecurityController().SaveLicenceFile("not a licence")); // written, then unreadable
            CContext.Database.Save(new CUserLicence { Guid = "user-1", Applications = new List<string> { CTwsApplicationsGuids.Parse(CTwsApplicationsGuids.VIS) } });
            var signalled = new ManualResetEventSlim();
            Action<EUpdateWhat, string, bool> onSignal = (what, guid, force) => { if (what == EUpdateWhat.Logon) signalled.Set(); };
            CContext.Controllers.Update.Signaled += onSignal;
            var manager = new CSecurityManagerSvc();
            try
            {
                // The manager's Start blocks in its loop, so it runs on its own thread. The thread
                // is a background thread so that a loop still running cannot keep the test process
                // alive.
                new Thread(manager.Start) { IsBackground = true }.Start();
                Assert.True(signalled.Wait(10000));
            }
            finally
            {
                // The manager is stopped and the handler removed even on failure, so later tests
                // get no signals from this manager.
                manager.Stop();
                CContext.Controllers.Update.Signaled -= onSignal;
            }
        }
    }
}
