/*
 * Builds a 16-character identifier from WMI Win32_OperatingSystem data, computing it on the first
 * call and keeping it in a static field afterwards. The text is encrypted through LicenseGuard,
 * upper-cased and cut to its first 16 characters.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using Licensing;
using TWS_Constants;

namespace TWS_SecurityController
{
    public class CWMIInfo
    {
        private static string _WindowsProductId;

        private static string _ManagementObject = "Win32_OperatingSystem";

        /// <summary>
        /// Specifies a Windows product ID
        /// </summary>
        public static string GetSerialInfo()
        {
            if (_WindowsProductId == null)
            {
                ManagementObjectSearcher moSearch = new ManagementObjectSearcher(string.Format("SELECT * FROM {0}", _ManagementObject));
                foreach (ManagementObject instance in moSearch.Get())
                {
                    foreach (PropertyData property in instance.Properties)
                    {
                        // Each property overwrites the one before, so the value kept belongs to
                        // the final property of the final instance enumerated.
                        _WindowsProductId = property.Value.ToString();
                    }
                }

                _WindowsProductId = LicenseGuard.EncryptText(_WindowsProductId).ToUpper().Substring(0, 16);
            }

            return _WindowsProductId;
        }
    }
}
