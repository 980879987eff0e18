namespace PCDeploymentGUI
{
    /// <summary>
    /// Rules for deciding when to replace a winget install with a catalog direct download.
    /// </summary>
    public static class WingetFallbackPolicy
    {
        /// <summary>
        /// ERROR_SUCCESS_REBOOT_REQUIRED — install completed but the machine should reboot.
        /// </summary>
        public const int RebootRequiredExitCode = 3010;

        public static bool HasFallbackDownload(string? fallbackDownloadUrl)
        {
            return !string.IsNullOrWhiteSpace(fallbackDownloadUrl);
        }

        public static bool CanCompareCatalogVersion(string? version)
        {
            return TryParseDottedVersion(version, out _);
        }

        public static bool TryParseDottedVersion(string? text, out int[] parts)
        {
            parts = Array.Empty<int>();
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var pieces = text.Trim().Split('.');
            if (pieces.Length == 0)
                return false;

            var parsed = new int[pieces.Length];
            for (int i = 0; i < pieces.Length; i++)
            {
                var piece = pieces[i];
                // Nine digits at most keeps every piece within int range (999999999 fits, a
                // 10-digit piece could overflow). A zero length rejects empty pieces such as
                // "1..2" or a trailing dot.
                if (piece.Length is > 9 or 0)
                    return false;

                foreach (var c in piece)
                {
                    // Only ASCII digits are allowed, so signs and inner whitespace, which
                    // int.TryParse would otherwise accept, are rejected.
                    if (c is < '0' or > '9')
                        return false;
                }

                if (!int.TryParse(piece, out parsed[i]))
                    return false;
            }

            parts = parsed;
            return true;
        }

        public static int CompareDottedVersions(int[] left, int[] right)
        {
            var length = Math.Max(left.Length, right.Length);
            for (int i = 0; i < length; i++)
            {
                // Missing trailing parts count as zero, so "1.2" and "1.2.0" compare equal, while
                // "1.10" is greater than "1.9".
                var leftPart = i < left.Length ? left[i] : 0;
                var rightPart = i < right.Length ? right[i] : 0;
                if (leftPart != rightPart)
                    return leftPart.CompareTo(rightPart);
            }

            return 0;
        }

        /// <summary>
        /// True when catalog is newer than what winget will install (skip winget, use direct).
        /// </summary>
        public static bool IsAvailableVersionOlder(
            string? catalogVersion,
            string? wingetVersion)
        {
            if (!TryParseDottedVersion(catalogVersion, out var catalog))
                return false;

            if (!TryParseDottedVersion(wingetVersion, out var available))
                return false;

            // Winget's version goes on the left, so a negative result means winget offers less
            // than the catalog. If either version cannot be parsed, the result is false and winget
            // is kept.
            return CompareDottedVersions(available, catalog) < 0;
        }

        public static string? ParseShowVersion(string? wingetShowOutput)
        {
            if (string.IsNullOrEmpty(wingetShowOutput))
                return null;

            // Splitting on both '\r' and '\n' handles CRLF and LF output alike.
            foreach (var line in wingetShowOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();
                const string prefix = "Version:";
                if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                var value = trimmed.Substring(prefix.Length).Trim();
                // The first "Version:" line wins. If its value is blank, the result is null and
                // later lines are not searched.
                return value.Length > 0 ? value : null;
            }

            return null;
        }

        /// <summary>
        /// Whether post-install registry detection can definitively confirm the install.
        /// </summary>
        public static bool DetectionCanConfirmInstall(string? detectionMethod)
        {
            return detectionMethod == "winget"
                   || detectionMethod == "registry_name"
                   || detectionMethod == "file_path"
                   || detectionMethod == "file_paths";
        }

        public static WingetInstallResult FromExitCode(int exitCode)
        {
            if (exitCode == 0)
                return WingetInstallResult.SucceededWithoutReboot;

            if (exitCode == RebootRequiredExitCode)
                return WingetInstallResult.SucceededRebootRequired;

            // Any other exit code, including negative ones, is treated as failure.
            return WingetInstallResult.Failed;
        }

        /// <summary>
        /// Decide before installs whether to skip winget and use the direct download path.
        /// </summary>
        public static WingetFallbackReason DecideBeforeInstall(
            bool hasFallbackUrl,
            string? catalogVersion,
            string? wingetVersion)
        {
            // Without a fallback URL there is nothing to switch to, so the versions are never
            // compared.
            if (!hasFallbackUrl)
                return WingetFallbackReason.None;

            if (IsAvailableVersionOlder(catalogVersion, wingetVersion))
                return WingetFallbackReason.AvailableVersionOlder;

            return WingetFallbackReason.None;
        }

        /// <summary>
        /// Decide after install whether to retry with the catalog direct download.
        /// </summary>
        public static WingetFallbackReason DecideAfterInstall(
            bool hasFallbackUrl,
            WingetInstallResult result,
            bool? detected,
            string? detectionMethod)
        {
            if (!hasFallbackUrl)
                return WingetFallbackReason.None;

            if (!result.Succeeded)
                return WingetFallbackReason.InstallFailed;

            // A reboot-pending success is never retried, even if detection missed the app.
            if (result.RebootRequired)
                return WingetFallbackReason.None;

            // Only an explicit false counts. A null (unknown) detection, or a method that cannot
            // confirm an install, never triggers a retry.
            if (detected == false && DetectionCanConfirmInstall(detectionMethod))
                return WingetFallbackReason.NotDetectedAfterSuccess;

            return WingetFallbackReason.None;
        }

        public static string Describe(
            WingetFallbackReason reason,
            string? wingetVersion = null,
            string? catalogVersion = null,
            string? detectionMethod = null,
            string? detectionValue = null)
        {
            // None, or any unlisted reason, yields an empty string.
            return reason switch
            {
                WingetFallbackReason.AvailableVersionOlder =>
                    $"Winget offers {wingetVersion}, which is older than catalog version {catalogVersion}. Using direct download fallback.",
                WingetFallbackReason.InstallFailed =>
                    "Winget install failed. Using direct download fallback.",
                WingetFallbackReason.NotDetectedAfterSuccess =>
                    $"Winget reported success, but the app was not detected by {FormatDetection(detectionMethod, detectionValue)}. Using direct download fallback.",
                _ => ""
            };
        }

        private static string FormatDetection(string? detectionMethod, string? detectionValue)
        {
            if (string.IsNullOrWhiteSpace(detectionMethod))
                return "its detection method";

            return string.IsNullOrWhiteSpace(detectionValue)
                ? detectionMethod
                : $"{detectionMethod} ({detectionValue})";
        }
    }
}
