using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using TWS_Context;
using TWS_Logger;
using TWS_SecurityController;

namespace TWS_Server_Console
{
    public static partial class Program
    {
        /// <summary>The security manager (008): its licence-cleaning loop runs on its own thread.</summary>
        private static CSecurityManagerSvc s_securityManager;

        /// <summary>The security controller's own TCP channel (name "Security", port Port.Security).</summary>
        private static TcpChannel s_securityChannel;

        /// <summary>The well-known service type can be registered once per process; the channel opens and closes with each start.</summary>
        private static bool s_securityControllerRegistered;

        /// <summary>Starts the security manager's loop and publishes the security controller: tcp://host:Port.Security/SecurityController.</summary>
        static partial void StartSecurity()
        {
            // s_securityManager also marks "started" for the channel, so a second start opens
            // neither a thread nor a channel.
            if (s_securityManager != null) return;
            s_securityManager = new CSecurityManagerSvc();
            // A background thread, so a Start loop that never returns does not keep the process
            // alive after Main ends.
            new Thread(s_securityManager.Start) { IsBackground = true, Name = "CSecurityManagerSvc" }.Start();

            int port = CContext.Ports["Security"];
            s_securityChannel = new TcpChannel(new Hashtable { ["name"] = "Security", ["port"] = port, ["bindTo"] = "127.0.0.1" }, null, null);
            ChannelServices.RegisterChannel(s_securityChannel, false);
            // The service type registration is process-wide and outlives the channel, so a restart
            // registers only the channel again.
            if (!s_securityControllerRegistered)
            {
                // Singleton: every client shares one CSecurityController instance, created on its
                // first call.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(CSecurityController), "SecurityController", WellKnownObjectMode.Singleton);
                s_securityControllerRegistered = true;
            }
            CLogger.Info("Security manager started; security controller published: tcp://localhost:{0}/SecurityController", port);
        }

        static partial void StopSecurity()
        {
            if (s_securityManager == null) return;
            s_securityManager.Stop();
            s_securityManager = null;
            // Stop listening before unregistering so the port is free for the next StartSecurity.
            s_securityChannel.StopListening(null);
            ChannelServices.UnregisterChannel(s_securityChannel);
            s_securityChannel = null;
        }
    }
}
