using System.Diagnostics;

namespace PCDeploymentGUI;

public partial class MainForm : Form
{
    private async Task DeployAsync()
    {
        var deploymentStartTime = DateTime.Now;
        LogMessage("=== PC Deployment Started ===", Color.Cyan);
        LogMessage($"Timestamp: {deploymentStartTime:yyyy-MM-dd HH:mm:ss}", Color.Gray);
        LogMessage("", null);

        int successCount = 0;
        int failCount = 0;
        int totalOperations = 0;
        bool standardizationApplied = false;
        bool backgroundApplied = false;

        // Check what needs to be installed/configured
        if (AnyStandardizationSelected())
        {
            totalOperations++;
            UpdateTaskStatus("PC Standardization", "⏳", "In progress...", Color.Orange);
            LogMessage("=== Applying PC Standardization ===", Color.Cyan);
            lblStatus.Text = "Configuring system settings...";
            try
            {
                await ApplyPCStandardizationAsync();
                standardizationApplied = true;
                UpdateTaskStatus("PC Standardization", "✓", "Completed successfully", Color.Green);
            }
            catch (Exception ex)
            {
                UpdateTaskStatus("PC Standardization", "✗", $"Failed: {ex.Message}", Color.Red);
            }
            LogMessage("", null);
        }

        if (chkUpdateBackground.Checked)
        {
            totalOperations++;
            UpdateTaskStatus("Update Background", "⏳", "In progress...", Color.Orange);
            LogMessage("=== Updating Background ===", Color.Cyan);
            lblStatus.Text = "Updating background...";
            try
            {
                await ApplyBackgroundAsync();
                backgroundApplied = true;
                UpdateTaskStatus("Update Background", "✓", "Completed successfully", Color.Green);
            }
            catch (Exception ex)
            {
                UpdateTaskStatus("Update Background", "✗", $"Failed: {ex.Message}", Color.Red);
            }
            LogMessage("", null);
        }

        var checkedApps = GetCheckedApplications();

        if (checkedApps.Count > 0)
        {
            totalOperations += checkedApps.Count;

            LogMessage("=== Installing Applications ===", Color.Cyan);

            // Check if any app needs Winget - if so, ensure it's available
            bool needsWinget = checkedApps.Any(pkg => pkg.InstallMethod == "winget" || !string.IsNullOrEmpty(pkg.AlsoInstallWingetId));
            if (needsWinget)
            {
                LogMessage("Checking for Winget availability...", Color.Yellow);
                bool wingetAvailable = await CheckWingetAvailableAsync();
                
                if (!wingetAvailable)
                {
                    LogMessage("Winget not found. Installing App Installer...", Color.Yellow);
                    bool installed = await InstallWingetAsync();
                    
                    if (!installed)
                    {
                        LogMessage("ERROR: Failed to install Winget.", Color.Red);
                        MessageBox.Show("Winget (App Installer) is required but could not be installed automatically.\n\nPlease install 'App Installer' from the Microsoft Store manually and try again.", 
                            "Winget Installation Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    LogMessage("✓ Winget installed successfully", Color.Green);
                }
                else
                {
                    LogMessage("Winget is available ✓", Color.Green);
                }
                
                LogMessage("Updating Winget sources...", Color.Yellow);
                await UpdateWingetSourcesAsync();
                
                // Enable hash override for packages with bad/missing hashes
                LogMessage("Configuring Winget settings...", Color.Yellow);
                await EnableWingetHashOverrideAsync();
                LogMessage("", null);
            }
            
            // Start deployment-wide autoclicker BEFORE starting any installations
            LogMessage("Starting deployment-wide autoclicker...", Color.Yellow);
            autoClickerCancellation = new CancellationTokenSource();
            autoClickerTask = Task.Run(async () => await AutoClickDialogsAsync("Deployment", autoClickerCancellation.Token));
            LogMessage("✓ Autoclicker is now monitoring for installer windows", Color.Green);
            LogMessage("", null);

            foreach (var pkg in checkedApps)
            {
                // Update status to "Checking..."
                UpdateTaskStatus(pkg.DisplayName, "⏳", "Checking...", Color.Orange);
                lblStatus.Text = $"Checking {pkg.DisplayName}...";

                try
                {
                    bool installed = await CheckIfInstalledAsync(pkg);

                    if (installed)
                    {
                        successCount++;
                        UpdateTaskStatus(pkg.DisplayName, "✓", "Already installed", Color.Green);
                        LogMessage($"✓ {pkg.DisplayName} is already installed", Color.Green);

                        // Pin to taskbar if needed (for already installed apps)
                        if (pkg.PinToTaskbar)
                        {
                            LogMessage("  Pinning to taskbar...", Color.Gray);
                            await PinChromeToTaskbarAsync();
                        }
                    }
                    else
                    {
                        bool isDirectDownload = pkg.InstallMethod != "winget";
                        UpdateTaskStatus(pkg.DisplayName, "⏳", isDirectDownload ? "Downloading..." : "Installing...", Color.Orange);
                        lblStatus.Text = $"Installing {pkg.DisplayName}...";

                        bool installResult = await InstallPackageAsync(pkg);

                        if (installResult)
                        {
                            successCount++;
                            UpdateTaskStatus(pkg.DisplayName, "✓", "Installed successfully", Color.Green);

                            // Pin to taskbar if needed
                            if (pkg.PinToTaskbar)
                            {
                                LogMessage("  Pinning to taskbar...", Color.Gray);
                                await PinChromeToTaskbarAsync();
                            }

                            // Close unwanted windows after installation
                            if (pkg.PostInstallCloseWindows != null && pkg.PostInstallCloseWindows.Length > 0)
                            {
                                await CloseAppWindowsAsync(pkg.DisplayName, pkg.PostInstallCloseDelayMs, pkg.PostInstallCloseWindows);
                            }

                            // Install companion Winget package if specified
                            if (!string.IsNullOrEmpty(pkg.AlsoInstallWingetId))
                            {
                                LogMessage($"  Installing companion package {pkg.AlsoInstallWingetId}...", Color.Yellow);
                                bool companionInstalled = await IsWingetAppInstalledAsync(pkg.AlsoInstallWingetId);
                                if (!companionInstalled)
                                {
                                    await InstallWingetAppAsync(pkg.AlsoInstallWingetId, pkg.AlsoInstallWingetId);
                                }
                                else
                                {
                                    LogMessage($"  ✓ {pkg.AlsoInstallWingetId} is already installed", Color.Green);
                                }
                            }
                        }
                        else
                        {
                            failCount++;
                            UpdateTaskStatus(pkg.DisplayName, "✗", isDirectDownload ? "Download or installation failed (check log)" : "Winget installation failed (check log for details)", Color.Red);
                        }
                    }
                }
                catch (Exception ex)
                {
                    failCount++;
                    // Prefer the inner exception message for better error details
                    var errorMessage = ex.InnerException?.Message ?? ex.Message;
                    UpdateTaskStatus(pkg.DisplayName, "✗", $"Error: {errorMessage}", Color.Red);
                }
            }

            LogMessage("", null);
        }

        // Calculate deployment time
        var totalTime = DateTime.Now - deploymentStartTime;
        string timeTaken;
        if (totalTime.TotalHours >= 1)
            timeTaken = $"{(int)totalTime.TotalHours}h {totalTime.Minutes}m {totalTime.Seconds}s";
        else if (totalTime.TotalMinutes >= 1)
            timeTaken = $"{(int)totalTime.TotalMinutes}m {totalTime.Seconds}s";
        else
            timeTaken = $"{totalTime.Seconds}s";

        LogMessage("=== Deployment Summary ===", Color.Cyan);
        LogMessage($"Completed Operations: {totalOperations}", Color.White);
        LogMessage($"Time Taken: {timeTaken}", Color.White);
        LogMessage("", Color.White);

        if (checkedApps.Count > 0)
        {
            LogMessage($"Applications installed: {successCount}", Color.Green);
            LogMessage($"Applications failed: {failCount}", failCount > 0 ? Color.Red : Color.Gray);
        }

        if (AnyStandardizationSelected())
        {
            LogMessage(standardizationApplied ? "System standardization: Applied" : "System standardization: Failed", standardizationApplied ? Color.Green : Color.Red);
        }

        if (chkUpdateBackground.Checked)
        {
            LogMessage(backgroundApplied ? "Background updated: Applied" : "Background updated: Failed", backgroundApplied ? Color.Green : Color.Red);
        }

        LogMessage("", null);
        LogMessage("Waiting for final installations to settle (45 seconds)...", Color.Yellow);
        LogMessage("You can click \"Start Over\" now if you're ready to move on.", Color.Gray);
        
        // Create a cancellation token for the settle delay
        settleCancellation = new CancellationTokenSource();
        
        // Enable Start Over during the settle delay
        btnStartOver.Enabled = true;
        btnStartOver.BringToFront();
        lblStatus.Text = "Finishing up (you can Start Over now)...";
        
        try
        {
            // Wait 45 seconds for final installations to settle
            // Cancellable if user clicks Start Over
            await Task.Delay(45000, settleCancellation.Token);
        }
        catch (TaskCanceledException)
        {
            // User clicked Start Over - gracefully finish
        }
        
        // Stop the autoclicker (if it's still running)
        if (autoClickerCancellation != null)
        {
            LogMessage("Stopping autoclicker...", Color.Yellow);
            autoClickerCancellation.Cancel();
            
            // Wait for autoclicker to actually finish (with 5 second timeout)
            if (autoClickerTask != null)
            {
                try
                {
                    await Task.WhenAny(autoClickerTask, Task.Delay(5000));
                }
                catch
                {
                    // Ignore errors when checking task status
                }
            }
            
            autoClickerCancellation.Dispose();
            autoClickerCancellation = null;
            autoClickerTask = null;
            LogMessage("✓ Autoclicker stopped", Color.Green);
        }
        
        // Disable Winget hash override now that installations are complete
        await DisableWingetHashOverrideAsync();

        LogMessage("", null);
        LogMessage("Deployment completed!", Color.Cyan);
        lblStatus.Text = checkedApps.Count > 0 
            ? $"Complete - {successCount} installed, {failCount} failed"
            : "Complete - System configured";
        lblStatus.ForeColor = failCount > 0 ? Color.Orange : Color.Green;

        // Ask if user wants to restart now
        var restartResult = MessageBox.Show(
            "Deployment completed!\n\n" +
            "Some applications require a restart to complete their installations. " +
            "Would you like to restart now?",
            "Restart Computer?",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (restartResult == DialogResult.Yes)
        {
            LogMessage("Restarting computer...", Color.Yellow);
            Process.Start(new ProcessStartInfo
            {
                FileName = "shutdown",
                Arguments = "/r /t 10 /c \"PC Deployment completed - restarting in 10 seconds\"",
                CreateNoWindow = true,
                UseShellExecute = false
            });
            Application.Exit();
        }
    }

    private List<PackageInfo> GetCheckedApplications()
    {
        var checkedApps = new List<PackageInfo>();

        // Iterate through categories (parent nodes)
        foreach (TreeNode categoryNode in treeApplications.Nodes)
        {
            // Iterate through app checkboxes (child nodes)
            foreach (TreeNode appNode in categoryNode.Nodes)
            {
                if (appNode.Checked)
                {
                    // Get the package info from the Tag
                    if (appNode.Tag is PackageInfo pkg)
                    {
                        checkedApps.Add(pkg);
                    }
                }
            }
        }

        return checkedApps;
    }

    private async Task<bool> CheckIfInstalledAsync(PackageInfo pkg)
    {
        switch (pkg.DetectionMethod)
        {
            case "winget":
                var wingetId = pkg.DetectionValue ?? pkg.WingetId;
                return await IsWingetAppInstalledAsync(wingetId);
            
            case "registry_name":
                var searchName = pkg.DetectionValue ?? pkg.Name;
                return await IsAppInstalledAsync(searchName);
            
            case "file_path":
                if (string.IsNullOrEmpty(pkg.DetectionValue))
                    return false;
                return File.Exists(pkg.DetectionValue);
            
            case "file_paths":
                // Multiple file paths separated by |
                if (string.IsNullOrEmpty(pkg.DetectionValue))
                    return false;
                var filePaths = pkg.DetectionValue.Split('|');
                return filePaths.Any(File.Exists);
            
            case "none":
                return false; // Always attempt installation
            
            default:
                return false;
        }
    }

    private async Task<bool> InstallPackageAsync(PackageInfo pkg)
    {
        switch (pkg.InstallMethod)
        {
            case "winget":
                return await InstallWingetPackageAsync(pkg);

            case "direct_download":
                if (string.IsNullOrEmpty(pkg.DownloadUrl))
                {
                    LogMessage($"  ✗ {pkg.DisplayName}: No download URL configured", Color.Red);
                    return false;
                }
                // Start driver wizard watcher BEFORE installation if requested
                if (pkg.LaunchDriverWatcher)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(10000);
                            await LaunchDriverWizardWatcherAsync();
                        }
                        catch (Exception watchEx)
                        {
                            LogMessage($"  Wizard watcher exception: {watchEx.Message}", Color.Red);
                        }
                    });
                }
                return await InstallDirectDownloadAsync(pkg.DisplayName, pkg.DownloadUrl, pkg.InstallArgs ?? "/S");

            case "extract_to_desktop":
                if (string.IsNullOrEmpty(pkg.DownloadUrl))
                {
                    LogMessage($"  ✗ {pkg.DisplayName}: No download URL configured", Color.Red);
                    return false;
                }
                return await DownloadAndExtractToDesktopAsync(pkg.DisplayName, pkg.DownloadUrl);

            default:
                LogMessage($"  ✗ {pkg.DisplayName}: Unknown install method '{pkg.InstallMethod}'", Color.Red);
                return false;
        }
    }

    private async Task<bool> InstallWingetPackageAsync(PackageInfo pkg)
    {
        var hasFallback = WingetFallbackPolicy.HasFallbackDownload(pkg.FallbackDownloadUrl);

        string? wingetId = pkg.WingetId;

        // If a direct-download fallback exists and the catalog version can be compared,
        // check Winget's available version before installing.
        if (!string.IsNullOrWhiteSpace(wingetId) && hasFallback && WingetFallbackPolicy.CanCompareCatalogVersion(pkg.Version))
        {
            LogMessage($"  Checking Winget version for {wingetId}...", Color.Gray);
            var wingetVersion = await QueryWingetAvailableVersionAsync(wingetId);

            var beforeInstall = WingetFallbackPolicy.DecideBeforeInstall(hasFallback, pkg.Version, wingetVersion);
            if (beforeInstall == WingetFallbackReason.AvailableVersionOlder)
            {
                LogMessage("  " + WingetFallbackPolicy.Describe(beforeInstall, wingetVersion, pkg.Version, null, null), Color.Yellow);
                return await InstallFallbackDownloadAsync(pkg);
            }

            if (!WingetFallbackPolicy.TryParseDottedVersion(wingetVersion, out _))
            {
                var shown = string.IsNullOrWhiteSpace(wingetVersion) ? "no version" : wingetVersion;
                LogMessage($"  Winget reported {shown} for {wingetId}, which is not a dotted numeric version. The stale-version check was skipped.", Color.Gray);
            }
            else
            {
                LogMessage($"  Winget version {wingetVersion} is not older than catalog version {pkg.Version}. Installing with Winget.", Color.Gray);
            }
        }

        WingetInstallResult result;
        if (string.IsNullOrWhiteSpace(wingetId))
        {
            LogMessage($"  ✗ {pkg.DisplayName}: No Winget id configured", Color.Red);
            result = WingetInstallResult.Failed;
        }
        else
        {
            result = await InstallWingetAppAsync(pkg.DisplayName, wingetId);
        }

        // Treat a reboot request as a successful install and skip the detection re-check,
        // which would otherwise misread the reboot as a failure and trigger the fallback download.
        if (result.Succeeded && result.RebootRequired)
        {
            LogMessage($"  Winget requested a reboot for {pkg.DisplayName}. The post-install detection check was skipped.", Color.Gray);
            return true;
        }

        bool? confirmed = null;
        if (result.Succeeded && hasFallback && WingetFallbackPolicy.DetectionCanConfirmInstall(pkg.DetectionMethod))
        {
            confirmed = await CheckIfInstalledAsync(pkg);
        }

        var reason = WingetFallbackPolicy.DecideAfterInstall(hasFallback, result, confirmed, pkg.DetectionMethod);
        if (reason == WingetFallbackReason.None)
            return result.Succeeded;

        LogMessage("  " + WingetFallbackPolicy.Describe(reason, null, null, pkg.DetectionMethod, pkg.DetectionValue), Color.Yellow);
        return await InstallFallbackDownloadAsync(pkg);
    }

    private Task<bool> InstallFallbackDownloadAsync(PackageInfo pkg)
    {
        return InstallDirectDownloadAsync(pkg.DisplayName, pkg.FallbackDownloadUrl, pkg.FallbackInstallArgs ?? "/S");
    }

    private async Task ApplyBackgroundAsync()
    {
        LogMessage("Applying background settings...", Color.Yellow);
        
        // Apply custom wallpaper to the user desktop
        LogMessage("  • Setting custom wallpaper...", Color.Gray);
        await ApplyCustomWallpaperAsync();
        
        // Set the lock screen image
        LogMessage("  • Setting lock screen image...", Color.Gray);
        await SetLockScreenImageAsync();
        
        // Reset the user profile icon
        LogMessage("  • Resetting user profile icon...", Color.Gray);
        await ResetUserProfileIconAsync();
        
        LogMessage("Background update complete ✓", Color.Green);
    }
    
    private async Task ApplyPCStandardizationAsync()
    {
        LogMessage("Applying system configuration...", Color.Yellow);
        
        // Clean up desktop shortcuts first - remove unnecessary shortcuts
        if (chkStdDesktopCleanup.Checked)
        {
            LogMessage("  • Cleaning up desktop shortcuts...", Color.Gray);
            await CleanupDesktopShortcutsAsync();
        }
        
        // Apply dark theme
        if (chkStdDarkTheme.Checked)
        {
            LogMessage("  • Setting dark theme...", Color.Gray);
            await SetDarkThemeAsync();
        }
        
        // Taskbar cleanup and configuration
        if (chkStdTaskbar.Checked)
        {
            LogMessage("  • Unpinning default taskbar icons...", Color.Gray);
            await UnpinTaskbarIconsAsync();
            
            LogMessage("  • Configuring taskbar settings (hiding widgets, aligning left, etc.)...", Color.Gray);
            await ConfigureTaskbarSettingsAsync();
            
            // Explorer was restarted to apply taskbar changes (it will auto-restart)
            LogMessage("  • Waiting for Explorer to stabilize...", Color.Gray);
            await Task.Delay(5000);  // Give Explorer time to restart and stabilize
            
            // Pin desired apps after Explorer has stabilized
            LogMessage("  • Pinning apps to taskbar...", Color.Gray);
            await PinToTaskbarAsync();
        }
        
        // Create desktop folders and shortcuts, and disable startup apps
        if (chkStdDesktopCleanup.Checked)
        {
            LogMessage("  • Creating desktop folders...", Color.Gray);
            await CreateArchiveFolderAsync();
            await DisableStartupAppsAsync();
            await CreateNetworkConnectionsShortcutAsync();
        }
        
        // Configure power settings
        if (chkStdPowerSettings.Checked)
        {
            LogMessage("  • Configuring power settings...", Color.Gray);
            await ConfigurePowerSettingsAsync();
        }
        
        // Uninstall OneDrive
        if (chkStdOneDrive.Checked)
        {
            LogMessage("  • Uninstalling OneDrive...", Color.Gray);
            await UninstallOneDriveAsync();
        }
        
        // Remove bloatware
        if (chkStdBloatware.Checked)
        {
            LogMessage("  • Removing bloatware apps...", Color.Gray);
            await RemoveBloatwareAsync();
        }
        
        LogMessage("PC Standardization complete ✓", Color.Green);
    }
    
    private async Task ApplyCustomWallpaperAsync()
    {
        string computerName = txtComputerName.Text.Trim();
        
        // It's OK to have empty text - just show the icon
        if (string.IsNullOrEmpty(computerName))
        {
            LogMessage("Setting custom wallpaper (no text)...", Color.Yellow);
        }
        else
        {
            LogMessage($"Setting custom wallpaper: {computerName}...", Color.Yellow);
        }
        
        // Determine icon path - if empty, use app directory or extract embedded resource
        string iconPath = txtIconPath.Text.Trim();
        if (string.IsNullOrEmpty(iconPath))
        {
            // Try to get icon from app directory first
            string defaultIconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "default_icon.png");
            
            if (!File.Exists(defaultIconPath))
            {
                // Extract from embedded resource
                try
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    // Try to find the resource with different naming patterns
                    var resourceNames = new[] { 
                        "PCDeploymentToolkit.default_icon.png",
                        "default_icon.png",
                        "PCDeploymentGUI.default_icon.png"
                    };
                    
                    Stream? stream = null;
                    string? foundName = null;
                    
                    foreach (var resourceName in resourceNames)
                    {
                        stream = assembly.GetManifestResourceStream(resourceName);
                        if (stream != null)
                        {
                            foundName = resourceName;
                            break;
                        }
                    }
                    
                    if (stream != null && foundName != null)
                    {
                        using (stream)
                        {
                            // Write the extracted icon to the temp directory
                            defaultIconPath = Path.Combine(Path.GetTempPath(), "default_icon.png");
                            using (var fileStream = File.Create(defaultIconPath))
                            {
                                stream.CopyTo(fileStream);
                            }
                        }
                    }
                    else
                    {
                        defaultIconPath = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"  • Could not extract default icon: {ex.Message}", Color.Yellow);
                    defaultIconPath = string.Empty;
                }
            }
            
            // Use the default icon if available
            if (!string.IsNullOrEmpty(defaultIconPath) && File.Exists(defaultIconPath))
            {
                iconPath = defaultIconPath;
                LogMessage("  • Using default icon", Color.Gray);
            }
            else
            {
                LogMessage("  • No custom icon specified, wallpaper will have text only", Color.Gray);
            }
        }
        
        // Determine background style
        var style = GetSelectedBackgroundStyle();
        var backgroundPath = txtBackgroundPath.Text.Trim();
        
        switch (style)
        {
            case BackgroundStyle.DarkBlueGradient:
                LogMessage("  • Background style: Dark Blue Gradient", Color.Gray);
                break;
            case BackgroundStyle.GraphiteGradient:
                LogMessage("  • Background style: Graphite Gradient", Color.Gray);
                break;
            case BackgroundStyle.CustomImage:
                if (!string.IsNullOrEmpty(backgroundPath) && File.Exists(backgroundPath))
                {
                    LogMessage("  • Background style: Custom Image", Color.Gray);
                }
                else
                {
                    LogMessage("  • Custom image not found, falling back to Solid Black", Color.Yellow);
                    style = BackgroundStyle.SolidBlack;
                }
                break;
            default:
                LogMessage("  • Background style: Solid Black", Color.Gray);
                break;
        }
        
        // Generate and set background (empty text is OK - just the icon)
        await CreateCustomWallpaperAsync(computerName, iconPath, style, backgroundPath);
    }
    
    private async Task ConfigureTaskbarSettingsAsync()
    {
        // Configure Windows 11 taskbar settings via registry
        try
        {
            string powerShellScript = @"
                # Align taskbar to the left (Windows 11)
                $regPath = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced'
                if (-not (Test-Path $regPath)) {
                    New-Item -Path $regPath -Force | Out-Null
                }
                Set-ItemProperty -Path $regPath -Name 'TaskbarAl' -Value 0 -Type DWord -Force -ErrorAction SilentlyContinue

                # Show search icon, hide task view
                $searchPath = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Search'
                if (-not (Test-Path $searchPath)) {
                    New-Item -Path $searchPath -Force | Out-Null
                }
                Set-ItemProperty -Path $searchPath -Name 'SearchboxTaskbarMode' -Value 1 -Type DWord -Force -ErrorAction SilentlyContinue
                Set-ItemProperty -Path $regPath -Name 'ShowTaskViewButton' -Value 0 -Type DWord -Force -ErrorAction SilentlyContinue

                # Disable Widgets - permanent removal via uninstalling Web Experience Pack
                Write-Host ""Removing Windows Widgets...""
                
                # Method 1: Uninstall Windows Web Experience Pack (Widgets backend)
                Write-Host ""  Uninstalling Windows Web Experience Pack...""
                try {
                    $webExpPackages = Get-AppxPackage -Name '*WebExperience*' -ErrorAction SilentlyContinue
                    if ($webExpPackages) {
                        foreach ($pkg in $webExpPackages) {
                            Remove-AppxPackage -Package $pkg.PackageFullName -ErrorAction Stop
                            Write-Host ""    Removed: $($pkg.Name)""
                        }
                        Write-Host ""  \u2713 Web Experience Pack uninstalled""
                    } else {
                        Write-Host ""  Web Experience Pack not found (already removed or not installed)""
                    }
                } catch {
                    Write-Host ""  Failed to uninstall Web Experience Pack: $($_.Exception.Message)""
                }
                
                # Method 2: TaskbarMn = Widgets icon (Windows 11) - disable icon if uninstall fails
                Set-ItemProperty -Path $regPath -Name 'TaskbarMn' -Value 0 -Type DWord -Force -ErrorAction SilentlyContinue
                Write-Host ""  TaskbarMn = 0""
                
                # Method 3: DisableWidgets policy (fallback)
                $policyPath = 'HKCU:\Software\Policies\Microsoft\Windows\Explorer'
                if (-not (Test-Path $policyPath)) {
                    New-Item -Path $policyPath -Force | Out-Null
                }
                Set-ItemProperty -Path $policyPath -Name 'DisableWidgets' -Value 1 -Type DWord -Force -ErrorAction SilentlyContinue
                Write-Host ""  DisableWidgets policy = 1""
                
                # Method 4: Disable News and Interests
                $newsPath = 'HKCU:\Software\Policies\Microsoft\Dsh'
                if (-not (Test-Path $newsPath)) {
                    New-Item -Path $newsPath -Force | Out-Null
                }
                Set-ItemProperty -Path $newsPath -Name 'AllowNewsAndInterests' -Value 0 -Type DWord -Force -ErrorAction SilentlyContinue
                Write-Host ""  AllowNewsAndInterests policy = 0""
                
                Write-Host ""Widget removal complete""

                # Disable notifications
                $notifPath = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\PushNotifications'
                if (-not (Test-Path $notifPath)) {
                    New-Item -Path $notifPath -Force | Out-Null
                }
                Set-ItemProperty -Path $notifPath -Name 'ToastEnabled' -Value 0 -Type DWord -Force -ErrorAction SilentlyContinue
                
                # Prevent Explorer from opening folders on restart
                Set-ItemProperty -Path $regPath -Name 'NoSetFolders' -Value 1 -Type DWord -Force -ErrorAction SilentlyContinue
                
                # Restart Explorer to apply taskbar changes (it will auto-restart)
                Get-Process explorer | Stop-Process -Force
            ";
            
            await RunPowerShellScriptAsync(powerShellScript, 60000, false);
        }
        catch (Exception ex)
        {
            LogMessage($"    ✗ Taskbar config error: {ex.Message}", Color.Red);
        }
    }
}
