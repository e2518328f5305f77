namespace TWS_Database
{
    /// <summary>Where a contact comes from: the directory (CDirectory) holding it.</summary>
    public class CDirectoryInfos
    {
        public string DirectoryGuid { get; set; }
    }
}
