/*
 * Holds a winget install outcome as success and reboot flags with three preset combinations, plus
 * a numbered set of fallback reasons.
 */
namespace PCDeploymentGUI
{
    public readonly record struct WingetInstallResult(bool Succeeded, bool RebootRequired)
    {
        /// <summary>
        /// A failure preset never carries RebootRequired; no preset pairs false with true.
        /// </summary>
        public static WingetInstallResult Failed => new(false, false);
        public static WingetInstallResult SucceededWithoutReboot => new(true, false);
        public static WingetInstallResult SucceededRebootRequired => new(true, true);
    }

    public enum WingetFallbackReason
    {
        /// <summary>
        /// Being zero, None is what a default-initialized WingetFallbackReason holds.
        /// </summary>
        None = 0,
        AvailableVersionOlder = 1,
        InstallFailed = 2,
        NotDetectedAfterSuccess = 3
    }
}
