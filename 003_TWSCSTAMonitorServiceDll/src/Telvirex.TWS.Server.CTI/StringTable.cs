// The obfuscator moved this assembly's literal strings into a table whose strings were lost. This is that table written again:
// for each index its callers use, the string their code needs there (log formats carry one {n} per argument of the call).
using System;

namespace Telvirex.TWS.Server.CTI
{
    internal static class StringTable
    {
        internal static string Get(int id)
        {
            switch (id)
            {
                case 2: return "";
                case 1888: return "-";
                case 2204: return "Send";
                case 42122: return ":";
                case 58984: return "";
                case 67758: return "DecodeCSTAp3Ed4XmlreturnResult: domain {0}, exception {1} in {2}, {3}";
                case 68354: return "text";
                case 68366: return "auth";
                case 68376: return "CSTA";
                case 68416: return "0a4f113b";
                case 68450: return "md5";
                case 68462: return "REGISTER";
                case 68482: return "auth-int";
                case 68502: return "qop '";
                case 68560: return "' is not supported";
                case 68568: return "algorithm '";
                case 68614: return "md5-sess";
                case 68634: return "x8";
                case 68642: return "tws";
                case 68688: return "tws";
                case 68718: return "connectionCleanerWorkerThread: ";
                case 68860: return "connectionCleanerWorkerThread: ";
                case 68998: return "connectionCleanerWorkerThread: exception {0} in {1}, {2}";
                case 69132: return "connectionCleanerWorkerThread: exception {0}";
                default: throw new ArgumentOutOfRangeException(nameof(id), id, "no string at this index");
            }
        }
    }
}
