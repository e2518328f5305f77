using System.IO;

namespace TWS_Database
{
    /// <summary>A file of the client's local file storage, read into memory.</summary>
    public class CFile
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public Stream Stream { get; set; }
    }
}
