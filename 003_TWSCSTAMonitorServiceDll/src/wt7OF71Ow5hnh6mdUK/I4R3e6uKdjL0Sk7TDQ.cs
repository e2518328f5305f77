// The obfuscator moved this assembly's literal strings into a table whose strings were lost. This is that table written again:
// for each index its callers use, the string their code needs there (log formats carry one {n} per argument of the call).
using System;

namespace wt7OF71Ow5hnh6mdUK
{
    internal static class I4R3e6uKdjL0Sk7TDQ
    {
        internal static string kHSvAkR9WQ(int id)
        {
            switch (id)
            {
                case 49018: return "mediaCallCharacteristics";
                case 54640: return "<SystemStatus ";
                case 67750: return "Recv";
                case 67758: return "DecodeCSTAp3Ed3XmlInvoke: domain {0}, exception {1} in {2}, {3}";
                case 69248: return "onProviderDataReceived: domain {0}, lock {1}";
                case 69308: return "onProviderDataReceived: domain {0}, length {1}";
                case 69378: return "onProviderDataReceived: domain {0}";
                case 69514: return "onProviderDataReceived: domain {0}, exception {1} in {2}, {3}";
                case 69602: return "onProviderDataReceived: domain {0}, PBX type {1}";
                case 69744: return "/csta/ed2";
                case 69780: return "/csta/ed3";
                case 69814: return "<SystemStatus ";
                case 69896: return " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"";
                case 69936: return "extensions";
                case 69960: return "callCharacteristics";
                case 70008: return "mediaCallCharacteristics";
                case 70094: return "onProviderDataReceived: exception {0} in {1}, {2}";
                case 70172: return "onProviderDataReceived: domain {0}, exception {1} in {2}, {3}";
                case 70254: return "onProviderDataReceived: {0}, domain {1}, PDU {2}, length {3}, {4}, {5}, {6}, {7}";
                case 70464: return "onProviderDataReceived";
                case 72422: return "RestoreMonitoredDevice_000: FileName {0}, domain {1}";
                case 72508: return "RestoreMonitoredDevice_000: FileName {0}, domain {1}";
                case 72584: return "RestoreMonitoredDevice_000: FileName {0}, domain {1}";
                case 72658: return "RestoreMonitoredDevice_000: FileName {0}, domain {1}";
                case 72736: return "RestoreMonitoredDevice";
                case 72784: return "RestoreMonitoredDevice_000: FileName {0}, domain {1}";
                case 72860: return "RestoreMonitoredDevice_000: FileName {0}, domain {1}";
                case 72938: return "RestoreMonitoredDevice_000: FileName {0}, domain {1}";
                case 73014: return "RestoreMonitoredDevice_000: exception {0}";
                case 73130: return "RestoreMonitoredDevice_000: FileName {0}, domain {1}";
                case 73230: return "RestoreMonitoredDevice_000: FileName {0}, domain {1}";
                case 73328: return "RestoreMonitoredDevice_000: exception {0}";
                case 73444: return "RestoreMonitoredDevice: domain {0}";
                case 73538: return "RestoreMonitoredDevice: pbxType {0}";
                case 73604: return "RestoreMonitoredDevice: Username {0}, Number {1}, lReturn {2}";
                case 73718: return "RestoreMonitoredDevice: domain {0}";
                case 73814: return "TWS_CSTAMonitor";
                case 73848: return "OpenMakeCall: device {0}";
                case 73910: return "OpenMakeCall: device {0}";
                default: throw new ArgumentOutOfRangeException(nameof(id), id, "no string at this index");
            }
        }
    }
}
