// The obfuscator moved this assembly's literal strings into a table whose strings were lost. This is that table written again:
// for each index its callers use, the string their code needs there (log formats carry one {n} per argument of the call).
using System;

namespace Telvirex.TWS.Server.CTI
{
    internal static class Language
    {
        internal const string CTI_EVENT_DELIVERED = "delivered: device {0}, call {1}";
        internal const string CTI_EVENT_DELIVERED_NO_CONNECTION = "delivered: device {0}, no call (call id {1})";
        internal const string CTI_EVENT_DELIVERED_ALERTING_DEVICE_IS = "delivered: device {0}, alerting device {1}";
        internal const string CTI_EVENT_QUEUED = "queued: device {0}, call {1}";
        internal const string CTI_EVENT_QUEUED_NO_CONNECTION = "queued: device {0}, no call (call id {1})";
        internal const string CTI_EVENT_ESTABLISHED = "established: device {0}, call {1}";
        internal const string CTI_EVENT_ESTABLISHED_NO = "established: device {0}, no call (call id {1})";

        internal static string Get(int id)
        {
            switch (id)
            {
                case 220: return "Send";
                case 221: return "Send failed";
                case 347: return "CSTAp2ParkCall: device {0}";
                case 348: return "SendFacility: device {0}, prefix {1}, Arg {2}";
                case 349: return "CSTAp1SnapshotDeviceInfo: device {0}";
                case 350: return "CSTAp1SnapshotDeviceInfo: device {0}, Count {1}";
                case 351: return "CSTAp3SnapshotDeviceInfo: device {0}";
                case 352: return "CSTAp3SnapshotDeviceInfo: device {0}, Count {1}";
                case 353: return "QueryAgentState: device {0}";
                case 354: return "SetAgentState: device {0}";
                case 355: return "AgentLogin: device {0}";
                case 356: return "AgentLogout: device {0}";
                case 357: return "CSTAp2SetAgentState: device {0}";
                case 358: return "CSTAp1QueryAgentState: device {0}";
                default: throw new ArgumentOutOfRangeException(nameof(id), id, "no string at this index");
            }
        }
    }
}
