using System;
using System.Diagnostics;
using System.IO;
using TWS_Context;

namespace TWS_Logger
{
    /// <summary>The product's log: each line goes to the console and to TWS_Server.log in the data folder.</summary>
    public static class CLogger
    {
        private static readonly object s_lock = new object();

        public static void Debug(string format, params object[] args) => Write("DEBUG", format, args);
        public static void Info(string format, params object[] args) => Write("INFO", format, args);
        public static void Warn(string format, params object[] args) => Write("WARN", format, args);
        public static void Error(string format, params object[] args) => Write("ERROR", format, args);
        public static void Error(Exception e, bool withStack = false) => Write("ERROR", withStack ? e?.ToString() : e?.Message);
        public static void Error(Exception e, string message) => Write("ERROR", message + " " + e?.Message);
        public static void Error(Exception e, string format, params object[] args) => Write("ERROR", Format(format, args) + " " + e?.Message);
        public static void ErrorLog(string source, Exception e, string format, bool withStack, params object[] args)
            => Write("ERROR", source + Format(format, args) + (withStack ? Environment.NewLine + e : ""));

        internal static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0) return format;
            try { return string.Format(format ?? "", args); }
            catch (FormatException) { return format + " " + string.Join(" ", args); }
        }

        internal static void Write(string level, string format, params object[] args)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {Format(format, args)}";
            lock (s_lock)
            {
                Console.WriteLine(line);
                try
                {
                    if (!string.IsNullOrEmpty(CContext.DataPath))
                        File.AppendAllText(Path.Combine(CContext.DataPath, "TWS_Server.log"), line + Environment.NewLine);
                }
                catch (IOException) { }
            }
        }
    }

    public static class ClTrace
    {
        public static void WriteLine(string format, params object[] args) => CLogger.Write("TRACE", format, args);
    }

    public static class ClTraceEvt
    {
        public static void WriteEvt(string format, EventLogEntryType type, params object[] args) => CLogger.Write("EVT-" + type, format, args);
    }
}
