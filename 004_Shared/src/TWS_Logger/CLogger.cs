/*
 * Writes each log line, stamped with local time and a level tag, to the console, to TWS_Server.log
 * under CContext.DataPath, and to a syslog server once StartSysLog has run. Every entry point,
 * including ClTrace.WriteLine and ClTraceEvt, ends in CLogger.Write, which formats the text and
 * then, under one lock, writes the console, the file and the syslog datagram in that order.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using TWS_Context;

namespace TWS_Logger
{
    /// <summary>The product's log: each line goes to the console and to TWS_Server.log in the data folder.</summary>
    public static class CLogger
    {
        /// <summary>
        /// Serializes Write so that lines from several threads never interleave in the console or
        /// the file.
        /// </summary>
        private static readonly object s_lock = new object();

        public static void Debug(string format, params object[] args) => Write("DEBUG", format, args);
        public static void Info(string format, params object[] args) => Write("INFO", format, args);
        public static void Warn(string format, params object[] args) => Write("WARN", format, args);
        public static void Error(string format, params object[] args) => Write("ERROR", format, args);
        /// <summary>
        /// A null exception logs an empty message.
        /// </summary>
        public static void Error(Exception e, bool withStack = false) => Write("ERROR", withStack ? e?.ToString() : e?.Message);
        public static void Error(Exception e, string message) => Write("ERROR", message + " " + e?.Message);
        public static void Error(Exception e, string format, params object[] args) => Write("ERROR", Format(format, args) + " " + e?.Message);
        /// <summary>
        /// The source is prepended with no separator; the exception text follows on a new line only
        /// when withStack is set.
        /// </summary>
        public static void ErrorLog(string source, Exception e, string format, bool withStack, params object[] args)
            => Write("ERROR", source + Format(format, args) + (withStack ? Environment.NewLine + e : ""));

        internal static string Format(string format, object[] args)
        {
            // With no args the format is kept as is, so braces in a plain message are not read as
            // placeholders.
            if (args == null || args.Length == 0) return format;
            // On a format that does not fit its args, the raw format and the args joined by spaces
            // are logged instead, e.g. ("x {1}", 5) gives "x {1} 5".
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
                    // No file is written while DataPath is unset, and a file IO failure does not
                    // keep the line from reaching syslog.
                    if (!string.IsNullOrEmpty(CContext.DataPath))
                        File.AppendAllText(Path.Combine(CContext.DataPath, "TWS_Server.log"), line + Environment.NewLine);
                }
                catch (IOException) { }
                ClTrace.SendSysLog(level, line);
            }
        }
    }

    public static partial class ClTrace
    {
        private static UdpClient s_sysLog;
        private static string s_sysLogName;

        public static void WriteLine(string format, params object[] args) => CLogger.Write("TRACE", format, args);

        /// <summary>From now on each log line also goes by UDP to the syslog server at ip (port 514), tagged with name.</summary>
        public static void StartSysLog(string ip, string name)
        {
            var client = new UdpClient();
            client.Connect(ip, 514);
            // Connect only fixes the UDP target; the new client replaces and closes any previous
            // one, and an empty name gives the tag "TWS_Server".
            lock (typeof(ClTrace)) { s_sysLog?.Close(); s_sysLog = client; s_sysLogName = string.IsNullOrEmpty(name) ? "TWS_Server" : name; }
        }

        public static void StopSysLog()
        {
            lock (typeof(ClTrace)) { s_sysLog?.Close(); s_sysLog = null; }
        }

        /// <summary>The mail to the site's operators: there is no mail host here, so it is logged.</summary>
        public static void SendMail(string format, params object[] args) => CLogger.Info("Mail: " + CLogger.Format(format, args));

        // RFC 3164 line: <facility user * 8 + severity> timestamp host tag: message
        internal static void SendSysLog(string level, string line)
        {
            lock (typeof(ClTrace))
            {
                if (s_sysLog == null) return;
                // Severity is 3 for ERROR, 4 for WARN, 7 for DEBUG and 6 otherwise (INFO, TRACE,
                // EVT-...); with facility user (1), WARN gives priority 8 + 4 = 12.
                int severity = level == "ERROR" ? 3 : level == "WARN" ? 4 : level == "DEBUG" ? 7 : 6;
                // Invariant culture keeps the month abbreviation in English whatever the server's
                // locale.
                byte[] data = Encoding.UTF8.GetBytes($"<{8 + severity}>{DateTime.Now.ToString("MMM dd HH:mm:ss", CultureInfo.InvariantCulture)} {Environment.MachineName} {s_sysLogName}: {line}");
                try { s_sysLog.Send(data, data.Length); }
                catch (SocketException) { }
            }
        }
    }

    public static class ClTraceEvt
    {
        /// <summary>
        /// The level becomes "EVT-" plus the enum name, e.g. "EVT-Warning", which syslog sends at
        /// severity 6.
        /// </summary>
        public static void WriteEvt(string format, EventLogEntryType type, params object[] args) => CLogger.Write("EVT-" + type, format, args);
    }
}
