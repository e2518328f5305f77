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

        /// <summary>True when the data holds the pattern's first length bytes from offset on.</summary>
        public static bool CompareByteArrays(byte[] data, byte[] pattern, int offset, int length)
        {
            if (data == null || pattern == null || data.Length < offset + length || pattern.Length < length)
            {
                return false;
            }

            for (int i = 0; i < length; i++)
            {
                if (data[offset + i] != pattern[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
