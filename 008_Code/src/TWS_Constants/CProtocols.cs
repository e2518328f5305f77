namespace TWS_Constants
{
    /// <summary>Names used on the wire between the TWS services.</summary>
    public static class CProtocols
    {
        /// <summary>HTTP request header that carries the caller's API key.</summary>
        public const string HEADER_NAME_API_KEY = "X-Api-Key";
    }
}
