namespace PCDeploymentGUI.Tests
{
    public class WingetFallbackPolicyTests
    {
        [Fact]
        public void DottedVersions_ParseOnlyPlainNumbersAndCompareUnequalLengths()
        {
            // Whitespace around the version is trimmed before parsing.
            Assert.True(WingetFallbackPolicy.TryParseDottedVersion(" 1.20.3 ", out var parts));
            Assert.Equal(new[] { 1, 20, 3 }, parts);
            // Rejected: null input, an empty segment, a letter suffix and a ten-digit segment.
            foreach (var rejected in new[] { null, "1..2", "1.2b", "1234567890.1" })
                Assert.False(WingetFallbackPolicy.TryParseDottedVersion(rejected, out _));

            // Missing trailing parts count as zero, so 1.2 equals 1.2.0.
            Assert.Equal(0, WingetFallbackPolicy.CompareDottedVersions(new[] { 1, 2 }, new[] { 1, 2, 0 }));
            Assert.True(WingetFallbackPolicy.CompareDottedVersions(new[] { 1, 2 }, new[] { 1, 2, 1 }) < 0);
            // Segments compare as numbers, not text: 10 > 9, so 1.10 is newer than 1.9.9.
            Assert.True(WingetFallbackPolicy.CompareDottedVersions(new[] { 1, 10 }, new[] { 1, 9, 9 }) > 0);
        }

        [Fact]
        public void DecideBeforeInstall_FallsBackOnlyWhenWingetOffersAnOlderVersion()
        {
            Assert.Equal(WingetFallbackReason.AvailableVersionOlder, WingetFallbackPolicy.DecideBeforeInstall(true, "130.0", "128.0.3"));
            Assert.Equal(WingetFallbackReason.None, WingetFallbackPolicy.DecideBeforeInstall(false, "130.0", "128.0.3"));
            Assert.Equal(WingetFallbackReason.None, WingetFallbackPolicy.DecideBeforeInstall(true, "130.0", "130.0.0"));
            // An unparseable winget version gives no fallback.
            Assert.Equal(WingetFallbackReason.None, WingetFallbackPolicy.DecideBeforeInstall(true, "130.0", "Unknown"));
        }

        [Fact]
        public void DecideAfterInstall_EachReason()
        {
            var ok = WingetInstallResult.SucceededWithoutReboot;
            Assert.Equal(WingetFallbackReason.None, WingetFallbackPolicy.DecideAfterInstall(false, WingetInstallResult.Failed, false, "winget"));
            // A failed install falls back even when detection gave no result (null).
            Assert.Equal(WingetFallbackReason.InstallFailed, WingetFallbackPolicy.DecideAfterInstall(true, WingetInstallResult.Failed, null, "winget"));
            Assert.Equal(WingetFallbackReason.None, WingetFallbackPolicy.DecideAfterInstall(true, WingetInstallResult.SucceededRebootRequired, false, "winget"));
            // A missed detection falls back here but not when the method is "winget" or "none".
            Assert.Equal(WingetFallbackReason.NotDetectedAfterSuccess, WingetFallbackPolicy.DecideAfterInstall(true, ok, false, "file_paths"));
            Assert.Equal(WingetFallbackReason.None, WingetFallbackPolicy.DecideAfterInstall(true, ok, false, "none"));
            Assert.Equal(WingetFallbackReason.None, WingetFallbackPolicy.DecideAfterInstall(true, ok, true, "registry_name"));
        }

        [Fact]
        public void ExitCodesShowOutputAndDescriptions()
        {
            Assert.Equal(WingetInstallResult.SucceededWithoutReboot, WingetFallbackPolicy.FromExitCode(0));
            Assert.Equal(WingetInstallResult.SucceededRebootRequired, WingetFallbackPolicy.FromExitCode(3010));
            // A code other than 0 or 3010 counts as Failed.
            Assert.Equal(WingetInstallResult.Failed, WingetFallbackPolicy.FromExitCode(-1978335212));

            // The label matches in any case, and the value is trimmed even with CRLF endings.
            Assert.Equal("128.0.3", WingetFallbackPolicy.ParseShowVersion("Found Mozilla Firefox [Mozilla.Firefox]\r\n  version:  128.0.3\r\nPublisher: Mozilla"));
            // A label with an empty value yields null.
            Assert.Null(WingetFallbackPolicy.ParseShowVersion("Version:\nNo package found"));
            Assert.Null(WingetFallbackPolicy.ParseShowVersion(null));

            Assert.Equal("Winget offers 1.0, which is older than catalog version 2.0. Using direct download fallback.",
                WingetFallbackPolicy.Describe(WingetFallbackReason.AvailableVersionOlder, "1.0", "2.0"));
            Assert.Contains("not detected by file_path (C:\\app.exe)", WingetFallbackPolicy.Describe(WingetFallbackReason.NotDetectedAfterSuccess, detectionMethod: "file_path", detectionValue: "C:\\app.exe"));
            Assert.Contains("not detected by its detection method", WingetFallbackPolicy.Describe(WingetFallbackReason.NotDetectedAfterSuccess));
            Assert.Equal("Winget install failed. Using direct download fallback.", WingetFallbackPolicy.Describe(WingetFallbackReason.InstallFailed));
            Assert.Equal("", WingetFallbackPolicy.Describe(WingetFallbackReason.None));
        }
    }
}
