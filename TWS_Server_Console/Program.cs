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
    public static class Program
    {
        public static int Main(string[] args)
        {
            Start();
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            Stop();
            return 0;
        }

        public static void Start()
        {
            var settings = ConfigurationManager.AppSettings;
            var ports = new Dictionary<string, int>();
            foreach (string key in settings.AllKeys)
                if (key.StartsWith("Port.")) ports[key.Substring(5)] = int.Parse(settings[key]);
            CContext.Init(settings["DataPath"] ?? "TWS_Data", settings["ConfigPath"] ?? "TWS_Config", ports);
            LoadSeed(settings["SeedFile"] ?? "Data/TWS_Data.json");
            CLogger.Info("TWS Server is up (data {0}, config {1})", CContext.DataPath, CContext.ConfigPath);
        }

        public static void Stop()
        {
            CLogger.Info("TWS Server is stopping");
            CContext.Database.Dispose();
        }

        /// <summary>Fills an empty database from the shipped configuration: { "Collection": [ {document}, ... ], ... }.</summary>
        private static void LoadSeed(string seedFile)
        {
            if (string.IsNullOrEmpty(seedFile)) return;
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, seedFile);
            if (!CContext.Database.IsEmpty || !File.Exists(path)) return;
            var seed = LiteDB.JsonSerializer.Deserialize(File.ReadAllText(path)).AsDocument;
            foreach (var collection in seed)
                foreach (var document in collection.Value.AsArray)
                    CContext.Database.Insert(collection.Key, document.AsDocument);
            CLogger.Info("Database filled from {0}", path);
        }
    }
}
