namespace TWS_Context.DatabaseCache
{
    /// <summary>Names of the cached databases, used as the application of a parameter.</summary>
    public static class Cache
    {
        public static class TWSDatabases
        {
            /// <summary>The server's global settings.</summary>
            public const string CGlobal = "CGlobal";
        }
    }
}
