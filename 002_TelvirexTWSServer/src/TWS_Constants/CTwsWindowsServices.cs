/*
 * Holds the product's Windows service names, each being the member name prefixed with TWS_, and
 * picks the PBX link services that a set of PBX types needs.
 */
using System.Collections.Generic;
using System.Linq;

namespace TWS_Constants
{
    /// <summary>Names of the TWS Windows services.</summary>
    public static class CTwsWindowsServices
    {
        public const string Database = "TWS_Database";
        public const string DatabaseFS = "TWS_DatabaseFS";
        public const string WebApi = "TWS_WebApi";
        public const string Web = "TWS_Web";
        public const string Event = "TWS_Event";
        public const string Script = "TWS_Script";
        public const string Toolkit = "TWS_Toolkit";
        public const string ESearch = "TWS_ESearch";
        public const string UCC = "TWS_UCC";
        public const string WebRTC = "TWS_WebRTC";
        public const string RMTAccess = "TWS_RMTAccess";
        public const string Files = "TWS_Files";
        public const string Router = "TWS_Router";
        public const string Flash = "TWS_Flash";
        public const string Cloud = "TWS_Cloud";
        public const string PJSIP = "TWS_PJSIP";
        public const string Media = "TWS_Media";
        public const string Conference = "TWS_Conference";
        public const string AppSharing = "TWS_AppSharing";
        public const string MediaSIP = "TWS_MediaSIP";
        public const string Atns = "TWS_Atns";
        public const string Recorder = "TWS_Recorder";
        public const string Telenor = "TWS_Telenor";
        public const string Browser = "TWS_Browser";
        /// <summary>The CTI link service of the CSTA PBXs (TWS_CSTAMonitorServiceDll).</summary>
        public const string CSTAMonitor = "TWS_CSTAMonitor";
        /// <summary>The link service of the SIP PBXs (TWS_PJIPBXServicesDll).</summary>
        public const string PJIPBX = "TWS_PJIPBX";

        /// <summary>The link services that the given PBX types need, each once.</summary>
        public static IEnumerable<string> GetByPbxType(EPbxType[] pbxTypes)
        {
            // SIP maps to PJIPBX and every other type maps to CSTAMonitor. Distinct keeps the
            // first appearance of each, so {SIP, non-SIP, SIP} gives PJIPBX then CSTAMonitor, an
            // empty array gives nothing, and a null array throws. The query is deferred, so the
            // array is read only when the result is enumerated.
            return pbxTypes.Select(t => t == EPbxType.SIP ? PJIPBX : CSTAMonitor).Distinct();
        }
    }
}
