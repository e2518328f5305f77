namespace TWS_Constants
{
    /// <summary>Result code of the controllers and the CTI/SIP layers; the success spellings are 0.</summary>
    public enum EError
    {
        None = 0,
        NoError = None,
        NO_ERROR = None,
        Error_saving_rules,
        no_already_exists,
        Empty_value_out,
        ERROR_RULE_DELETE_INDEED,
        ERROR_RULE_PRIORITY_FORBIDDEN,
        EOK = None,
        ErrorNone = None,
        Error,
        ErrorHost,
        ErrorFunctionFailed,
        ErrorConnectionCTIid,
        /// <summary>The PBX did not answer the request in time.</summary>
        ProviderResponseTimeout,
        /// <summary>The number is not a device the monitor monitors.</summary>
        Error_Missing_Device,
    }
}
