namespace TWS_Constants
{
    /// <summary>Kind of the guids an authorization links (users, phone queues, applications …).</summary>
    public enum EGuidType
    {
        User,
        Application,
        /// <summary>A phone queue.</summary>
        Phone,
        Customer,
    }
}
