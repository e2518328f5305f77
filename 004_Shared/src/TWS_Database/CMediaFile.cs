using System;

namespace TWS_Database
{
    /// <summary>A media file (image, video, sound) held by a document: where it lies and its download state.</summary>
    public class CMediaFile
    {
        public string Path { get; set; }
        public string Directory { get; set; }
        /// <summary>
        /// Download state, held as free text rather than an enum.
        /// </summary>
        public string State { get; set; }
        public DateTime DateEnd { get; set; }
    }
}
