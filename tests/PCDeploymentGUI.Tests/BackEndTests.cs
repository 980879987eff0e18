using System.Text.Json;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace PCDeploymentGUI.Tests
{
    /// <summary>The rules and error paths that the deployment jobs rest on.</summary>
    public class BackEndTests : Harness
    {
        private static readonly string CacheFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCDeploymentToolkit", "package_cache.json");

        private string Log(MainForm form) => Field<WinForms.RichTextBox>(form, "txtLog").Text;

        [Fact]
        public void PackageIndex_CachesServedRowsAndFallsBackToTheCacheByPlatform()
        {
            // The test server returns every row whatever the query, so the platform filter here is
            // not exercised.
            CatalogServer.Rows.Add(new PackageInfo { Name = "Chrome", Platforms = new[] { "pc" } });
            var served = Await<List<PackageInfo>>(new PackageIndexService(CatalogServer.Url, "test-key").GetPackagesAsync());
            Assert.Equal("Chrome", Assert.Single(served).Name);
            // A successful non-empty fetch must leave the served rows in the cache file.
            Assert.Equal("Chrome", Assert.Single(JsonSerializer.Deserialize<List<PackageInfo>>(File.ReadAllText(CacheFile))!).Name);

            File.WriteAllText(CacheFile, JsonSerializer.Serialize(new[]
            {
                new PackageInfo { Name = "Chrome", Platforms = new[] { "pc", "mac" } },
                new PackageInfo { Name = "Magnet", Platforms = new[] { "mac" } }
            }));
            // No catalog is served at this URL, so the service has to answer from the cache. Only
            // rows listing "pc" may come back.
            var offline = new PackageIndexService("http://127.0.0.1:1", "test-key");
            Assert.Equal("Chrome", Assert.Single(Await<List<PackageInfo>>(offline.GetPackagesAsync("pc"))).Name);

            File.Delete(CacheFile);
            // With no cache file and no server, the result is empty, not an exception.
            Assert.Empty(Await<List<PackageInfo>>(offline.GetPackagesAsync()));

            // A directory at the cache path makes the cache write throw. The served rows must
            // still come back.
            Directory.CreateDirectory(CacheFile);  // the cache can't be written
            var servedUncached = Await<List<PackageInfo>>(new PackageIndexService(CatalogServer.Url, "test-key").GetPackagesAsync());
            Directory.Delete(CacheFile);
            Assert.Equal("Chrome", Assert.Single(servedUncached).Name);
        }

        [Fact]
        public void CheckIfInstalled_EachDetectionMethod()
        {
            var form = NewMainForm();
            File.WriteAllText(Path.Combine(StubsLog, "winget-installed.txt"), "Test.Present\n");
            using (var uninstall = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EpsilonApp"))
                uninstall.SetValue("DisplayName", "Epsilon Reader 4");
            var present = Path.Combine(StubsLog, "present.exe");
            File.WriteAllText(present, "");
            bool Installed(string method, string? value, string? wingetId = null, string name = "Nothing") =>
                Run<bool>(form, "CheckIfInstalledAsync", new PackageInfo { Name = name, DetectionMethod = method, DetectionValue = value, WingetId = wingetId });

            Assert.True(Installed("winget", null, "Test.Present"));
            // A DetectionValue takes precedence over WingetId. Test.Absent is not installed, even
            // though the WingetId is.
            Assert.False(Installed("winget", "Test.Absent", "Test.Present"));
            // With neither a value nor a WingetId there is nothing to look for, so the answer is
            // false.
            Assert.False(Installed("winget", null));
            // With no value, the package Name is matched against DisplayName ignoring case and as
            // a part. "EPSILON READER" matches "Epsilon Reader 4".
            Assert.True(Installed("registry_name", null, name: "EPSILON READER"));
            Assert.False(Installed("registry_name", "Zeta"));
            Assert.True(Installed("file_path", present));
            Assert.False(Installed("file_path", ""));
            // The paths are separated by '|', and one existing file is enough.
            Assert.True(Installed("file_paths", "/nowhere/app.exe|" + present));
            Assert.False(Installed("file_paths", "/nowhere/app.exe|/nowhere/other.exe"));
            // "none" and unknown methods report not installed, even when the file exists.
            Assert.False(Installed("none", present));
            Assert.False(Installed("checksum", present));
        }

        [Fact]
        public void InstallPackage_FailsWithAMessageWhereNothingCanBeInstalled()
        {
            var form = NewMainForm();
            bool Install(string method, string? url) =>
                Run<bool>(form, "InstallPackageAsync", new PackageInfo { Name = "Broken", InstallMethod = method, DownloadUrl = url });

            // Null and empty URLs both stop before any download, with the same message.
            Assert.False(Install("direct_download", null));
            Assert.False(Install("extract_to_desktop", ""));
            Assert.Contains("✗ Broken: No download URL configured", Log(form));
            Assert.False(Install("chocolatey", "http://127.0.0.1:1/x.exe"));
            Assert.Contains("✗ Broken: Unknown install method 'chocolatey'", Log(form));

            Assert.False(Install("direct_download", CatalogServer.Url + "/files/missing.msi"));
            Assert.Contains("404", Log(form));
            // The download succeeds but the file cannot run. The failure must come after the
            // installer was started.
            Assert.False(Install("direct_download", CatalogServer.File("not-runnable.exe", new byte[] { 0x4D, 0x5A })));
            Assert.Contains("Running installer for Broken", Log(form));
            Assert.False(Install("extract_to_desktop", CatalogServer.File("broken.zip", new byte[] { 1, 2, 3 })));
            // None of these failures may reach msiexec.
            Assert.DoesNotContain("msiexec", StubCalls);
        }

        [Fact]
        public void InstallWingetPackage_TakesEachFallbackToTheDirectDownload()
        {
            // Each catalog line is an id and the version the stub offers. Test.Fails carries a
            // third field, the exit code its install gives.
            WingetCatalog("Test.Old 1.0\nTest.Fails 1.0 5\nTest.Ghost 1.0\n");
            var form = NewMainForm();
            PackageInfo Package(string id, string? version = null) => new()
            {
                Name = id, Version = version, InstallMethod = "winget", WingetId = id,
                DetectionMethod = "file_path", DetectionValue = "/nowhere/" + id,
                FallbackDownloadUrl = CatalogServer.File(id + ".msi", new byte[] { 1 }), FallbackInstallArgs = "/quiet"
            };

            // The catalog offers 1.0, older than the package's 2.0. Winget install is skipped and
            // the direct download is used.
            Assert.True(Run<bool>(form, "InstallWingetPackageAsync", Package("Test.Old", "2.0")));
            Assert.DoesNotContain("install --id Test.Old", StubCalls);
            Assert.True(Run<bool>(form, "InstallWingetPackageAsync", Package("Test.Fails")));
            Assert.Contains("install --id Test.Fails", StubCalls);
            // Winget succeeds here, but detection by file_path finds nothing, so the fallback
            // still runs.
            Assert.True(Run<bool>(form, "InstallWingetPackageAsync", Package("Test.Ghost")));

            var log = Log(form);
            Assert.Contains("Winget offers 1.0, which is older than catalog version 2.0", log);
            Assert.Contains("✗ Test.Fails installation failed (exit code 5)", log);
            Assert.Contains("Winget reported success, but the app was not detected by file_path (/nowhere/Test.Ghost)", log);
            // Each fallback downloads to the temp folder under the file's own name. It runs
            // msiexec with FallbackInstallArgs.
            foreach (var id in new[] { "Test.Old", "Test.Fails", "Test.Ghost" })
                Assert.Contains($"msiexec /i {Path.Combine(Path.GetTempPath(), id + ".msi")} /quiet", StubCalls);
        }

        [Fact]
        public void PowerShellRunner_LogsOutputAndErrorsAndTimesOut()
        {
            // The stub ignores the other arguments. It runs the script file given as the fifth
            // argument through sh, minus its first three bytes.
            FakeProgram("powershell", "tail -c +4 \"$5\" | sh");
            var form = NewMainForm();

            Run<object>(form, "RunPowerShellScriptAsync", "echo first line\necho second line >&2", 10000, true, true);
            var log = Log(form);
            Assert.Contains("> PowerShell: echo first line", log);
            Assert.Contains("    first line", log);
            Assert.Contains("    second line", log);

            var watch = System.Diagnostics.Stopwatch.StartNew();
            // A 20 second script with a 500 ms limit has to be cut off, well inside the 10 seconds
            // checked below.
            Run<object>(form, "RunPowerShellScriptAsync", "sleep 20", 500, false, false);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
            Assert.Contains("timed out", Log(form));
            // The temporary script files must be gone after both a normal run and a timeout.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "pcdeploy_*.ps1"));
        }

        [Fact]
        public void WingetMissing_GivesFalseNotACrash()
        {
            // With only the log folder on PATH, winget cannot be found. Both checks must return
            // false instead of throwing.
            Environment.SetEnvironmentVariable("PATH", StubsLog);
            var form = NewMainForm();

            Assert.False(Run<bool>(form, "CheckWingetAvailableAsync"));
            Assert.False(Run<bool>(form, "IsWingetAppInstalledAsync", "Google.Chrome"));
            Assert.Contains("✗ winget --version", Log(form));
        }

        [Fact]
        public void Autoclicker_LogsWhatItClickedUntilCancelled()
        {
            FakeProgram("powershell", "echo \"Clicked 'Next' in 'Contoso Setup'\"");
            var form = NewMainForm();
            using var cancellation = new CancellationTokenSource();

            // Called without waiting, since the autoclicker loops until the token is cancelled.
            var autoclicker = (Task)Call(form, "AutoClickDialogsAsync", "Deployment", cancellation.Token)!;
            Pump(() => Log(form).Contains("  [Deployment] Clicked 'Next' in 'Contoso Setup'"));
            cancellation.Cancel();
            Pump(() => autoclicker.IsCompleted);

            // Cancellation ends the task normally, not as Canceled, and logs no stop message.
            Assert.Equal(TaskStatus.RanToCompletion, autoclicker.Status);
            Assert.DoesNotContain("Autoclicker stopped", Log(form));
        }
    }
}
