// The obfuscator moved this assembly's literal strings into a table whose strings were lost. This is that table written again:
// for each index its callers use, the string their code needs there (log formats carry one {n} per argument of the call).
using System;

namespace Telvirex.TWS.Server.CTI
{
    internal static class EncodedStrings
    {
        internal static string Get(int id)
        {
            switch (id)
            {
                case 1888: return "-";
                case 39752: return "true";
                case 60924: return "Config.xml";
                case 60968: return "licence.xml";
                case 61008: return "GroupIntercom.xml";
                case 61080: return "AutoStartDevices.xml";
                case 61712: return "CTI_AUDIT_LOST";
                case 61752: return "CTI_CALL_GUID_GENERATOR";
                case 61808: return "CTI_AUDIT_TIMER";
                case 61840: return "CTI_ICONN_PARAMS";
                case 61902: return "CTI_AUTO_START_ALL_DEVICES";
                case 61956: return "CTI_AUTO_START_INTERCOM_GROUP";
                case 62032: return "CTI_AUTO_RESET_CONNECTION";
                case 62092: return "CTI_RESTORE_MONITORED_DEVICES";
                case 62312: return "IgnoreUnknownElements";
                case 62344: return "IgnoreUnknownAttributes";
                case 62624: return "MonitoredDevices_";
                case 62662: return ".ser";
                default: throw new ArgumentOutOfRangeException(nameof(id), id, "no string at this index");
            }
        }
    }
}
