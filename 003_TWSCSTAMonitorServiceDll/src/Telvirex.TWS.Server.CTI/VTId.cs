// The obfuscator moved this assembly's literal strings into a table whose strings were lost. This is that table written again:
// for each index its callers use, the string their code needs there (log formats carry one {n} per argument of the call).
using System;

namespace Telvirex.TWS.Server.CTI
{
    internal static class VTId
    {
        internal static string Format(int id)
        {
            switch (id)
            {
                case 2134: return "CSTAp2_StartVoipMonitor: CCo {0}, device {1}";
                case 2204: return "Send";
                case 2214: return "Send failed";
                case 2458: return "CSTAp2_StartVoipMonitor: device {0}, exception {1}";
                case 2566: return "CSTAp2_StartVoipMonitor: device {0}, exception {1} in {2}, {3}";
                case 2692: return "CSTAp3CmeXml_OpenSipSession_OK: CCo {0}, device {1}";
                case 2968: return "CSTAp3Snom_OpenSipSession: CCo {0}, device {1}";
                case 3056: return "CSTAp3CmeXml_StartCTIMonitorFinalyse: CCo {0}, device {1}";
                case 3318: return "encodeMediaIP: outbuffer {0}";
                case 3390: return "StopMonitor: device {0}";
                default: throw new ArgumentOutOfRangeException(nameof(id), id, "no string at this index");
            }
        }
    }
}
