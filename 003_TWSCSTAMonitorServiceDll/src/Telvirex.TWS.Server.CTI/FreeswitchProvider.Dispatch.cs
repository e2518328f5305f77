using System.Threading.Tasks;
using TWS_Logger;

namespace Telvirex.TWS.Server.CTI
{
    public partial class FreeswitchProvider
    {
        /// <summary>Connects to the event socket of the link's Freeswitch (address, port, password; the PBX domain is the dialplan
        /// context whose calls it follows) and tries again every minute until it is in; its events then come in by themselves, and
        /// the link is up.</summary>
        public async Task EventDispatcher()
        {
            while (!booConnected)
            {
                booConnected = await Start(myPBXProvider.m_pbxLink.Ip, myPBXProvider.m_pbxLink.Port, myPBXProvider.m_pbxLink.Password, myPBXProvider.m_pbxLink.PbxDomain);
                if (!booConnected)
                {
                    ClTrace.WriteLine("Freeswitch {0}:{1} not connected, next try in one minute", myPBXProvider.m_pbxLink.Ip, myPBXProvider.m_pbxLink.Port);
                    await Task.Delay(60000);
                }
            }

            // This line is reached only after Start has returned true. If Start throws, the task
            // ends there with no retry and m_Connected stays unchanged.
            myPBXProvider.m_Connected = true;
        }
    }
}
