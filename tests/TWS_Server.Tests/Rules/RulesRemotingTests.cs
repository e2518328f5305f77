/*
 * Starts the console server, which publishes the rules controller over .NET Remoting TCP on the
 * port that CContext.Ports keys as Rules, then calls it through client proxies. Stop runs in
 * finally, so the server is stopped even when an assertion fails.
 */
using System;
using System.Runtime.Remoting;
using TWS_Context;
using TWS_Interfaces;
using Xunit;

namespace TWS_Server.Tests
{
    public class RulesRemotingTests
    {
        [Fact]
        public void Start_PublishesTheRulesController_RemotingTestAnswersThroughAProxy()
        {
            TWS_Server_Console.Program.Start();
            try
            {
                // Activator.GetObject only builds a proxy; the RemotingTest call is what reaches
                // the server, and its answer of 0 shows that the call went through.
                var proxy = (IRulesController)Activator.GetObject(typeof(IRulesController), $"tcp://127.0.0.1:{CContext.Ports["Rules"]}/RulesController");
                Assert.True(RemotingServices.IsTransparentProxy(proxy));
                Assert.Equal(0, proxy.RemotingTest());

                string user = Guid.NewGuid().ToString();
                // A second proxy typed as the concrete class checks that the profile jobs work
                // across the remoting boundary as they do in process, including the extra default
                // profile counted below.
                var rules = (RalvaNex.CRulesController)Activator.GetObject(typeof(RalvaNex.CRulesController), $"tcp://127.0.0.1:{CContext.Ports["Rules"]}/RulesController");
                var saved = rules.SaveProfile(user, new TWS_Database.CProfile { OutNumber = "0600" });
                Assert.True(saved.Ok, saved.ErrorMessage);
                Assert.True(rules.SetActiveProfile(user, saved.Result.Guid).Ok);
                Assert.Equal("0600", rules.GetActiveProfile(user).Result.OutNumber);
                Assert.Equal(2, rules.GetProfiles(user).Result.Length);
            }
            finally { TWS_Server_Console.Program.Stop(); }
        }
    }
}
