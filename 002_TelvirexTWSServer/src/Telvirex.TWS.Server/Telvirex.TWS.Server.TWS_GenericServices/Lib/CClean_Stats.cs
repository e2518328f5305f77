/*
 * Deletes call-history records whose start time is older than a configured number of days. Clean()
 * builds a query of CCallHistory records started before now minus GetDays() days, newest first,
 * and passes it to the inherited DoCleanWhilePages along with GetGuids, which pulls the record
 * Guids. Clean(ids) deletes the given Guids in one database call and logs how many were affected
 * out of how many were requested. The task reports a configured time of day and is neither
 * repeatable nor launched at start.
 */
using System;
using System.Linq;
using TWS_Logger;

namespace Telvirex.TWS.Server.TWS_GenericServices.Lib
{
    public class CClean_Stats: CTask
    {
        #region constructor
        #endregion

        #region Functions
        /// <summary>
        /// Override
        /// </summary>
        /// <returns></returns>
        public override string GetTime()
        {
            // Time of day as text; it falls back to midnight, "00:00:00", when the parameter is
            // absent.
            return TWS_Context.CContext.Controllers.Parameters.GetValue("TWS_CLEANING_CLEAN_STATS_TIME", "00:00:00");
        }

        public int GetDays()
        {
            // Retention in days, 1095 by default; Clean() and the log message in Clean(ids) both
            // read it.
            return TWS_Context.CContext.Controllers.Parameters.GetValue<int>("TWS_CLEANING_CAL_LOG_DAYS", 1095);
        }

        /// <summary>
        /// Chargement des guid.
        /// </summary>
        /// <param name="d"></param>
        /// <param name="o"></param>
        /// <returns></returns>
        private string[] GetGuids(System.Linq.IQueryable<TWS_Database.CCallHistory> d, string o)
        {
            string[] r = null;

            // A null query gives a null array rather than an empty one.
            if (d != null)
            {
                r = d.Select(p => p.Guid).ToArray();
            }

            return r;
        }

        /// <summary>
        /// Méthode de nettoyage des appels.
        /// </summary>
        public override void Clean()
        {
            try
            {
                int d = GetDays();
                // With d = 1095, only records started more than 1095 days before now match; with d
                // = 0 the cutoff is the current moment, and a negative value moves it into the
                // future.
                DateTime t_old = DateTime.Now.AddDays(-d);
                System.Linq.IQueryable<TWS_Database.CCallHistory> calls = TWS_Context.CContext.Database.Queryable<TWS_Database.CCallHistory>();
                System.Linq.IQueryable<TWS_Database.CCallHistory> l_items = calls;

                l_items = l_items.Where(p => p.TimeStart < t_old);
                l_items = l_items.OrderByDescending(p => p.TimeStart);
                l_items = l_items.Select(p => p);

                DoCleanWhilePages<TWS_Database.CCallHistory>(l_items, GetGuids, "");
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public override void Clean(string[] ids, string userGuid = "")
        {
            // A null array counts as zero, so it takes the "no deletion" branch instead of calling
            // Delete.
            int count = ids?.Length ?? 0;
            if (count > 0)
            {
                TWS_Database.CResult result = TWS_Context.CContext.Database.Delete<TWS_Database.CCallHistory>(ids, 10000);
                // A null result is logged as 0 affected documents, so the message always shows
                // affected / requested.
                CLogger.Info("CClean_Stats.Clean " + (result?.AffectedDocuments ?? 0).ToString() + " / " + (count).ToString() + " délétion(s) dans la base CallHistory pour des requêtes plus de " + GetDays().ToString() + " jours");
            }
            else
                CLogger.Info("CClean_Stats.Clean Aucune suppresion de contact.");
        }

        /// <summary>
        /// Override
        /// </summary>
        public override bool IsRepeatable
        {
            get { return false; }
        }

        /// <summary>
        /// Override
        /// </summary>
        public override bool LaunchOnStarted
        {
            get { return false; }
        }
        #endregion
    }
}
