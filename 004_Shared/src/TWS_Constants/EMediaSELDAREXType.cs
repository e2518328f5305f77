namespace TWS_Constants
{
    /// <summary>Type of a custom media file played by a rule; NONE when the rule plays none.</summary>
    public enum EMediaSELDAREXType
    {
        NONE = 0,
    }
}
