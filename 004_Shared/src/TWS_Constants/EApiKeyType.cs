namespace TWS_Constants
{
    /// <summary>Who an API key is for.</summary>
    public enum EApiKeyType
    {
        /// <summary>A server process calling another (no user).</summary>
        Daemon,
    }
}
