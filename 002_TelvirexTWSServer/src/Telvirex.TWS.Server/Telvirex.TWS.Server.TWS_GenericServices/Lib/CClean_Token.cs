/*
 * Removes tokens that have no user Guid once more than three minutes have passed since their
 * delivery time, logging each deletion or failure. The task is repeatable, reports no time of day,
 * and its id-based Clean does nothing. A static lock keeps two Clean passes from running at once,
 * even across instances.
 */
using System;
using TWS_Context;
using TWS_Database;
using TWS_Logger;

namespace Telvirex.TWS.Server.TWS_GenericServices.Lib
{
    public class CClean_Token : CTask
    {
        #region constructor
        #endregion

        #region Properties
        public override bool IsRepeatable => true;
        #endregion

        #region variables locales
        /// <summary>
        /// Verrou.
        /// </summary>
        private static object g_Lock = new object();
        #endregion

        #region Fonctions
        public override void Clean()
        {
            lock (g_Lock)
            {
                try
                {
                    System.Linq.IQueryable<CToken> l_Items = CContext.Database.Queryable<CToken>();
                    // Only tokens with no user Guid are considered; tokens tied to a user are
                    // never removed here.
                    l_Items = System.Linq.Queryable.Where(l_Items, item => item.UserGuid == null);
                    foreach (CToken l_Item in l_Items)
                    {
                        // A token delivered at 10:00 is deleted on the first pass after 10:03; one
                        // delivered at 10:01 survives a 10:03 pass.
                        if (l_Item.DeliveryTime.AddMinutes(3) < DateTime.Now)
                        {
                            // A failed delete logs a warning and the loop goes on, but an
                            // exception ends the whole pass and reaches the catch below.
                            CResult result = CContext.Database.Delete(l_Item);
                            if (result.Ok)
                                CLogger.Info("CClean_Token: token {0} deleted", l_Item.Guid);
                            else
                                CLogger.Warn("CClean_Token: error deleting token {0}. Message: {1}", l_Item.Guid, result.ErrorMessage);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CLogger.Error(ex);
                }
            }
        }

        public override void Clean(string[] ids, string userGuid = "")
        {
        }

        public override string GetTime()
        {
            return null;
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
