using System;
using System.Threading;
using System.Timers;
using System.Linq;
using System.Linq.Expressions;
using TWS_Database;
using TWS_Logger;

namespace Telvirex.TWS.Server.TWS_GenericServices.Lib
{
    /// <summary>
    /// Base for scheduled tasks. Start&lt;T&gt; runs one instance at startup if asked, then checks
    /// it once a minute.
    /// </summary>
    public abstract class CTask
    {
        protected string time;
        
        public abstract bool IsRepeatable { get; }

        public abstract bool LaunchOnStarted { get; }

        public abstract void Clean();
        
        public abstract void Clean(string[] ids, string userGuid = "");

        public abstract String GetTime();

        /// <summary>
        /// Shared by all subclasses, so no two tasks' Run ever overlap.
        /// </summary>
        static readonly object _lock = new object();

        /// <summary>The tasks' minute timers: the program stops them when it stops.</summary>
        public static readonly System.Collections.Generic.List<System.Timers.Timer> Timers = new System.Collections.Generic.List<System.Timers.Timer>();

        public bool ByUser()
        {
            return TWS_Context.CContext.Controllers.Parameters.GetValue<bool>("ByUser", true);
        }

        public static void Start<T>() where T : CTask
        {
            try
            {
                // T needs a parameterless constructor. Otherwise the exception is logged and no
                // timer is created.
                CTask task = (CTask)Activator.CreateInstance(typeof(T));

                if (task.LaunchOnStarted)
                {
                    Thread thread = new Thread(task.Run);
                    thread.Start();
                }

                // Create a new timer with our event delegate
                // the event will fire once a minute
                var clean = new System.Timers.Timer(60000);
                // Each tick starts a new thread. If Clean runs longer than a minute, those threads
                // wait on the shared lock.
                clean.Elapsed += delegate { task.Start(null, null); };
                clean.Start();
                lock (Timers) Timers.Add(clean);

            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        private void Start(object t, ElapsedEventArgs e)
        {
            string times = GetTime();

            if (CanStart(times) || IsRepeatable)
            {
                Thread thread = new Thread(this.Run);
                thread.Start();
            }
        }

        private void Run()
        {
            lock (_lock)
            {
                CLogger.Info("Démarrage de la suppression des données en Base de données.");
                this.Clean();
                CLogger.Info("Fin du processus de suppression des données en Base de données.");
            }
        }

        public void DoCleanWhilePages<T>(IQueryable<T> select, Func<IQueryable<T>, string, string[]> filter, string userGuid = "")
        {
            int LIMIT = GetLimit();
            IQueryable<T> RdbColl = null;

            try
            {
                int cpt = 0;
                int limit = 0;
                // Paging works on an in-memory snapshot, so rows removed by Clean do not shift
                // later pages.
                select = select?.ToList().AsQueryable();
                do 
                {
                    string[] IdsColl = null;

                    RdbColl = select?.Skip(LIMIT * cpt).Take(LIMIT);
                    limit = RdbColl?.Count() ?? 0;

                    if (limit > 0)
                    {
                        // Without a filter, Clean receives null ids.
                        if (filter != null) IdsColl = filter.Invoke(RdbColl, userGuid);

                        this.Clean(IdsColl, userGuid);
                    }

                    cpt += 1;
                } while (limit == LIMIT);
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public int GetLimit()
        {
            return TWS_Context.CContext.Controllers.Parameters.GetValue<int>("CleanRequestLimit", 5000);
        }

        private bool CanStart(string times)
        {
            try
            {
                // Expects entries separated by ';', such as "02:00;14:30". An entry matches when
                // its HH:mm equals the current minute, and unparsable entries are skipped.
                if(String.IsNullOrWhiteSpace(times))return false;

                foreach (string time in times.Split(';') )
                {
                    DateTime DateTime;
                    if (DateTime.TryParse(time,out DateTime))
                    {
                        string hourconfig = DateTime.ToString("HH:mm");
                        string hourServer = DateTime.Now.ToString("HH:mm");

                        if (hourconfig == hourServer)
                        {
                            return true;
                        }
                    }
                }
                
                return false;
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return false;
            }
        }
    }
}
