/*
 * Manages the server's Windows services. It finds installed services by service or display name,
 * and registers or unregisters them through sc.exe, a batch file or the service's own executable.
 * It stops services, killing their processes if they won't stop, and starts them with bounded
 * retries. CheckAndStartService is the main path: it resets the shared registration counter, looks
 * up the service (which may trigger one registration attempt), runs HTTP health probes for the
 * WebRTC and Web services and stops them on failure, then retries starting. If ESearch had to be
 * started and the reindex parameter is unset, it rebuilds the document index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.ServiceProcess;
using System.Net.Http;

using TWS_Logger;
using TWS_Constants;
using TWS_Database;
using TWS_Context;
using TWS_Factory;
using Telvirex.TWS.Server.TWS_GenericServices.Lib;
using Telvirex.TWS.Server.TWS_GenericServices.Helpers;

namespace ServiceControl
{
    /// <summary>
    /// Windows Service management
    /// </summary>
    internal partial class ManagedService
    {

        /// <summary>
        /// List of Services S.ServiceController[] 
        /// </summary>
        private static ServiceController[] Services;

        /// <summary>
        /// Windows Service name
        /// </summary>
        private string SvcName;

        /// <summary>
        /// S.ServiceController
        /// </summary>
        private ServiceController Svc;

        /// <summary>
        /// Number of attempts to register a missing Service
        /// </summary>
        private static int iCSvcStr;

        /// <summary>
        /// Retrieve all Services Installed S.ServiceController[]
        /// </summary>
        public static ServiceController[] _GetServices()
        {
            // The service list is queried again on every call and overwrites the static array, so
            // a lookup made right after a registration sees the newly created service.
            Services = ServiceController.GetServices();
            return Services;
        }

        /// <summary>
        /// Get Windows Service name path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetSvcPath(string path)
        {
            // Passes true, the removal branch: the service must first be stopped through
            // _RemoveSvc before the delete commands run.
            return _GetSvcPath(path, true);
        }

        /// <summary>
        /// Get Windows Service name Path from reg
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        static string GetSvcPathReg(string path)
        {
            // Passes false, the install branch: it runs only when the service executable exists on
            // disk. _CreateSvcController uses it to register a service that is missing.
            return _GetSvcPath(path, false);
        }

        /// <summary>
        /// Get Windows Service name Path
        /// </summary>
        /// <param name="path"></param>
        /// <param name="registry"></param>
        /// <returns></returns>
        static string _GetSvcPath(string path, bool registry = false)
        {
            var result = new CResult();
            string exe_path = string.Empty;
            string path_origin = path;
            // Takes the text after the first backslash, e.g. "A\B" gives "B". With no backslash
            // IndexOf returns -1, so the +1 makes the start index 0 and the whole string is used.
            string service_name = path.Substring(path.IndexOf(@"\") + 1);
            try
            {
                if (path == CTwsWindowsServices.ESearch)
                {
                    exe_path = CPathManager.GetServicesPath() + @"\" + service_name + @"\TWS_ESearchWinService.exe";
                }
                else if (path == CTwsWindowsServices.WebRTC)
                {
                    exe_path = CPathManager.GetServicesPath() + @"\" + service_name + @"\TWS_WebRTCs.exe";
                }
                else
                {
                    // Default layout is ServicesPath\name\name.exe, e.g. service "X" resolves to
                    // ...\X\X.exe; only ESearch and WebRTC use a different executable name.
                    exe_path = CPathManager.GetServicesPath() + @"\" + service_name + @"\" + service_name + @".exe";
                }

                // Removal proceeds only when _RemoveSvc reports the service Stopped. That is false
                // when the service isn't installed, so nothing is deleted then. Install proceeds
                // only when the executable exists. Either way exe_path is returned.
                if ((registry && _RemoveSvc(path_origin)) || (!registry && File.Exists(exe_path)))
                {
                    if (path == CTwsWindowsServices.ESearch)
                    {

                        // The executable's switch is "-i" on the removal branch and "-s" on the
                        // install branch.
                        string ifs = registry ? "-i" : "-s";
                        if (registry)
                        {
                            // On removal the extra command runs before the command carrying the
                            // service name; the install branch uses the reverse order. The
                            // 2-second sleep spaces them, since _ExecAsync2 waits at most about 2
                            // seconds.
                            _ExecAsync2(CPathManager.GetServicesPath() + @"\" + service_name + @"\TWS_ESearchWinService.exe", ifs + (registry ? "<ARGS_REGISTRY>" : "<ARGS_SERVICE>"), CPathManager.GetServicesPath() + @"\" + service_name + @"\TWS_ESearchWinService.exe", registry);
                            Thread.Sleep(2000);
                            _ExecAsync2(exe_path, ifs + " " + path_origin, exe_path, registry);
                        }
                        else
                        {
                            _ExecAsync2(exe_path, ifs + " " + path_origin, exe_path, registry);
                            Thread.Sleep(2000);
                            _ExecAsync2(CPathManager.GetServicesPath() + @"\" + service_name + @"\TWS_ESearchWinService.exe", ifs + (registry ? "<ARGS_REGISTRY>" : "<ARGS_SERVICE>"), CPathManager.GetServicesPath() + @"\" + service_name + @"\TWS_ESearchWinService.exe", registry);
                        }
                    }
                    else
                    {
                        string ifs = null;
                        string serviceFile = "sc.exe";
                        if (path == CTwsWindowsServices.RMTAccess)
                        {
                            // sc-style arguments, where "binpath=" must be followed by a space,
                            // e.g. create NAME binpath= "C:\...\NAME.exe". These are passed to the
                            // batch file instead of sc.exe.
                            ifs = registry ? @"delete " + path_origin
                                           : @"create " + path_origin + @" binpath= """ + exe_path + @"""";
                            serviceFile = CPathManager.GetBasePath() + @"\BTCHfiles\RMTService.bat";
                        }
                        else if (path == CTwsWindowsServices.WebRTC)
                        {
                            // Until RunSvcWebRTCs is true, this branch only installs prerequisites
                            // and returns "" without registering the service. Registration through
                            // the batch file happens on a later call once the flag is set.
                            if (!CContext.Controllers.Parameters.GetValue<bool>("RunSvcWebRTCs", false))
                            {
                                bool blResult = false;
                                DirectoryInfo oDirectoryInfo = new DirectoryInfo(CPathManager.GetServicesPath() + @"\" + service_name);
                                if (oDirectoryInfo.Exists)
                                {
                                    FileInfo[] vFileInfo = oDirectoryInfo.GetFiles("vcredist_x64.exe");
                                    if (vFileInfo.Length > 0)
                                    {
                                        // blResult becomes true only if the x64 package exists and
                                        // installs. If the x86 package is absent, blResult stays
                                        // true. The result of the final .msi install is ignored.
                                        // InstallMsiPackage throws on a nonzero exit code, which
                                        // lands in the outer catch and returns null.
                                        blResult = InstallMsiPackage(vFileInfo[0].FullName, CPathManager.GetServicesPath() + @"\" + service_name);
                                    }

                                    if (blResult)
                                    {
                                        vFileInfo = oDirectoryInfo.GetFiles("vcredist_x86.exe");
                                        if (vFileInfo.Length > 0)
                                        {
                                            blResult = InstallMsiPackage(vFileInfo[0].FullName, CPathManager.GetServicesPath() + @"\" + service_name);
                                        }
                                        if (blResult)
                                        {
                                            vFileInfo = oDirectoryInfo.GetFiles("MicrosoftUnifiedCommunicationsAPI4CoreUcmaRuntime64bit.msi");
                                            if (vFileInfo.Length > 0)
                                            {
                                                InstallMsiPackage(vFileInfo[0].FullName, CPathManager.GetServicesPath() + @"\" + service_name);
                                            }
                                        }
                                    }
                                }
                                if (blResult)
                                {
                                    // Set only when the redistributable chain succeeded, so a
                                    // missing or failed x64 package means the prerequisites are
                                    // retried on the next call.
                                    CContext.Controllers.Parameters.SetValueForInstall<bool>("RunSvcWebRTCs", true);
                                }
                                return "";
                            }
                            ifs = registry ? @"delete " + path_origin
                                           : @"create " + path_origin + @" binpath= """ + exe_path + @"""";
                            serviceFile = CPathManager.GetBasePath() + @"\BTCHfiles\RMTService.bat";
                        }
                        else
                        {
                            ifs = registry ? @"delete " + path_origin
                                           : @"create " + path_origin + @" binpath= """ + exe_path + @"""";
                        }
                        // Generic services are created or deleted directly with sc.exe using the
                        // arguments built above.
                        _ExecAsync2(serviceFile, ifs, exe_path, registry);
                    }
                }
                return exe_path;
            }
            catch (Exception e)
            {
                CLogger.Error(e);
            }

            // Reached only after an exception; the normal path returns the computed executable
            // path even when no command was run.
            return null;
        }

        /// <summary>
        /// Execute the file with arguments, waiting for exit
        /// </summary>
        /// <param name="file"></param>
        /// <param name="args"></param>
        /// <param name="cwd"></param>
        /// <param name="registry"></param>
        /// <returns></returns>
        static CResult _ExecAsync2(string file, string args, string cwd, bool registry)
        {
            // The returned result carries an error message only when starting the process throws.
            // The process's exit code is never checked; stderr is only logged.
            CResult result = new CResult();
            try
            {
                string value = "";
                using (Process proc = new Process())
                {
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.ErrorDialog = false;
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.FileName = file;
                    proc.StartInfo.Arguments = args;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.Start();
                    StreamReader oStRead = proc.StandardError;
                    // WaitForExit is bounded to 2 seconds, but ReadToEnd then blocks until the
                    // process closes stderr, so a slow process still holds this call until it
                    // finishes writing.
                    proc.WaitForExit(2000);
                    value = oStRead.ReadToEnd();
                    // cwd is used only in this log line; the process's working directory is not
                    // set from it.
                    CLogger.Info((registry ? "RunServiceUnInstall:" : "RunServiceInstall:") + " \"{0}\"\n{1}", cwd, value);
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                result.ErrorMessage = e.Message;
            }
            return result;
        }

        /// <summary>
        /// Remove a Service if it's already Installed
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        static bool _RemoveSvc(string path)
        {
            bool result = false;
            // registry is true so a missing service is not registered here; a null lookup makes
            // this method return false.
            ManagedService ssc = _CreateSvcController(path, true);
            if (ssc != null)
            {
                // An already stopped service is reported removable at once. Otherwise it is
                // stopped first and its status read again; WaitForStatus refreshes the cached
                // status.
                result = ssc.Svc.Status == ServiceControllerStatus.Stopped;
                if (!result)
                {
                    _RmSvc(ssc);
                    result = ssc.Svc.Status == ServiceControllerStatus.Stopped;
                }
            }
            return result;
        }

        /// <summary>
        /// Stop the Service and try to Stop Active Processes as well
        /// </summary>
        /// <param name="CSvcStr"></param>
        static void _RmSvc(ManagedService CSvcStr)
        {
            try
            {
                CLogger.Info("Stopping Service " + CSvcStr.SvcName);
                // Services that report CanStop false are left running and only logged.
                if (CSvcStr.Svc.Status != ServiceControllerStatus.Stopped && CSvcStr.Svc.CanStop)
                {
                    CSvcStr.Svc.Stop();
                    try
                    {
                        // Waits up to one minute; a timeout is swallowed and the status refreshed
                        // so the kill check below sees the current state.
                        CSvcStr.Svc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 1, 0));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        CSvcStr.Svc.Refresh();
                    }
                    if (CSvcStr.Svc.Status != ServiceControllerStatus.Stopped)
                    {
                        // Falls back to killing every process whose name equals the service name;
                        // GetProcessesByName matches names without the ".exe" extension.
                        var P = Process.GetProcessesByName(CSvcStr.SvcName);
                        if (P != null)
                        {
                            foreach (var p in P)
                            {
                                p.Kill();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
            }
        }

        /// <summary>
        /// Create a Service Controller: retrieve the Active Processes and the Service associated
        /// </summary>
        /// <param name="svcname"></param>
        /// <returns></returns>
        static ManagedService[] _CreateSvcControllers(string svcname)
        {

            // Prefix match on either name, so one call can yield several services, e.g. "Svc"
            // matches "Svc1" and "SvcWeb"; an empty name matches all.
            ServiceController[] lstSc = _GetServices().Where(u => (u.ServiceName.StartsWith(svcname) || u.DisplayName.StartsWith(svcname))).ToArray();
            List<ManagedService> lstSs = new List<ManagedService>();
            if (lstSc != null)
            {
                foreach (var sc in lstSc)
                {
                    ManagedService svccRMTAccess = new ManagedService { SvcName = sc.ServiceName, Svc = sc };
                    lstSs.Add(svccRMTAccess);
                }
            }

            return lstSs.ToArray();
        }

        /// <summary>
        /// Create CSvcStr Services retrieving from the command line (path or argument)
        /// </summary>
        /// <param name="svcname"></param>
        /// <param name="registry"></param>
        /// <returns></returns>
        static ManagedService _CreateSvcController(string svcname, bool registry = false)
        {
            // Exact match on service name or display name; SingleOrDefault throws when more than
            // one service matches, and nothing here catches it.
            ServiceController si = _GetServices().SingleOrDefault(u => u.ServiceName == svcname || u.DisplayName == svcname);
            if (si != null)
            {
                return new ManagedService { SvcName = si.ServiceName, Svc = si };
            }

            if (!registry)
            {
                string sRelease = CPathManager.GetVersion();
                // Only the first miss after CheckAndStartService resets the counter attempts a
                // registration. The recursive lookup below increments the counter again, so it
                // cannot register a second time and recursion stops at one level.
                if (iCSvcStr++ < 1)
                {
                    // Flash is registered only when the release string starts with one of the two
                    // listed versions. Toolkit is registered only when StartToolkitWebSvc is set.
                    // Cloud is never registered here.
                    if ((svcname != CTwsWindowsServices.Flash || sRelease.IndexOf("7.3.0.0") == 0 || sRelease.IndexOf("7.0.0.0") == 0))
                    {
                        if (svcname != CTwsWindowsServices.Toolkit || CCheck_Services.StartToolkitWebSvc)
                        {
                            if (svcname != CTwsWindowsServices.Cloud)
                            {
                                string p = GetSvcPathReg(svcname);
                                Thread.Sleep(500);
                                // The recheck result is used only for the log line; this path
                                // still returns null, so the caller sees the service on its next
                                // check.
                                ManagedService sc = _CreateSvcController(svcname);
                                CLogger.Info("Service:'{0}' path:{1}. Try again Created CSvcStr:'{2}'.", svcname, p, sc != null ? "" : "Not Created.");
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Check and Start all Services whose name starts with the given name
        /// </summary>
        /// <param name="svcname"></param>
        public static void StartServicesByName(string svcname)
        {
            ManagedService[] svcs = _CreateSvcControllers(svcname);

            if (svcs != null)
            {
                foreach (var svc in svcs)
                {
                    CLogger.Info(svc.SvcName + " Check Service.");

                    // Up to five attempts about 2 seconds apart. Start is skipped while
                    // StartPending, and its exceptions are ignored. Refresh is needed because
                    // Status is cached by the ServiceController.
                    for (int i = 5; svc.Svc.Status != ServiceControllerStatus.Running && i > 0; i--)
                    {
                        try
                        {
                            if (svc.Svc.Status != ServiceControllerStatus.StartPending)
                            {
                                svc.Svc.Start();
                            }
                        }
                        catch
                        {
                        }
                        svc.Svc.Refresh();
                        Thread.Sleep(2000);
                    }

                    // A service still not running after the retries is only logged; nothing
                    // further is attempted here.
                    if (svc.Svc.Status != ServiceControllerStatus.Running)
                    {
                        CLogger.Info(svc.SvcName + " Try start service from registry.");
                    }
                    else
                    {
                        CLogger.Info(svc.SvcName + " Already active.");
                    }
                }
            }
        }

        /// <summary>
        /// Check and Start Windows Services
        /// Reindex when the ESearch Service had to be started
        /// </summary>
        /// <param name="svcname"></param>
        public static void CheckAndStartService(string svcname)
        {
            bool flag = false;
            // Resetting the static counter allows exactly one registration attempt per check.
            iCSvcStr = 0;
            ManagedService svc = _CreateSvcController(svcname);
            if (svc != null)
            {
                // Skip when Start Mode is Disabled
                if (svc.Svc.StartType != ServiceStartMode.Disabled)
                {


                    if (svc.Svc.Status != ServiceControllerStatus.Running)
                    {
                        CLogger.Info(svc.SvcName + " Check Service.");

                        // The reindex later runs only when ESearch was not running on entry,
                        // meaning this check had to start it.
                        flag = svcname == CTwsWindowsServices.ESearch;
                    }

                    // While CountStartSvc is below 10, a running WebRTC service must answer the
                    // local website's index.php with 200. Any other status or exception stops it,
                    // and the start loop below restarts it.
                    if (svcname == CTwsWindowsServices.WebRTC && svc.Svc.Status == ServiceControllerStatus.Running && CCheck_Services.CountStartSvc < 10)
                    {
                        bool blResult = false;
                        try
                        {
                            blResult = CHelps.HTTPGET("http://127.0.0.1:", $@"{CContext.Ports[EPortsName.Website.ToString()]}/index.php", "").Result.StatusCode == System.Net.HttpStatusCode.OK;
                        }
                        catch (Exception e)
                        {
                            blResult = false;
                            CLogger.Error(e, "WebRTC Exception");
                        }
                        if (!blResult)
                        {
                            _RmSvc(svc);
                        }

                    }

                    if (svcname == CTwsWindowsServices.Web && svc.Svc.Status == ServiceControllerStatus.Running)
                    {
                        bool blResult = false;
                        try
                        {
                            // All three local endpoints must return 200. Result blocks
                            // synchronously on each request, and the first exception skips the
                            // remaining probes.
                            var tskresults = CHelps.HTTPGET("http://127.0.0.1:", $@"{CContext.Ports[EPortsName.ETWSServer.ToString()]}/index.php", "next=indexation/Check2&token=" + CContext.Controllers.Tokens.ADMIN_TOKEN + "<QUERY_SUFFIX>");
                            blResult = tskresults.Result.StatusCode == System.Net.HttpStatusCode.OK;
                            CLogger.Info($@"Check the webSite  : '{CContext.Ports[EPortsName.ETWSServer.ToString()]}'   blResult : {tskresults.Result.StatusCode == System.Net.HttpStatusCode.OK}  StatusCode : { tskresults.Result.StatusCode.ToString()}");

                            tskresults = CHelps.HTTPGET("http://127.0.0.1:", $@"{CContext.Ports[EPortsName.ETWSServer.ToString()]}/index.php", "next=indexation/Check4");
                            blResult = blResult && tskresults.Result.StatusCode == System.Net.HttpStatusCode.OK;
                            CLogger.Info($@"Check the webSite  : '{CContext.Ports[EPortsName.ETWSServer.ToString()]}'  blResult : {tskresults.Result.StatusCode == System.Net.HttpStatusCode.OK}  StatusCode : { tskresults.Result.StatusCode.ToString()}");

                            tskresults = CHelps.HTTPGET("http://127.0.0.1:", $@"{CContext.Ports[EPortsName.ETWSServer.ToString()]}/index.php", "next=http_posts/Check");
                            blResult = blResult && tskresults.Result.StatusCode == System.Net.HttpStatusCode.OK;
                            CLogger.Info($@"Check the webSite  : '{CContext.Ports[EPortsName.ETWSServer.ToString()]}'  blResult : {tskresults.Result.StatusCode == System.Net.HttpStatusCode.OK}  StatusCode : { tskresults.Result.StatusCode.ToString()}");
                        }
                        catch (Exception e)
                        {
                            blResult = false;
                            CLogger.Error(e, "WebSite Exception");
                        }
                        CLogger.Info($@"Check WebSite  result : {blResult}  CountCheckWebSvc : {CCheck_Services.CountCheckWebSvc}");
                        // Consecutive failures are counted across checks. Failures 1 to 3 only
                        // log. The fourth stops the service, waits 5 seconds and resets the count
                        // to 0, so the start loop below restarts it. Any success resets the count.
                        if (!blResult)
                        {
                            CCheck_Services.CountCheckWebSvc++;
                            if (CCheck_Services.CountCheckWebSvc > 3)
                            {
                                _RmSvc(svc);
                                //Wait for next service start
                                Thread.Sleep(5000);
                            }
                            if (CCheck_Services.CountCheckWebSvc > 3)
                            {
                                CCheck_Services.CountCheckWebSvc = 0;
                            }
                        }
                        else
                        {
                            CCheck_Services.CountCheckWebSvc = 0;
                        }
                    }

                    //Start Service
                    for (int i = 5; svc.Svc.Status != ServiceControllerStatus.Running && i > 0; i--)
                    {
                        try
                        {
                            if (svc.Svc.Status != ServiceControllerStatus.StartPending)
                            {
                                svc.Svc.Start();
                            }
                        }
                        catch
                        {
                        }
                        svc.Svc.Refresh();
                        Thread.Sleep(2000);
                    }
                }

                // Disabled services skip all probes and starts and end the check here.
                if (svc.Svc.StartType == ServiceStartMode.Disabled)
                {
                    CLogger.Info(svc.SvcName + "  is disabled (Svc.StartType == ServiceStartMode.Disabled).");
                    return;
                }
                // Returning while not running also skips the reindex, so it only happens once
                // ESearch is actually up.
                if (svc.Svc.Status != ServiceControllerStatus.Running)
                {
                    CLogger.Info(svc.SvcName + string.Format("  status: '{0}'.", svc.Svc.Status));
                    return;
                }
                else
                {
                    CLogger.Info(svc.SvcName + " Already active.");
                }

                // Runs at most once per install: ETWS_Reindex is set true only after a successful
                // IndexAll.
                if (flag && !CContext.Controllers.Parameters.GetValue<bool>("ETWS_Reindex", false))
                {
                    //Wait for the End of the initial indexation
                    Thread.Sleep(60000);
                    Indexation();
                }
            }
        }

        static void Indexation()
        {
            try
            {
                // The factory is initialised before the indexer controller is used.
                CFactory.Init();

                // The index is deleted and then recreated if absent, so the rebuild always starts
                // from an empty index.
                CContext.Controllers.IndexerController.GetIndexerOf<CDocument>().DeleteIndex();
                if (!CContext.Controllers.IndexerController.GetIndexerOf<CDocument>().ExistsIndex())
                {
                    CContext.Controllers.IndexerController.GetIndexerOf<CDocument>().CreateIndex();
                }


                CContext.Controllers.IndexerController.GetIndexerOf<CDocument>().IndexationProgress += ManagedService_IndexationProgress;
                CContext.Controllers.IndexerController.GetIndexerOf<CDocument>().IndexationCompleted += ManagedService_IndexationCompleted;

                CLogger.Info("CleaningController Started indexing...");
                CContext.Controllers.IndexerController.GetIndexerOf<CDocument>().IndexAll();

                // Reached only if IndexAll didn't throw; on an exception the flag stays false and
                // the next qualifying ESearch start reindexes again.
                CContext.Controllers.Parameters.SetValueForInstall<bool>("ETWS_Reindex", true);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while indexing: " + e.Message);
                CLogger.Info("Error while indexing: " + e.Message);
            }
        }

        private static void ManagedService_IndexationCompleted(object sender, EventArgs e)
        {
            CLogger.Info("CleaningController Indexing has finished !");
        }

        private static void ManagedService_IndexationProgress(object sender, IndexationEventArgs e)
        {
            // Draws a 25-cell bar, one cell per 4%, e.g. 50% gives 12 filled cells and 13 empty
            // ones.
            CLogger.Info(string.Format("CleaningController Indexing : {0} % {1}", e.Percentage,
                  string.Join("", Enumerable.Repeat("▓", e.Percentage / 4)) + string.Join("", Enumerable.Repeat("▒", 25 - e.Percentage / 4))));
        }

        /// <summary>
        /// Run msiexec on a package copied under a Service Directory
        /// </summary>
        /// <param name="msiPath"></param>
        /// <param name="serviceDir"></param>
        /// <returns></returns>
        public static bool InstallMsiPackage(string msiPath, string serviceDir)
        {
            try
            {
                CLogger.Info("UninstallMsi for : ");

                string logFilePath = Path.Combine(serviceDir, "logger", "uninstall.log");
                // .msi packages run through msiexec with /qn for a silent install.
                string Arguments = @"/qn /i """ + msiPath + @"""";

                if (!string.IsNullOrEmpty(logFilePath))
                {
                    string dir = Path.GetDirectoryName(logFilePath);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    Arguments = Arguments + @" /log """ + logFilePath + @"""";
                }

                Process process = new Process();
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.FileName = "msiexec.exe";
                process.StartInfo.Arguments = Arguments;
                // .exe packages such as the redistributables run directly with /quiet /norestart
                // and the same log path.
                if (string.Equals(Path.GetExtension(msiPath), ".exe", StringComparison.OrdinalIgnoreCase))
                {
                    process.StartInfo.FileName = msiPath;
                    process.StartInfo.Arguments = @"/quiet /norestart /log """ + logFilePath + @"""";
                }
                using (process)
                {
                    CLogger.Info("Execute :'{0}'", process.StartInfo.FileName);
                    process.Start();
                    // Waits without a timeout for the installer to finish.
                    process.WaitForExit();
                    string sExitCode = EnumExtensions.GetEnumDescription((MsiExitCode)process.ExitCode);

                    CLogger.Info("UnInstall ExitCode = '{0}'  ExitMessage : {1}", process.ExitCode, sExitCode);
                    // A nonzero exit code, described through MsiExitCode, is logged and thrown,
                    // then rethrown to the caller; the method returns true only on exit code 0.
                    if (process.ExitCode != 0)
                    {
                        throw new Exception(sExitCode);
                    }
                }

                CLogger.Info("UnInstall Completed.");
            }
            catch (Exception e)
            {
                CLogger.Error(e, "UnInstall Exception");
                throw;
            }
            return true;
        }
    }
}
