using System;
using System.IO;

namespace TWS_Constants
{
    /// <summary>Where the product is installed: the program's folder, its Services folder, and its version.</summary>
    public static class CPathManager
    {
        public static string GetBasePath()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        }

        public static string GetServicesPath()
        {
            return Path.Combine(GetBasePath(), "Services");
        }

        public static string GetVersion()
        {
            return typeof(CPathManager).Assembly.GetName().Version.ToString();
        }
    }
}
