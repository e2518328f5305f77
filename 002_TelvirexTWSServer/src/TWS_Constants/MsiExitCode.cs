/*
 * Names msiexec's exit codes and keeps each one's message in its Description; any other code has
 * no member.
 */
using System.ComponentModel;

namespace TWS_Constants
{
    /// <summary>Exit codes of msiexec, each with its message.</summary>
    public enum MsiExitCode
    {
        [Description("The action completed successfully.")]
        Success = 0,
        [Description("A fatal error occurred during installation.")]
        InstallFailure = 1603,
        [Description("This action is only valid for products that are currently installed.")]
        UnknownProduct = 1605,
        [Description("The installation package could not be opened.")]
        PackageOpenFailed = 1619,
        /// <summary>
        /// 3010 also means success: the install finished but needs a restart.
        /// </summary>
        [Description("A restart is required to complete the install.")]
        SuccessRebootRequired = 3010,
    }
}
