namespace TWS_Constants
{
    /// <summary>Kind of a forwarding rule: a user's own, an administrator's, a direct one, a rule that disables forwarding, one made for custom contacts.</summary>
    public enum ERuleType
    {
        User,
        Admin,
        DIRECT,
        DisableRule,
        CustomContact,
    }
}
