/*
 * Starts the background cleaning tasks through CTask.Start. The constructor reads a set of
 * cleaning parameters and discards every value. Start optionally launches the service check first,
 * then the call-log, stats, token, mail, presence and chat cleaning tasks in that order.
 */
using System;
using TWS_Context;
using TWS_Database;
using TWS_Logger;

namespace Telvirex.TWS.Server.TWS_GenericServices.Lib
{
    public class CPollingManager : MarshalByRefObject
    {
        #region constructors
        public CPollingManager()
        {
            // Each call's return value is discarded. TWS_CLEANING_CAL_LOG_DAYS is read once with
            // default 0 and again with 1095, and TWS_CLEANING_CLEAN_STATS_TIME is read twice.
            CContext.Controllers.Parameters.GetValue("TWS_CLEANING_CLEAN_CALLLOG_TIME", "00:00:00");
            CContext.Controllers.Parameters.GetValue<int>("TWS_CLEANING_CALL_LOG_DAYS", 30);
            CContext.Controllers.Parameters.GetValue<int>("TWS_CLEANING_CALENDAR_REMOVE_DAYS", 30);
            CContext.Controllers.Parameters.GetValue<int>("TWS_CLEANING_MAIL_RETENTION_DAYS", 30);
            CContext.Controllers.Parameters.GetValue("TWS_CLEANING_CLEAN_STATS_TIME", "00:00:00");
            CContext.Controllers.Parameters.GetValue<int>("TWS_CLEANING_CAL_LOG_DAYS", 0);
            CContext.Controllers.Parameters.GetValue<int>("TWS_CLEANING_INTERVAL_SECONDS", 300);
            CContext.Controllers.Parameters.GetValue("TWS_CLEANING_CLEAN_STATS_TIME", "00:00:00");
            CContext.Controllers.Parameters.GetValue<int>("TWS_CLEANING_CAL_LOG_DAYS", 1095);
        }
        #endregion
        #region methodes
        public void Start()
        {
            // When this parameter is absent, it is taken as true, so the service check runs.
            if (CContext.Controllers.Parameters.GetValue<bool>("TWS_SERVICES_CHECK_SERVICE_EXISTS_ACTIVATE", true))
            {
                //On vérifie que 'tous les autres services' existent, sinon on les créés.
                CTask.Start<CCheck_Services>();
            }

            // Each task type is started once per Start call, in the order written.
            CTask.Start<CClean_CallLog>();
            CTask.Start<CClean_Stats>();
            CTask.Start<CClean_Token>();
            CTask.Start<CClean_Mail>();
            CTask.Start<CClean_Presence>();
            CTask.Start<CClean_Chat>();
        }
        #endregion
    }
}
