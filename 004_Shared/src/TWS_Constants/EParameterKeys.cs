namespace TWS_Constants
{
    /// <summary>Parameter keys read through CParametersController.GetValue(EParameterKeys …); the key is the member's name.</summary>
    public enum EParameterKeys
    {
        ForcePBXActivation,
        IsUserAuthorizedAddRule,
        ActivateInactivity,
    }
}
