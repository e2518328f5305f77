namespace TWS_Constants
{
    /// <summary>Constants of the CTI part named TWS_Constants.Constants.</summary>
    public static class Constants
    {
        /// <summary>A CSTA connection's call id of zeros (hex, upper case): no call.</summary>
        public const string NO_CONNECTION = "00000000";

        /// <summary>The SIP method that ends a uaCSTA session.</summary>
        public const string MESSAGE_BYE = "BYE";

        // Log formats and PDU labels of the CTI devices' queries (Device.4.cs, CSTAMonitorCore's Device.cs name them TWS_Constants.X).
        public const string MSG100375 = "Send";
        public const string MSG100734 = "Send failed";
        public const string MSG100486 = "QueryAgentState: device {0}";
        public const string MSG100488 = "QueryDevice: device {0}, feature {1}";
        public const string MSG100379 = "CSTA phase I QueryDevice: device {0}, feature {1}";
        public const string MSG100696 = "CSTA phase II QueryDevice: device {0}, feature {1}";
        public const string MSG100703 = "CSTA phase III QueryDevice: device {0}, feature {1}, state {2}, type {3}, {4}, PBX {5}, protocol {6}";
        public const string MSG202047 = "not monitored by the server";
        public const string MSG202048 = "monitored by the server";
        public const string MSG100822 = "XML QueryDevice: device {0}, feature {1}";
        public const string MSG101038 = "QueryDevice: device {0}, feature {1} not handled";
        public const string MSG100998 = "CSTA phase II QueryDevice (all): device {0}, feature {1}";
        public const string MSG101076 = "CSTA phase III QueryDevice (all): device {0}, feature {1}";
        public const string MSG101077 = "CSTA phase II QueryDevice (A5000): device {0}, feature {1}";
        public const string kEventGeneral = "SetMediaConfig: device {0}, exception {1} in {2}, {3}";
    }
}
