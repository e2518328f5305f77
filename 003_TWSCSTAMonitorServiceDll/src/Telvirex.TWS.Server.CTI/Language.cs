// The CTI's language strings: the named ones are the code's own trace formats. Get(int) is a stand-in for the obfuscator's
// hidden string table: its strings are not in the project and are not recovered; every index gives the same placeholder.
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
            return "hidden";
        }
    }
}
