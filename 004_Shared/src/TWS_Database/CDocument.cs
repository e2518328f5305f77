using System;
using System.Collections.Generic;
using TWS_Constants;

namespace TWS_Database
{
    /// <summary>A document of a user's history; a call log is a document of ActionType Phone holding its CCall, open while the call lasts.</summary>
    public class CDocument
    {
        public string Guid { get; set; }
        public string OwnerGuid { get; set; }
        public List<string> Acls { get; set; }
        public DateTime CreateOn { get; set; }
        public int ActionType { get; set; }
        public string Subject { get; set; }
        public bool IsOpen { get; set; }
        public CCall Call { get; set; }
        public string ToGuid { get; set; }
        public string ToFirstName { get; set; }
        public string ToLastName { get; set; }
        public string ToPicture { get; set; }
        public string ToPhone { get; set; }
        /// <summary>Guids of the documents attached to this one (answers, forwards).</summary>
        public List<string> ChildDocuments { get; set; }
        /// <summary>The media file (image, video, sound) the document carries, if any.</summary>
        public CMediaFile MediaFile { get; set; }
    }
}
