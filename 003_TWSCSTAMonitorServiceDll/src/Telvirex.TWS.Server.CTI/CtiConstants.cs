namespace Telvirex.TWS.Server.CTI
{
    // The CTI part's small constant holders, one per name its files use.

    public static class CTIConstants
    {
        /// <summary>Not set yet (Device.m_currentQueryForwardSeq before its first forwarding query).</summary>
        public const int CST_UNDEF = -1;
    }

    public static class SimuConst
    {
        /// <summary>Index of the first party among a connection's speakers.</summary>
        public const int EMPTY_PARTY = 0;
    }

    public static class Constant
    {
        /// <summary>A CSTA call id of zeros (hex, upper case): the PBX names no call.</summary>
        public const string NULL_CID = "00000000";
    }

    /// <summary>Names of the message events the client plugin executes.</summary>
    public static class MV_ACTIONS
    {
        /// <summary>Send the event's text as an HTTP request to the phone.</summary>
        public const string SENDHTTP_REQ = "SENDHTTP_REQ";
    }

    public static class T0106_MSG_VALUE
    {
        public const string Empty = "";
    }

    // Placeholders of the raw HTTP orders to the phones ("POST /ipp/$0/ … Authorization: Basic $1 … Host: $3").
    public static class T0165_HTTP_ACTIP
    {
        public const string HTTP_ACTIP_USER = "$0";
    }

    public static class T0166_HTTP_ACTIP
    {
        public const string HTTP_ACTIP_PASSWORD = "$1";
    }

    public static class T0167_HTTP_ACTIP
    {
        public const string HTTP_ACTIP_HOST = "$3";
    }

    /// <summary>Tags of the voice-mail count in the UDP notifications to the clients.</summary>
    public static class UdpNotif
    {
        public const string TAG_VOICE_MAIL = "<VoiceMail>";
        public const string TAG_VOICE_MAIL_END = "</VoiceMail>";
    }

    /// <summary>Kinds of the messages the monitor sends to the web clients (the name is sent).</summary>
    public enum WebServiceMsg
    {
        CSTAMonitorEvents,
    }

    /// <summary>Parameter keys of the server.</summary>
    public static class TWS_Server
    {
        /// <summary>Milliseconds between the steps of a single-step transfer done as consultation and transfer.</summary>
        public const string TransferCallDelay = "TWS_Server.TransferCallDelay";
    }

    /// <summary>SIP methods as the uaCSTA provider compares them with a request's method.</summary>
    public static class CSipConstants
    {
        public const string SIP_REGISTER = "REGISTER";
        public const string SIP_NOTIFY = "NOTIFY";
        public const string SIP_INFO = "INFO";
        public const string SIP_SUBSCRIBE = "SUBSCRIBE";
    }

    public static class CSipRequestFactory
    {
        /// <summary>What goes before the CSTA XML of a SIP INFO body: the body is one part (application/csta+xml), so nothing.</summary>
        public const string MULTIPART_BOUNDARY = "";
    }

    public static class CLoginClient
    {
        /// <summary>The user part of the From of the provider's own SIP requests.</summary>
        public const string address = "TWS_Server";
    }
}
