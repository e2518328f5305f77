using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using TWS_Logger;

namespace Telvirex.TWS.Common
{
    /// <summary>
    /// The machine's fingerprints, each an MD5 in hex (never empty): the systematic print is computed from the hardware
    /// (network addresses, processors) on each call; the system print from the operating system's machine identity, computed
    /// once. The alternative prints are one per network address, for a machine whose other cards changed.
    /// </summary>
    public static class CFingerPrint
    {
        private static string s_systemPrint;
        private static string s_loggedPrint;

        public static string Value(bool systematic)
        {
            if (systematic) return Print(string.Join("|", Addresses()) + "|" + Environment.ProcessorCount);
            return s_systemPrint ?? (s_systemPrint = Print(MachineIdentity()));
        }

        /// <summary>The index-th alternative print (systematic: of the address alone, else of the machine identity and the address); empty past the last address.</summary>
        public static string GetAllValues(int index, bool systematic)
        {
            string[] addresses = Addresses();
            if (index < 0 || index >= addresses.Length) return "";
            return Print((systematic ? "" : MachineIdentity() + "|") + addresses[index] + "|" + Environment.ProcessorCount);
        }

        /// <summary>Logs the print the licences are checked against when it is not the one logged before.</summary>
        public static void LogDongleChanges(string print)
        {
            if (print == s_loggedPrint) return;
            CLogger.Info("Machine fingerprint in use: {0} (before: {1})", print, s_loggedPrint ?? "none");
            s_loggedPrint = print;
        }

        private static string[] Addresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Length > 0 && a.Any(c => c != '0'))
                .Distinct().OrderBy(a => a).ToArray();
        }

        private static string MachineIdentity()
        {
            const string machineId = "/etc/machine-id";
            return Environment.MachineName + "|" + (File.Exists(machineId) ? File.ReadAllText(machineId).Trim() : Environment.OSVersion.ToString());
        }

        private static string Print(string text)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }
    }
}
