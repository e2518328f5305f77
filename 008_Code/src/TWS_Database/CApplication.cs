namespace TWS_Database
{
    /// <summary>A TWS application: its short name (the licences' product name) and its display name.</summary>
    public class CApplication
    {
        /// <summary>
        /// Kept as a plain string, so nothing in this class checks its format.
        /// </summary>
        public string Guid { get; set; }
        public string ShortName { get; set; }
        public string Name { get; set; }
    }
}
