namespace ServiceControl
{
    internal partial class ManagedService
    {
        /// <summary>Checks a Windows service that the configuration needs and starts it when it is not running.</summary>
        public static void ManageWindowsService(string svcname)
        {
            CheckAndStartService(svcname);
        }

        /// <summary>Stops a Windows service that the configuration does not need, when it is installed.</summary>
        public static void StopWindowsService(string svcname)
        {
            ManagedService svc = _CreateSvcController(svcname, true);
            if (svc != null)
            {
                _RmSvc(svc);
            }
        }
    }
}
