using System;
using TWS_Constants;

namespace TWS_Database
{
    /// <summary>A custom media file (a message a rule plays): where it lies, whose it is, and whether it is the user's last used one.</summary>
    [Serializable]
    public class CCustomMediaFiles
    {
        public string Guid { get; set; }
        public string ApplicationGuid { get; set; }
        public string OwnerGuid { get; set; }
        public string UserGuid { get; set; }
        public string Path { get; set; }
        public string URL { get; set; }
        public EMediaSELDAREXType MediaType { get; set; }
        /// <summary>Length of the message in ms.</summary>
        public int Duration { get; set; }
        public bool IsLastMediaFileUsed { get; set; }

        public void ResetIsLastMediaFileUsed() => IsLastMediaFileUsed = false;

        public void ResetUserGuid() => UserGuid = null;
    }
}
