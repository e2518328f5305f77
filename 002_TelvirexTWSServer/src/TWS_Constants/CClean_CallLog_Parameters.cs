using System.ComponentModel;

namespace TWS_Constants
{
    /// <summary>Parameters of the call-log cleaning; each field's description is its parameter key.</summary>
    public static class CClean_CallLog_Parameters
    {
        public enum Fields
        {
            [Description("TWS_CLEANING_CLEAN_CALLLOG_TIME")]
            Time,
            [Description("TWS_CLEANING_CALL_LOG_DAYS")]
            Days,
            [Description("TWS_CLEANING_CALL_LOG_MAX")]
            Max,
            [Description("TWS_CLEANING_CALL_LOG_TO_KEEP")]
            ToKeep,
        }
    }
}
