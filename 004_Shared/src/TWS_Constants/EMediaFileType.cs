namespace TWS_Constants
{
    /// <summary>Type of a media file; the names print as the file extensions (CClean_Mail uses ToString()), so they come first.</summary>
    public enum EMediaFileType
    {
        Jpg,
        Mp4,
        Wav,
        WaveFile = Wav,
    }
}
