namespace TWS_Constants
{
    /// <summary>What an API key gives access to.</summary>
    public enum EApiKeyScope
    {
        /// <summary>The calls of the user interface.</summary>
        UserInterface,
    }
}
