using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.CTI;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Logger;

namespace TWS_Server_Console
{
    public static partial class Program
    {
        /// <summary>The CTI domain monitors (003), one per domain with CSTA PBX links.</summary>
        public static List<CMonitor> CtiMonitors { get; } = new List<CMonitor>();

        /// <summary>Each CTI monitor's start, which runs beside the program's.</summary>
        private static readonly Dictionary<CMonitor, Thread> s_ctiStarts = new Dictionary<CMonitor, Thread>();

        /// <summary>After the SIP monitors: one CTI monitor per domain whose PBX links are CTI links (neither SIP nor PJSIP), with
        /// the event hub; its start connects the links and monitors the devices (restored or auto-started, as its parameters say).</summary>
        static partial void StartCti()
        {
            CGenericEventProvider eventProvider = EventProvider;
            foreach (CDomain domain in CContext.Database.Queryable<CDomain>().ToList())
            {
                CPbxLink[] links = CContext.Controllers.Admin.GetPbxLinksByDomain(domain.Guid)
                    .Where(l => l.PbxType != EPbxType.SIP && l.Protocol != EPbxProtocol.PJSIP).ToArray();
                if (links.Length == 0) continue;

                var monitor = new CMonitor(EMonitorType.EMonitorType_Primary);
                monitor.Init(ref eventProvider, domain, links);
                CtiMonitors.Add(monitor);
                TWS_ToolkitWebSvc.CToolkitWebSvc.Monitors.Add(monitor);
                // The monitor's start waits for its links and restores its devices (seconds): it runs beside the program's start.
                s_ctiStarts[monitor] = new Thread(() =>
                {
                    monitor.Start(true);
                    CLogger.Info("CTI monitor started: domain {0}, {1} PBX link(s)", domain.Name, links.Length);
                }) { IsBackground = true, Name = "CTI start " + domain.Name };
                s_ctiStarts[monitor].Start();
            }
        }

        static partial void StopCti()
        {
            foreach (CMonitor monitor in CtiMonitors)
            {
                TWS_ToolkitWebSvc.CToolkitWebSvc.Monitors.Remove(monitor);
                ((IGenericMonitor)monitor).Shutdown();
                // A start still running (it waits for its links and restores its devices) starts the monitor's threads and sets it
                // started at its end: the monitor is shut down again once its start has ended.
                Thread start = s_ctiStarts[monitor];
                if (start.IsAlive)
                {
                    new Thread(() =>
                    {
                        start.Join();
                        try { ((IGenericMonitor)monitor).Shutdown(); }
                        catch (System.Exception ex) { CLogger.Error(ex); }
                    }) { IsBackground = true, Name = "CTI stop " + monitor.m_domain.Name }.Start();
                }
            }

            CtiMonitors.Clear();
            s_ctiStarts.Clear();
        }
    }
}
