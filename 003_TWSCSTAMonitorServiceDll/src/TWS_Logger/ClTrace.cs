/*
 * Turns each message member into its format text through two lookup tables and writes it, with the
 * caller's arguments, to CLogger under a level label. The MT overload takes the label from the LM
 * member's name in upper case, so LM.Trace gives TRACE, while the LogMask overload always writes
 * TRACE. A member needs an entry in its table before it is logged, or the lookup throws
 * KeyNotFoundException; every MT and LogMask member has one now.
 */
using System.Collections.Generic;

namespace TWS_Logger
{
    /// <summary>Level of a traced message.</summary>
    public enum LM
    {
        /// <summary>
        /// This is the only level, and its upper-cased name is the label the MT overload writes.
        /// </summary>
        Trace,
    }

    /// <summary>Messages of the CTI devices' call requests (consultation, divert), each with its text below.</summary>
    public enum MT
    {
        DeviceConsultationCallAvaya,
        DeviceStartConsultationCallYealink,
        DeviceStartConsultationCallAastra,
        DeviceStartConsultationCallAndroid,
        DeviceStartDivert,
        DeviceStartDivertFromQueue,
        /// <summary>
        /// DeviceStartDivertActive and DeviceStartDivertQueued take the call in {1} and the
        /// destination in {2}, one argument more than the plain divert messages.
        /// </summary>
        DeviceStartDivertActive,
        DeviceStartDivertQueued,
        /// <summary>
        /// Takes only the device argument, since its text has no {1}.
        /// </summary>
        DeviceStartDivertErrInvalidParam,
        DeviceStartDivertErrInvalidParamNull,
        DeviceStartDivertCstaPhase1,
        DeviceStartDivertCstaPhase2,
        DeviceStartDivertCstaPhase3,
    }

    /// <summary>Messages of the CTI devices' forwarding and message-light requests, each with its text below.</summary>
    public enum LogMask
    {
        /// <summary>
        /// The hex values are only keys into s_mask. Numbers between 0x007 and 0x00E have no
        /// member, so casting one of them and logging it throws.
        /// </summary>
        LOCAL003 = 0x003,
        LOCAL004 = 0x004,
        LOCAL005 = 0x005,
        LOCAL006 = 0x006,
        LOCAL007 = 0x007,
        LOCAL00E = 0x00E,
        LOCAL00F = 0x00F,
        LOCAL010 = 0x010,
    }

    public static partial class ClTrace
    {
        // {0} is the device's number; the other arguments follow the callers' order.
        private static readonly Dictionary<MT, string> s_mt = new Dictionary<MT, string>
        {
            { MT.DeviceConsultationCallAvaya, "Device {0}: ConsultationCall to {1}" },
            { MT.DeviceStartConsultationCallYealink, "Device {0}: Yealink ConsultationCall {1}" },
            { MT.DeviceStartConsultationCallAastra, "Device {0}: Aastra phone ConsultationCall {1}" },
            { MT.DeviceStartConsultationCallAndroid, "Device {0}: Android phone ConsultationCall {1}" },
            { MT.DeviceStartDivert, "Device {0}: DivertCall to {1}" },
            { MT.DeviceStartDivertFromQueue, "Device {0}: DivertCallFromQueue to {1}" },
            { MT.DeviceStartDivertActive, "Device {0}: DivertCallActive call {1} to {2}" },
            { MT.DeviceStartDivertQueued, "Device {0}: DivertCallQueued call {1} to {2}" },
            { MT.DeviceStartDivertErrInvalidParam, "Device {0}: DivertCall invalid parameter: no call" },
            { MT.DeviceStartDivertErrInvalidParamNull, "Device {0}: DivertCall invalid parameter: call {1} has no CSTA connection" },
            { MT.DeviceStartDivertCstaPhase1, "Device {0}: CSTA phase I DivertCall to {1}" },
            { MT.DeviceStartDivertCstaPhase2, "Device {0}: CSTA phase II DivertCall to {1}" },
            { MT.DeviceStartDivertCstaPhase3, "Device {0}: CSTA phase III DivertCall to {1}" },
        };

        private static readonly Dictionary<LogMask, string> s_mask = new Dictionary<LogMask, string>
        {
            { LogMask.LOCAL003, "Device {0}: SetForward feature {1} type {2} number {3}" },
            { LogMask.LOCAL004, "Device {0}: CSTA phase I SetForward to {1} feature {2} type {3}" },
            { LogMask.LOCAL005, "Device {0}: CSTA phase II SetForward to {1} feature {2} type {3}" },
            { LogMask.LOCAL006, "Device {0}: CSTA phase III SetForward to {1} feature {2} type {3}" },
            { LogMask.LOCAL007, "Device {0}: SetForward (XML or all forwards)" },
            { LogMask.LOCAL00E, "Device {0}: SetMessageLight {1} not available on this PBX" },
            { LogMask.LOCAL00F, "Device {0}: SetMessageLight {1}" },
            { LogMask.LOCAL010, "Device {0}: CSTA phase I SetMessageLight {1}" },
        };

        /// <summary>
        /// An unmapped member fails the call with the dictionary's exception rather than writing a
        /// line. ToUpperInvariant keeps the label the same whatever the thread's culture.
        /// </summary>
        public static void WriteLine(LM level, MT message, params object[] args) => CLogger.Write(level.ToString().ToUpperInvariant(), s_mt[message], args);

        public static void WriteLine(LogMask message, params object[] args) => CLogger.Write("TRACE", s_mask[message], args);
    }
}
