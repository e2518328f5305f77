namespace TWS_Constants
{
    /// <summary>State of a mail's media file (CMediaFile.State holds the name).</summary>
    public enum EMailMessageState
    {
        MEDIA_FILE_IS_DOWNLOADED,
        Readed,
    }
}
