using System.Collections.Generic;
using System.Linq;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.SIP;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Logger;
using TWS_ToolkitWebSvc;

namespace TWS_Server_Console
{
    public static partial class Program
    {
        /// <summary>The SIP domain monitors (001), one per domain with SIP / PJSIP PBX links.</summary>
        public static List<CMonitor> SipMonitors { get; } = new List<CMonitor>();

        /// <summary>After the PJSIP service: one SIP monitor per domain whose PBX links are SIP / PJSIP ones, with the event hub;
        /// the domain's phone queues get their device (which starts the queue), then the monitor starts (virtual SIP phones).</summary>
        static partial void StartSipMonitor()
        {
            CGenericEventProvider eventProvider = EventProvider;
            foreach (CDomain domain in CContext.Database.Queryable<CDomain>().ToList())
            {
                CPbxLink[] links = CContext.Controllers.Admin.GetPbxLinksByDomain(domain.Guid)
                    .Where(l => l.PbxType == EPbxType.SIP || l.Protocol == EPbxProtocol.PJSIP).ToArray();
                if (links.Length == 0) continue;

                var monitor = new CMonitor(EMonitorType.EMonitorType_Primary);
                monitor.Init(ref eventProvider, domain, links);
                var application = new CGenericApplication(monitor, eventProvider);
                foreach (CPhoneQueue queue in CContext.Database.Queryable<CPhoneQueue>().Where(q => q.DomainGuid == domain.Guid && q.Device != null).ToList())
                {
                    monitor.Devices.createDevice(queue, domain, ref application);
                }

                monitor.Start(false);
                SipMonitors.Add(monitor);
                CToolkitWebSvc.Monitors.Add(monitor);
                CLogger.Info("SIP monitor started: domain {0}, {1} PBX link(s)", domain.Name, links.Length);
            }
        }

        static partial void StopSipMonitor()
        {
            foreach (CMonitor monitor in SipMonitors)
            {
                CToolkitWebSvc.Monitors.Remove(monitor);
                monitor.Shutdown();
            }

            SipMonitors.Clear();
        }
    }
}
