using System;
using System.IO;

namespace TWS_Constants
{
    /// <summary>Small tools shared by the services.</summary>
    public static class CTools
    {
        /// <summary>True when the file name ends with the extension (".jpg"), whatever the case.</summary>
        public static bool IsExtInFileName(string fileName, string ext)
        {
            return string.Equals(Path.GetExtension(fileName), ext, StringComparison.OrdinalIgnoreCase);
        }
    }
}
