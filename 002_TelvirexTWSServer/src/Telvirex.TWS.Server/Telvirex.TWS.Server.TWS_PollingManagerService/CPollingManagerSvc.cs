/*
 * Runs a blocking polling loop. Start first collects the Guids of domains named in a
 * per-installation parameter, then reads a test-values switch from the application settings. It
 * then wakes every minute to run its maintenance steps until Stop clears the running flag. Of
 * those steps, only DeleteDocuments has a body. It removes downloaded media files, and their
 * CDocument rows, once a configured number of hours has passed since the media's end date. State
 * is held in static fields, so every instance shares the running flag and domain list. Start does
 * not return while the loop runs, so it needs a thread of its own.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Logger;

namespace Telvirex.TWS.Server.TWS_GenericServices.Lib
{
    [Obsolete]
    public class CPollingManagerSvc : MarshalByRefObject
    {
		#region properties
        /// <summary>
        /// Service en cours d'exécution.
        /// </summary>
        private static bool g_bRunning = false;

        /// <summary>
        /// Domaines pour les statistiques.
        /// </summary>
        private static List<string> g_lstStatisticsDomains = new List<string>();

        /// <summary>
        /// Active les valeurs de test.
        /// </summary>
        private static bool g_bTestValues = true;
        #endregion

        public CPollingManagerSvc()
        {
        }

        public void Start()
        {
            try
            {
                string l_strDomainsForStatistics = System.Configuration.ConfigurationManager.AppSettings["DMS_ID"];
                // Without the DMS_ID setting, the domain lookup is skipped and the list stays
                // empty.
                if (l_strDomainsForStatistics != null)
                {
                    // If DMS_ID is "7", the parameter read is
                    // TWS_SERVICES_STATISTICS_ENABLED_BY_DOMAIN_7, whose value lists domain names
                    // separated by semicolons.
                    string s = CContext.Controllers.Parameters.GetValue("TWS_SERVICES_STATISTICS_ENABLED_BY_DOMAIN_" + l_strDomainsForStatistics, string.Empty);

                    if (!string.IsNullOrEmpty(s) && s.Length > 0)
                    {
                        string[] l_lstItems = s.Split(';');
                        CDomain[] l_LstDomain = CContext.Database.Queryable<CDomain>().ToArray();
                        // Name matching is exact and case-sensitive. A domain is added when its
                        // Name equals one of the split entries.
                        for (int l_intLoop = 0; l_LstDomain != null && l_lstItems != null && l_LstDomain.Length > 0 && l_lstItems.Length > 0 && l_intLoop < l_LstDomain.Length; l_intLoop++)
                        {
                            if (l_lstItems.Contains(l_LstDomain[l_intLoop].Name))
                                g_lstStatisticsDomains.Add(l_LstDomain[l_intLoop].Guid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here goes only to the trace output, and the polling loop still starts.
                ClTrace.WriteLine("CPollingManagerSvc.Start :\r\t\t\t\t{0}", ex.Message);
            }

            try
            {
                g_bRunning = true;
                ClTrace.WriteLine("CPollingManagerSvc.Start() executé");
                try
                {
                    string l_sGet = System.Configuration.ConfigurationManager.AppSettings["TWS_SERVICES_TEST_VALUE_ACTIVATE"];
                    // Convert.ToBoolean accepts "true" or "false" in any case; any other text
                    // throws FormatException, which the catch turns into true.
                    g_bTestValues = string.IsNullOrEmpty(l_sGet) ? true : System.Convert.ToBoolean(l_sGet);
                }
                catch
                {
                    g_bTestValues = true;
                }
                ClTrace.WriteLine("Test values bool {0}", g_bTestValues);
                GetCalStatsParam();
                while (g_bRunning)
                {
                    // The sleep comes before the work, so the first pass runs one minute after
                    // Start.
                    Thread.Sleep(60000);
                    // A single timestamp is shared by the call-log and mail steps of the same
                    // pass.
                    DateTime l_Dt = System.DateTime.Now;
                    CheckServices();
                    CleanCallLogs(l_Dt);
                    CleanMails(l_Dt);
                    DeleteDocuments();
                    CheckDiskSpace();
                }
            }
            catch (ThreadInterruptedException) { } // the wait ends with the program's stop
            catch (Exception ex)
            {
                CLogger.Error(ex, true);
            }
        }

        private static void GetCalStatsParam()
        {
            CContext.Controllers.Parameters.GetValue("TWS_CLEANING_CLEAN_STATS_TIME", "00:00:00");
            CContext.Controllers.Parameters.GetValue<int>("TWS_CLEANING_CAL_LOG_DAYS", 1095);
        }

        public void Stop()
        {
            try
            {
                ClTrace.WriteLine("CPollingManagerSvc.Stop() executé");
                // Only the flag is changed; a sleep already in progress is not interrupted.
                g_bRunning = false;
            }
            catch (Exception ex)
            {
                CLogger.Error(ex, true);
            }
        }

        /// <summary>
        /// Permet d'éfacer les images et les vidéos de session une fois 
        /// la période d'annulation est dépassé.
        /// </summary>
        private void DeleteDocuments()
        {
            try
            {
                System.DateTime l_dtNow = System.DateTime.Now;
                List<string> l_Guids = new List<string>();
                // The default of 17520 hours is 730 days.
                int l_intHours = CContext.Controllers.Parameters.GetValue<int>("TWS_SERVICES_DELETE_VIDEO_IMG_HOURS", 17520);

                ClTrace.WriteLine("CPollingManagerSvc.DocumentDelete() running");

                System.Linq.IQueryable<CDocument> l_Items = CContext.Database.Queryable<CDocument>();
                System.Collections.Generic.IEnumerable<CDocument> l_enumDocs;
                // Keeps only documents that have a media file whose State equals the text of
                // MEDIA_FILE_IS_DOWNLOADED.
                l_enumDocs = l_Items.Where(p =>
                                    p.MediaFile != null &&
                                    p.MediaFile.State == EMailMessageState.MEDIA_FILE_IS_DOWNLOADED.ToString());


                if (l_enumDocs != null && l_enumDocs.Count() > 0)
                {
                    foreach (CDocument l_Item in l_enumDocs.ToArray())
                    {
                        try
                        {
                            System.DateTime l_dtOld = l_Item.MediaFile != null ? l_Item.MediaFile.DateEnd : System.DateTime.MinValue;
                            // With the default, media that ended 731 days ago is past its limit
                            // and is removed, while media that ended 729 days ago is kept.
                            System.DateTime l_dtNew = l_dtOld.AddHours(l_intHours);


                            if (l_dtNow > l_dtNew)
                            {
                                string l_strFilePath = l_Item.MediaFile != null ? l_Item.MediaFile.Path : "";
                                // The file is deleted only if both its directory and the file
                                // exist. A missing file does not stop the database row from being
                                // removed.
                                if (System.IO.Directory.Exists(l_Item.MediaFile != null ? l_Item.MediaFile.Directory : "")
                                    && System.IO.File.Exists(l_strFilePath))
                                {
                                    System.IO.File.Delete(l_strFilePath);
                                }

                                // The Guid is collected whether or not a file was deleted, so the
                                // row still goes when the file is already gone.
                                l_Guids.Add(l_Item.Guid);
                            }
                        }
                        catch (Exception ex) { CLogger.Error(ex); }
                    }
                }

                if (l_Guids.Count > 0)
                {
                    // All collected rows are deleted in one call, and the outcome is traced with
                    // the row count.
                    CResult l_Result = CContext.Database.Delete<CDocument>(l_Guids, 10000);
                    ClTrace.WriteLine("CPollingManagerSvc.DocumentDelete() deleted {0} rows doc in database: {1}",
                        l_Guids.Count, l_Result.Ok ? "done" : l_Result.ErrorMessage);
                }

                ClTrace.WriteLine("CPollingManagerSvc.DocumentDelete() done");
            }
            catch (Exception ex)
            {
                CLogger.Error(ex, true);
            }
        }

        private void CleanCallLogs(DateTime d)
        {
        }

        private void CleanMails(DateTime d)
        {
        }

        private void CheckDiskSpace()
        {
        }

        private void CheckServices()
        {
        }
    }
}
