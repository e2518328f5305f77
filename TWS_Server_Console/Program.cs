using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;
using TWS_Context;
using TWS_Logger;

namespace TWS_Server_Console
{
    /// <summary>The TWS Server's start: reads App.config, initialises the context, starts the services, runs until Ctrl+C.</summary>
    public static partial class Program
    {
        public static int Main(string[] args)
        {
            Start();
            var stop = new ManualResetEvent(false);
            // Cancelling the Ctrl+C default keeps the process from being killed, so Stop runs on
            // the main thread after WaitOne returns.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            Stop();
            return 0;
        }

        public static void Start()
        {
            // Mono's WCF HTTP hosts (the toolkit's, the phone links' REST hosts) each keep thread-pool threads waiting for requests:
            // the pool starts with enough threads for them and for the program's own work (a PJSIP play's timer ran 5 s late on 2 cores)
            ThreadPool.GetMinThreads(out int workers, out int completionPorts);
            // Math.Max keeps a higher minimum already set; only worker threads are raised,
            // completion-port threads stay as they are.
            ThreadPool.SetMinThreads(Math.Max(workers, 32), completionPorts);
            var settings = ConfigurationManager.AppSettings;
            var ports = new Dictionary<string, int>();
            foreach (string key in settings.AllKeys)
                if (key.StartsWith("Port.")) ports[key.Substring(5)] = int.Parse(settings[key]);
            CContext.Init(settings["DataPath"] ?? "TWS_Data", settings["ConfigPath"] ?? "TWS_Config", ports);
            // After Init, because LoadSeed reads and fills CContext.Database.
            LoadSeed(settings["SeedFile"] ?? "Data/TWS_Data.json");
            StartShared();
            StartCleaning();
            StartSecurity();
            StartRules();
            StartPjSip();
            StartSipMonitor();
            // the toolkit's web host first: Mono reads the WCF configuration once, and the CTI links' phone hosts start on their own threads
            StartToolkit();
            StartCti();
            CLogger.Info("TWS Server is up (data {0}, config {1})", CContext.DataPath, CContext.ConfigPath);
        }

        public static void Stop()
        {
            CLogger.Info("TWS Server is stopping");
            // The toolkit stops before CTI, the reverse of their start order.
            StopToolkit();
            StopCti();
            StopSipMonitor();
            StopPjSip();
            StopRules();
            StopSecurity();
            StopCleaning();
            StopShared();
            // Disposed last, after every part that may use the database has stopped.
            CContext.Database.Dispose();
        }

        // Each part's start and stop, written in Program.<Part>.cs beside this file when the part is in the build.
        static partial void StartShared();
        static partial void StopShared();
        static partial void StartCleaning();
        static partial void StopCleaning();
        static partial void StartSecurity();
        static partial void StopSecurity();
        static partial void StartRules();
        static partial void StopRules();
        static partial void StartPjSip();
        static partial void StopPjSip();
        static partial void StartSipMonitor();
        static partial void StopSipMonitor();
        static partial void StartCti();
        static partial void StopCti();
        static partial void StartToolkit();
        static partial void StopToolkit();

        /// <summary>Fills an empty database from the shipped configuration: { "Collection": [ {document}, ... ], ... }.</summary>
        private static void LoadSeed(string seedFile)
        {
            // A SeedFile key set to an empty value turns seeding off; only a missing key falls
            // back to the default path.
            if (string.IsNullOrEmpty(seedFile)) return;
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, seedFile);
            // Seeds only an empty database, so a restart never inserts the documents twice; a
            // missing file is skipped without error.
            if (!CContext.Database.IsEmpty || !File.Exists(path)) return;
            // The root must be an object whose values are arrays of objects; each key names the
            // collection its documents go into.
            var seed = LiteDB.JsonSerializer.Deserialize(File.ReadAllText(path)).AsDocument;
            foreach (var collection in seed)
                foreach (var document in collection.Value.AsArray)
                    CContext.Database.Insert(collection.Key, document.AsDocument);
            CLogger.Info("Database filled from {0}", path);
        }
    }
}
