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
                var proxy = (IRulesController)Activator.GetObject(typeof(IRulesController), $"tcp://127.0.0.1:{CContext.Ports["Rules"]}/RulesController");
                Assert.True(RemotingServices.IsTransparentProxy(proxy));
                Assert.Equal(0, proxy.RemotingTest());
            }
            finally { TWS_Server_Console.Program.Stop(); }
        }
    }
}
