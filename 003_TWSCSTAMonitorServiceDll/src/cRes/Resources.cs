// The obfuscator moved this assembly's literal strings into a table whose strings were lost. This is that table written again:
// for each index its callers use, the string their code needs there (log formats carry one {n} per argument of the call).
using System;

namespace cRes
{
    internal static class Resources
    {
        internal static string getResourceString(int id)
        {
            switch (id)
            {
                case 266: return "changeCSTAConnectionIDCall: device {0}, call {1}, call {2}";
                case 267: return "changeCSTAConnectionIDCall: device {0}";
                case 274: return "00000000";
                case 426: return "onCSTAp1serviceInitiatedEvent: device {0}, call {1}";
                case 428: return "onCSTAp1serviceInitiatedEvent: device {0}, no call (call id {1})";
                case 429: return "onCSTAp2serviceInitiatedEvent: device {0}, call {1}";
                case 431: return "onCSTAp2serviceInitiatedEvent: device {0}, no call (call id {1})";
                case 432: return "onCSTAp3serviceInitiatedEvent: device {0}, call {1}";
                case 433: return "onCSTAp3serviceInitiatedEvent: device {0}, no call (call id {1})";
                case 434: return "serviceInitiatedEvent: reason {0}, currentReason {1}, currentAction {2}, currentState {3}";
                case 436: return "E_NONE";
                case 437: return "serviceInitiatedEvent: currentState {0}, currentReason {1}, reason {2}, currentReason {3}, currentAction {4}, currentState {5}";
                case 438: return "serviceInitiatedEvent: reason {0}, currentReason {1}, currentAction {2}, currentState {3}";
                case 439: return "onCSTAp1originatedEvent: device {0}, call {1}";
                case 441: return "onCSTAp1originatedEvent: device {0}, no call (call id {1})";
                case 442: return "onCSTAp2originatedEvent: device {0}, call {1}";
                case 444: return "onCSTAp2originatedEvent: device {0}, no call (call id {1})";
                default: throw new ArgumentOutOfRangeException(nameof(id), id, "no string at this index");
            }
        }
    }
}
