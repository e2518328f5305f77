/*
 * A singleton that, on each Export call, lists the *.tmp templates under the configuration's
 * ExportTemplate folder and passes the call history to one CallLogExporter per template. Each
 * exporter is created and initialized the first time its template path appears, then cached in a
 * static dictionary keyed by that path. Export holds the same lock used for creating the instance,
 * so only one export runs at a time. Errors are logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using TWS_Logger;
using TWS_Context;
using TWS_Database;
using CallLogExport;

namespace Telvirex.TWS.GenericClass
{
    /// <summary>
    /// Singleton is used for Export the CallLog in specific process. In this process If there are some files <c>*.tmp</c> in CONFIG/ExportTemplate 
    /// existed, this singleton will read these <c>*.tmp</c> file to know how to Export to Third-party_NameProduct. But Every thing is done in 
    /// CallLogExport library. This class only knows where is the <c>*.tmp</c> files.
    /// </summary>
    public class CGenericExportCallLog
    {
        /// <summary>
        /// This one lock guards both creating the instance and the whole Export body.
        /// </summary>
        private static readonly object padlock = new object();
        private static CGenericExportCallLog instance = null;

        
        /// <summary>
        /// Keys are full paths as returned by Directory.GetFiles. Entries are never removed, but
        /// only templates found on the current call are exported.
        /// </summary>
        private static Dictionary<string, CallLogExporter> m_fileDllNameWithExport = new Dictionary<string, CallLogExporter>();

        public static CGenericExportCallLog Instance
        {
            get
            {
                // Double-checked locking means the lock is only taken while no instance exists
                // yet.
                if (instance == null)
                {
                    lock (padlock)
                    {
                        if (instance == null)
                        {
                            instance = new CGenericExportCallLog();
                        }
                    }
                }

                return instance;
            }
        }
        
        private CGenericExportCallLog() { }

        public void Export(CCallHistory callHistory, object genericElement = null)
        {
            try
            {
                lock (padlock)
                {
                    CLogger.Info("Begin export call history.");

                    foreach (string tempFile in GetAllFileExportTemplate())
                    {
                        if (!m_fileDllNameWithExport.ContainsKey(tempFile))
                        {
                            CLogger.Info("Export DLLs Hasn't initialize for exporting with " + tempFile);

                            CallLogExporter nameExportDll = (CallLogExporter)AppDomain.CurrentDomain.CreateInstanceAndUnwrap(typeof(CallLogExporter).Assembly.FullName, typeof(CallLogExporter).FullName);
                            // The exporter is initialized before it is cached. If Initialize
                            // throws, it is not added and is retried on the next call, but the
                            // outer catch skips the remaining templates for this call.
                            nameExportDll.Initialize(tempFile); //Initialize in dll

                            m_fileDllNameWithExport.Add(tempFile, nameExportDll);

                            CLogger.Info("Export DLLs initialized for exporting with " + tempFile + ".");
                        }

                        // Every template currently listed is exported, whether its exporter was
                        // just created or cached earlier.
                        m_fileDllNameWithExport[tempFile].Export(callHistory, genericElement); // exported
                    }
                }
            }
            catch (Exception err)
            {
                CLogger.Error(err);
            }
        }

        private string[] GetAllFileExportTemplate()
        {            
            List<string> listFile = new List<string>();

            try
            {
                string templateDir = Path.Combine(CContext.ConfigPath, "ExportTemplate");

                CLogger.Info("List template file exists in $(" + templateDir + ") need to be import to export.");

                // A missing folder is created, so the first call then finds no templates and
                // exports nothing.
                if (!Directory.Exists(templateDir))// Create Template dir
                {
                    Directory.CreateDirectory(templateDir);
                }

                foreach (string tempLatFile in Directory.GetFiles(templateDir, "*.tmp"))
                {
                    if (!String.IsNullOrWhiteSpace(tempLatFile))
                    {
                        CLogger.Info(tempLatFile + " is exported.");
                        listFile.Add(tempLatFile);
                    }
                }
            }
            catch (Exception err)
            {
                CLogger.Error(err);
            }

            string sizef = listFile.Count.ToString(CultureInfo.InvariantCulture);
            CLogger.Info(sizef + " files will be exported.");

            return listFile.ToArray();
        }
    }
}
