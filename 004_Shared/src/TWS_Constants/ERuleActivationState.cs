namespace TWS_Constants
{
    /// <summary>Whether a forwarding rule is in force (a rule is activated when it is in the user's active profile).</summary>
    public enum ERuleActivationState
    {
        Desactivated,
        Activated,
    }
}
