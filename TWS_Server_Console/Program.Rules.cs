/*
 * Publishes the rules controller over .NET Remoting on a TCP channel bound to the loopback
 * address, and withdraws it. A non-null s_rulesChannel marks the started state, so a second start
 * or stop does nothing.
 */
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using TWS_Context;
using TWS_Logger;

namespace TWS_Server_Console
{
    public static partial class Program
    {
        /// <summary>The rules controller's own TCP channel (name "Rules", port Port.Rules); the security controller has its own.</summary>
        private static TcpChannel s_rulesChannel;

        /// <summary>Publishes the rules controller (CContext.Controllers.Rules, 007) for .NET Remoting: tcp://host:Port.Rules/RulesController.</summary>
        static partial void StartRules()
        {
            if (s_rulesChannel != null) return;
            int port = CContext.Ports["Rules"];
            // The name "Rules" keeps this channel apart from the security controller's, since
            // registering two channels under one name fails.
            s_rulesChannel = new TcpChannel(new Hashtable { ["name"] = "Rules", ["port"] = port, ["bindTo"] = "127.0.0.1" }, null, null);
            ChannelServices.RegisterChannel(s_rulesChannel, false);
            // Publishes the existing controller instance under this URI, so every client shares
            // it.
            RemotingServices.Marshal(CContext.Controllers.Rules, "RulesController");
            CLogger.Info("Rules controller published: tcp://localhost:{0}/RulesController", port);
        }

        static partial void StopRules()
        {
            if (s_rulesChannel == null) return;
            RemotingServices.Disconnect(CContext.Controllers.Rules);
            ChannelServices.UnregisterChannel(s_rulesChannel);
            // Clearing the field lets a later StartRules publish again.
            s_rulesChannel = null;
        }
    }
}
