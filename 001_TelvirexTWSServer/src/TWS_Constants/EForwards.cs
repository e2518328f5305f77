namespace TWS_Constants
{
    /// <summary>A forwarding to set or delete on a device (CGenericDevice.SetForward's forward type): immediate, busy or no answer,
    /// for internal, external or all calls. The values 0 to 5 are the plain immediate / busy / no-answer set and delete.</summary>
    public enum EForwards
    {
        FfImmediateInternalExternal = 0,
        FfImmediateDelete = 1,
        FfBusyInternalExternal = 2,
        FfBusyInternalExternalDelete = 3,
        FfNoAnswerInternalExternal = 4,
        FfNoAnswerInternalExternalDelete = 5,
        FfImmediateInternal,
        FfImmediateInternalDelete,
        FfImmediateExternal,
        FfImmediateExternalDelete,
        FfBusyInternal,
        FfBusyInternalDelete,
        FfBusyExternal,
        FfBusyExternalDelete,
        FfNoAnswerInternal,
        FfNoAnswerInternalDelete,
        FfNoAnswerExternal,
        FfNoAnswerExternalDelete,
    }
}
