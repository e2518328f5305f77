namespace TWS_Database
{
    /// <summary>A group of bots (media, conference, SIP bots).</summary>
    public class CBotsGroup
    {
        /// <summary>
        /// The group's key, kept as a string rather than a System.Guid.
        /// </summary>
        public string Guid { get; set; }
        /// <summary>The application the bots work for (VIS: video channels, any other: audio channels).</summary>
        public string ApplicationGuid { get; set; }
        /// <summary>The group's bots.</summary>
        public System.Collections.Generic.List<CDevice> Devices { get; set; }
    }
}
