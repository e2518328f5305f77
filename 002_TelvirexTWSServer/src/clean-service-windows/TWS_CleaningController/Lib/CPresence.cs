/*
 * Deletes presence history entries older than a configurable number of days. Clean queries entries
 * connected before the cutoff, newest first, and passes them with _Clean to DoCleanWhilePages.
 * _Clean returns every guid it receives, and Clean(ids) deletes those entries and logs the count.
 */
using System;
using System.Linq;
using TWS_Context;
using TWS_Database;
using TWS_Logger;

namespace Telvirex.TWS.Server.TWS_GenericServices.Lib
{
    public class CClean_Presence : CTask
    {
        public override string GetTime()
        {
            return CContext.Controllers.Parameters.GetValue("Cleaning.Time");
        }

        public int GetDays()
        {
            // Retention in days for presence history, read only as a general value; the default is
            // 180.
            return CContext.Controllers.Parameters.GetValue<int>("Cleaning.DaysToKeepPresenceHistory",180);
        }

        /// <summary>
        /// The age filter is already in the query, so every guid in the set passed in is returned.
        /// A null set returns null.
        /// </summary>
        private string[] _Clean(System.Linq.IQueryable<TWS_Database.CPresenceHistory> listCurrent, string userGuid = "")
        {
            string[] del = null;
            if (listCurrent != null)
            {
                del = listCurrent.Select(d => d.Guid).ToArray();
            }
            return del;
        }


        public override void Clean()
        {
            try
            {
                var days = GetDays();
                var since = DateTime.Now.AddDays(-days);

                // The cutoff is now minus the retention days. For example, 180 days keeps roughly
                // the last six months of entries.
                var lsQuery = CContext.Database.Queryable<CPresenceHistory>().Where(x =>  x.ConnectedTime < since).OrderByDescending(d => d.ConnectedTime).Select(x => x);

                DoCleanWhilePages(lsQuery, _Clean, "");

            }
            catch (Exception e)
            {
                CLogger.Error(e);
            }


        }

        public override void Clean(string[] ids, string userGuid = "")
        {
            // A null or empty array deletes nothing and only logs that fact.
            var count = ids == null ? 0 : ids.Length;
            if (count > 0)
            {
                var result =  CContext.Database.Delete<CPresenceHistory>(ids);


                // Logs the affected count against the requested count, with 0 used when the result
                // is null.
                CLogger.Info("Delete " + (result?.AffectedDocuments ?? 0).ToString() + "/" + count.ToString() + " log presence(s)" +
                    "\r\n - remove more than " + GetDays().ToString() + " day(s)");
            }
            else
            {
                CLogger.Info("Delete noting");
            }
        }

        /// <summary>
        /// Neither repeated nor launched when the service starts.
        /// </summary>
        public override bool IsRepeatable
        {
            get
            {
                return false;
            }
        }

        public override bool LaunchOnStarted
        {
            get
            {
                return false;
            }
        }
    }
}
