/*
 * Runs a repeatable task, launched at start, whose Clean pass walks a fixed sequence of Windows
 * service identifiers. Each identifier goes to ManagedService.ManageWindowsService or
 * StopWindowsService, chosen from database contents and configuration parameters. A static lock
 * keeps passes from overlapping. A pass that throws is logged and abandoned midway, and only a
 * finished pass increments the run counter. The static toolkit flag is read from parameters once
 * and then cached.
 */
using System;
using System.Timers;
using System.Linq;
using TWS_Constants;
using TWS_Database;
using TWS_Logger;
using System.IO;
using ServiceControl;

namespace Telvirex.TWS.Server.TWS_GenericServices.Lib
{
    public class CCheck_Services : CTask
    {
        /// <summary>
        /// Static, so the lock serialises Clean passes across every instance of this class.
        /// </summary>
        private static  object _lock = new object();
        /// <summary>
        /// Incremented only as the last step of a successful pass, so a pass that throws is never
        /// counted.
        /// </summary>
        private static int CountStart = 0;
        public const int MAXCHECKWEBSVC_NOK = 3;
        /// <summary>
        /// Backing field for CountCheckWebSvc; Clean never reads or changes it.
        /// </summary>
        private static int nbCheckWebSvc = 0;
        /// <summary>
        /// Null means the parameter has not been read yet; StartToolkitWebSvc fills it on first
        /// access.
        /// </summary>
        private static bool? StartWebSvc = null;

        public override bool IsRepeatable
        {
            get
            {
                return true;
            }
        }

        public override bool LaunchOnStarted
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Re-read from parameters on each access, unlike StartToolkitWebSvc; if "BotEmbIsStarting"
        /// is absent, it defaults to true.
        /// </summary>
        private bool ExceptBotMediaConfEmb
        {
            get
            {
                return TWS_Context.CContext.Controllers.Parameters.GetValue<bool>("BotEmbIsStarting", true);
            }
        }

        /// <summary>
        /// Read without taking _lock, so a caller may see the value from just before a running pass
        /// finishes.
        /// </summary>
        public static int CountStartSvc
        {
            get
            {
                return CCheck_Services.CountStart;
            }
        }

        public static int CountCheckWebSvc
        {
            get
            {
                return nbCheckWebSvc;
            }
            internal set
            {
                nbCheckWebSvc = value;
            }
        }

        /// <summary>
        /// The first read stores the "BotToolkitIsStarting" value (default false), so later
        /// parameter changes are not seen through this property.
        /// </summary>
        public static bool StartToolkitWebSvc
        {
            get
            {
                if(StartWebSvc == null)
                {
                    StartWebSvc = TWS_Context.CContext.Controllers.Parameters.GetValue<bool>("BotToolkitIsStarting", false);
                }
                return StartWebSvc.Value;
            }
        }

