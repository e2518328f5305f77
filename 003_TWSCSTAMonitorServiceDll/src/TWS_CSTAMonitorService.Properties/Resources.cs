// The resource strings (Resources.resx) of the CSTA monitor service, whose file was lost: for each one its callers use,
// the log format with one {n} per argument of the call, or the label of the printed PDU.
namespace TWS_CSTAMonitorService.Properties
{
    internal static class Resources
    {
        internal static string MSG_S_9908 => "Stop monitors: domain {0}, provider {1}, cross ref {2}";
        internal static string MSG_S_9909 => "Send";
        internal static string MSG_S_9910 => "Stop monitors: domain {0}, provider {1}, exception {2}";
        internal static string MSG_S_9914 => "Stop monitors (phase II): domain {0}, provider {1}, cross ref {2}";
        internal static string MSG_S_9915 => "Stop monitors: domain {0}, provider {1}, exception {2}";
        internal static string MSG_S_9917 => "Stop monitors (phase III): domain {0}, provider {1}, cross ref {2}";
        internal static string MSG_S_9920 => "Stop monitors (XML): domain {0}, provider {1}, cross ref {2}";
        internal static string MSG_S_9924 => "Stop monitors (XML): domain {0}, provider {1}, exception {2}";
        internal static string MSG_S_9929 => "system status: normal";
        internal static string MSG_S_9939 => "system status: disabled";
        internal static string MSG_S_9947 => "System status: domain {0}, {1}";
        internal static string MSG_S_9950 => "Send system status response";
        internal static string MSG_S_9955 => "Error returned: domain {0}, invoke id {1}, error {2}";
        internal static string MSG_S_9956 => "Recv";
        internal static string MSG_S_9958 => "Error returned: domain {0}, exception {1} in {2}, {3}";
        internal static string MSG_S_9966 => "Result: domain {0}, invoke id {1}";
        internal static string MSG_S_9972 => "Monitor start result: domain {0}, no device {1}";
        internal static string MSG_S_9974 => "Monitor start result: domain {0}, cross ref {1}";
    }
}