        public override void Clean()
        {
            lock (_lock)
            {
                try
                {
                    CLogger.Info("Démarrage de la vérification du fonctionnement des services.");

                    // The core services are handled first and unconditionally, in this fixed
                    // order.
                    ManagedService.ManageWindowsService(CTwsWindowsServices.Database);
                    ManagedService.ManageWindowsService(CTwsWindowsServices.DatabaseFS);
                    ManagedService.ManageWindowsService(CTwsWindowsServices.WebApi);
                    ManagedService.ManageWindowsService(CTwsWindowsServices.Web);
                    ManagedService.ManageWindowsService(CTwsWindowsServices.Event);
                    ManagedService.ManageWindowsService(CTwsWindowsServices.Script);

                    // PbxType values are projected, materialised, then deduplicated in memory. For
                    // example, three links with types A, A, B give { A, B }, and GetByPbxType maps
                    // that array to service names.
                    var RdbCollPbxLinkProtocol = TWS_Context.CContext.Database.Queryable<CPbxLink>();
                    foreach (string service in CTwsWindowsServices.GetByPbxType(RdbCollPbxLinkProtocol.Select(d => d.PbxType).ToList().Distinct().ToArray()))
                    {
                        ManagedService.ManageWindowsService(service);
                    }

                    ManagedService.ManageWindowsService(CTwsWindowsServices.Toolkit);
                    ManagedService.ManageWindowsService(CTwsWindowsServices.ESearch);
                    ManagedService.ManageWindowsService(CTwsWindowsServices.UCC);

                    // An empty default skips the next three services; they are handled only when
                    // the path is set and the file exists.
                    string IviPath = TWS_Context.CContext.Controllers.Parameters.GetValue<string>("IviIIFpath", "");

                    if (!string.IsNullOrEmpty(IviPath) && File.Exists(IviPath))
                    {
                        ManagedService.ManageWindowsService(CTwsWindowsServices.WebRTC);
                        ManagedService.ManageWindowsService(CTwsWindowsServices.RMTAccess);
                        ManagedService.ManageWindowsService(CTwsWindowsServices.Files);
                    }

                    ManagedService.ManageWindowsService(CTwsWindowsServices.Router);
                    ManagedService.ManageWindowsService(CTwsWindowsServices.Flash);
                    ManagedService.ManageWindowsService(CTwsWindowsServices.Cloud);

                    // SI il y a des serveurs PJSIP ou Protocole PJSIP alors ont demarre le service PJSIP
                    bool NeedPJSIP = TWS_Context.CContext.Database.Queryable<CPbxLink>().Any(p => p.Protocol == EPbxProtocol.PJSIP) ||
                            TWS_Context.CContext.Database.Queryable<CContact>().Any(c => c.Devices != null && c.Devices.Any(d => d.Protocole == EProtocole.PJSIP));

                    // NeedPJSIP is true when any PBX link or any contact device uses PJSIP;
                    // contacts with null Devices are skipped rather than throwing.
                    if (NeedPJSIP) ManagedService.ManageWindowsService(CTwsWindowsServices.PJSIP);

                    // With no bots group, Media, Conference, AppSharing and MediaSIP are neither
                    // managed nor stopped in this pass.
                    if (TWS_Context.CContext.Database.Queryable<CBotsGroup>().Count() > 0)
                    {
                        // The default true sends the pass down this branch when the parameter is
                        // missing.
                        if (ExceptBotMediaConfEmb)
                        {
                            ManagedService.StopWindowsService(CTwsWindowsServices.Media);
                            ManagedService.StopWindowsService(CTwsWindowsServices.Conference);
                            ManagedService.StopWindowsService(CTwsWindowsServices.AppSharing);
                            ManagedService.ManageWindowsService(CTwsWindowsServices.MediaSIP);
                            ManagedService.ManageWindowsService(CTwsWindowsServices.PJSIP);

                        }
                        else
                        {
                            ManagedService.StopWindowsService(CTwsWindowsServices.MediaSIP);
                            // PJSIP is stopped only when NeedPJSIP is false, so this branch does
                            // not undo the earlier handling of PJSIP.
                            if (!NeedPJSIP)
                            {
                                ManagedService.StopWindowsService(CTwsWindowsServices.PJSIP);
                            }

                            ManagedService.ManageWindowsService(CTwsWindowsServices.Media);
                            ManagedService.ManageWindowsService(CTwsWindowsServices.Conference);

                            // If Ids is null, Ids?.Length > 0 compares null with 0 and yields
                            // false, so AppSharing is stopped, the same as for an empty array.
                            string[] Ids = TWS_Context.CContext.Controllers.Authorizations.GetAuthorizedUsersGuidsBySomething(CTwsApplicationsGuids.VIS, EGuidType.User);
                            if (Ids?.Length > 0)
                            {
                                ManagedService.ManageWindowsService(CTwsWindowsServices.AppSharing);
                            }
                            else
                            {
                                ManagedService.StopWindowsService(CTwsWindowsServices.AppSharing);
                            }
                        }
                    }

                    // Each remaining optional service depends on its configuration table being
                    // non-empty; an empty table leaves the service untouched rather than stopping
                    // it.
                    if (TWS_Context.CContext.Database.Queryable<CDirectoryServerIntelligate>().Count() > 0)
                    {
                        ManagedService.ManageWindowsService(CTwsWindowsServices.Atns);
                    }

                    if (TWS_Context.CContext.Database.Queryable<CRecorderConfig>().Count() > 0)
                    {
                        ManagedService.ManageWindowsService(CTwsWindowsServices.Recorder);
                    }

                    if (TWS_Context.CContext.Database.Queryable<CTelenorLink>().Count() > 0)
                    {
                        ManagedService.ManageWindowsService(CTwsWindowsServices.Telenor);
                    }

                    if (TWS_Context.CContext.Database.Queryable<CDirectoryServerA5000>().Count() > 0)
                    {
                        ManagedService.ManageWindowsService(CTwsWindowsServices.Browser);
                    }

                    CountStart++;
                    CLogger.Info("Fin de la vérification du fonctionnement des services. Execution #{0}", CountStart);
                }
                catch (Exception ex)
                {
                    CLogger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Ignores ids and userGuid; this overload does nothing.
        /// </summary>
        public override void Clean(string[] ids, string userGuid = "")
        {

        }

        /// <summary>
        /// Returns null instead of a time string.
        /// </summary>
        public override string GetTime()
        {
            return null;
        }
    }
}
