using System.Reflection;
using Microsoft.Win32;
using Drawing2D = System.Drawing.Drawing2D;
using WinForms = System.Windows.Forms;

namespace PCDeploymentGUI
{
    public partial class MainForm : WinForms.Form
    {
        /// <summary>
        /// This removes every .lnk in the user's pinned taskbar folder and the Taskband favourites,
        /// so it must run before any pinning step, or those pins are lost.
        /// </summary>
        private async Task UnpinTaskbarIconsAsync()
        {
            try
            {
                string unpinScript = @"
                Write-Host ""=== Unpinning default taskbar icons ===""
                
                # Method 1: Remove pinned shortcuts from taskbar folder
                $appData = [Environment]::GetFolderPath('ApplicationData')
                $taskbarPath = Join-Path $appData 'Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar'
                
                # Remove all existing pinned shortcuts (we'll re-pin what we want later)
                if (Test-Path $taskbarPath) {
                    Write-Host ""Clearing existing taskbar shortcuts...""
                    Get-ChildItem $taskbarPath -Filter '*.lnk' -ErrorAction SilentlyContinue | Remove-Item -Force -ErrorAction SilentlyContinue
                    Write-Host ""  Shortcuts cleared""
                }
                
                # Method 2: Clear pinned apps via registry (Windows 11)
                Write-Host ""Clearing registry pinned items...""
                try {
                    $regPath = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\Taskband'
                    Remove-ItemProperty -Path $regPath -Name 'Favorites' -ErrorAction SilentlyContinue
                    Remove-ItemProperty -Path $regPath -Name 'FavoritesResolve' -ErrorAction SilentlyContinue
                    Remove-ItemProperty -Path $regPath -Name 'FavoritesChanges' -ErrorAction SilentlyContinue
                    Remove-ItemProperty -Path $regPath -Name 'FavoritesVersion' -ErrorAction SilentlyContinue
                    Write-Host ""  Registry cleared""
                } catch {
                    Write-Host ""  Registry clear skipped: $_""
                }
                
                # Disable Copilot button
                Write-Host ""Disabling Copilot button...""
                $explorerPath = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced'
                if (-not (Test-Path $explorerPath)) {
                    New-Item -Path $explorerPath -Force | Out-Null
                }
                Set-ItemProperty -Path $explorerPath -Name 'ShowCopilotButton' -Value 0 -Type DWord -Force
                
                # Disable Task View button
                Write-Host ""Disabling Task View button...""
                Set-ItemProperty -Path $explorerPath -Name 'ShowTaskViewButton' -Value 0 -Type DWord -Force
                
                # Note: We don't restart Explorer here - that will be done after pinning new items
                Write-Host ""Unpinning complete!""
            ";

                // Each step catches and logs its own exceptions, so one failing setting does not
                // stop the rest of the deployment.
                await RunPowerShellScriptAsync(unpinScript, 15000, showOutput: false);
            }
            catch (Exception ex)
            {
                LogMessage($"    ✗ Taskbar configuration error: {ex.Message}", Color.Red);
            }
        }

        private async Task DisableStartupAppsAsync()
        {
            try
            {
                // The -like match is a case-insensitive substring match, so any Run value whose
                // name contains a listed word is removed. The break stops after the first match so
                // each entry is removed at most once. PowerShell's PS* metadata properties also
                // appear in the list, but none of them contains these names.
                string disableScript = @"
                # Disable common startup apps via registry
                $regPath = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run'
                if (Test-Path $regPath) {
                    $startupApps = @('Teams', 'Skype', 'Spotify', 'Discord', 'OneDrive')
                    $currentEntries = Get-ItemProperty -Path $regPath -ErrorAction SilentlyContinue
                    if ($currentEntries) {
                        $currentEntries.PSObject.Properties | ForEach-Object {
                            $propName = $_.Name
                            foreach ($app in $startupApps) {
                                if ($propName -like '*' + $app + '*') {
                                    Remove-ItemProperty -Path $regPath -Name $propName -ErrorAction SilentlyContinue
                                    break
                                }
                            }
                        }
                    }
                }
            ";

                await RunPowerShellScriptAsync(disableScript, 15000, showOutput: false);
            }
            catch (Exception ex)
            {
                LogMessage($"    ✗ Disable startup apps error: {ex.Message}", Color.Red);
            }
        }

        private async Task UninstallOneDriveAsync()
        {
            try
            {
                // Counting only the sleeps, the script waits at least 8 s (2 + 3 + 3) and at most
                // 14 s (2 + 3x2 + 3 + 3), not including the uninstaller's own run time. The
                // SysWOW64 copy is tried before System32.
                string uninstallScript = @"
                # Kill OneDrive process
                Write-Host ""Stopping OneDrive processes...""
                Get-Process -Name OneDrive -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue
                Start-Sleep -Seconds 2
                
                # Verify processes are terminated (retry up to 3 times)
                $retries = 0
                while ((Get-Process -Name OneDrive -ErrorAction SilentlyContinue) -and ($retries -lt 3)) {
                    Write-Host ""  OneDrive still running, waiting...""
                    Start-Sleep -Seconds 2
                    Get-Process -Name OneDrive -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue
                    $retries++
                }
                
                Write-Host ""  OneDrive processes terminated""
                Start-Sleep -Seconds 3

                # Uninstall OneDrive - try both locations
                $setup32 = ""$env:SystemRoot\System32\OneDriveSetup.exe""
                $setup64 = ""$env:SystemRoot\SysWOW64\OneDriveSetup.exe""
                
                Write-Host ""Checking for OneDrive setup at: $setup64""
                if (Test-Path $setup64) {
                    Write-Host ""Running OneDrive uninstall from SysWOW64...""
                    Start-Process -FilePath $setup64 -ArgumentList '/uninstall' -NoNewWindow -Wait -ErrorAction SilentlyContinue
                    Write-Host ""  OneDrive uninstall completed""
                }
                elseif (Test-Path $setup32) {
                    Write-Host ""Running OneDrive uninstall from System32...""
                    Start-Process -FilePath $setup32 -ArgumentList '/uninstall' -NoNewWindow -Wait -ErrorAction SilentlyContinue
                    Write-Host ""  OneDrive uninstall completed""
                } else {
                    Write-Host ""OneDrive setup not found (may already be uninstalled)""
                }
                
                # Wait for uninstall to complete
                Start-Sleep -Seconds 3

                # Remove OneDrive from File Explorer sidebar
                New-PSDrive -PSProvider Registry -Root HKEY_CLASSES_ROOT -Name HKCR -ErrorAction SilentlyContinue | Out-Null
                Remove-Item -Path 'HKCR:\CLSID\{018D5C66-4533-4307-9B53-224DE2ED1FE6}' -Recurse -Force -ErrorAction SilentlyContinue
                Remove-Item -Path 'HKCR:\Wow6432Node\CLSID\{018D5C66-4533-4307-9B53-224DE2ED1FE6}' -Recurse -Force -ErrorAction SilentlyContinue
                
                # Remove OneDrive folder from user profile
                $oneDriveFolder = Join-Path $env:USERPROFILE 'OneDrive'
                if (Test-Path $oneDriveFolder) {
                    Remove-Item -Path $oneDriveFolder -Recurse -Force -ErrorAction SilentlyContinue
                }
            ";

                await RunPowerShellScriptAsync(uninstallScript, 60000, showOutput: false);
            }
            catch (Exception ex)
            {
                LogMessage($"    ✗ OneDrive uninstall error: {ex.Message}", Color.Red);
            }
        }

        private async Task RemoveBloatwareAsync()
        {
            try
            {
                // Names go through Get-AppxPackage -Name and -like, both of which accept
                // wildcards, so 'Microsoft.Zune*' matches every Zune package. Provisioned copies
                // are removed as well so that new user profiles do not get them. The try inside
                // the loop lets a failure on one package continue with the next.
                string removeScript = @"
                # List of bloatware apps to remove
                $bloatware = @(
                    'Microsoft.XboxApp',
                    'Microsoft.Xbox.TCUI',
                    'Microsoft.XboxGamingOverlay',
                    'Microsoft.XboxGameOverlay',
                    'Microsoft.XboxIdentityProvider',
                    'Microsoft.XboxSpeechToTextOverlay',
                    'Microsoft.GamingApp',
                    'Microsoft.GamingServices',
                    'Microsoft.GetHelp',
                    'Microsoft.Getstarted',
                    'Microsoft.MicrosoftSolitaireCollection',
                    'Microsoft.People',
                    'Microsoft.WindowsFeedbackHub',
                    'Microsoft.YourPhone',
                    'Microsoft.MicrosoftOfficeHub',
                    'Microsoft.SkypeApp',
                    'Microsoft.Zune*',
                    'Microsoft.BingWeather',
                    'Microsoft.BingNews',
                    'Microsoft.Windows.Copilot'
                )

                foreach ($app in $bloatware) {
                    try {
                        # Remove for current user
                        Get-AppxPackage -Name $app | Remove-AppxPackage -ErrorAction SilentlyContinue
                        
                        # Remove provisioned package (prevents reinstall for new users)
                        Get-AppxProvisionedPackage -Online | Where-Object DisplayName -like $app | Remove-AppxProvisionedPackage -Online -ErrorAction SilentlyContinue
                    } catch {
                        # Silently continue if app not found
                    }
                }
                
                # Disable Copilot via registry
                try {
                    $regPath = 'HKCU:\Software\Policies\Microsoft\Windows\WindowsCopilot'
                    if (-not (Test-Path $regPath)) {
                        New-Item -Path $regPath -Force | Out-Null
                    }
                    Set-ItemProperty -Path $regPath -Name 'TurnOffWindowsCopilot' -Value 1 -Type DWord -Force
                } catch {
                    # Silently continue
                }
                
                # Disable Xbox Game Bar
                try {
                    Set-ItemProperty -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\GameDVR' -Name 'AppCaptureEnabled' -Value 0 -Type DWord -Force -ErrorAction SilentlyContinue
                    Set-ItemProperty -Path 'HKCU:\System\GameConfigStore' -Name 'GameDVR_Enabled' -Value 0 -Type DWord -Force -ErrorAction SilentlyContinue
                } catch {
                    # Silently continue
                }
            ";

                await RunPowerShellScriptAsync(removeScript, 120000, showOutput: false);
            }
            catch (Exception ex)
            {
                LogMessage($"    ✗ Bloatware removal error: {ex.Message}", Color.Red);
            }
        }

        private async Task PinChromeToTaskbarAsync()
        {
            try
            {
                string syspinPath = Path.Combine(Path.GetTempPath(), "syspin.exe");

                // Extract syspin.exe from resources if needed
                var assembly = Assembly.GetExecutingAssembly();
                // The first resource whose name ends in syspin.exe is used, so the manifest prefix
                // does not have to be known.
                var resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(r => r.EndsWith("syspin.exe"));

                if (resourceName != null)
                {
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream != null)
                        {
                            using (var fileStream = new FileStream(syspinPath, FileMode.Create, FileAccess.Write))
                            {
                                // FileMode.Create truncates an existing file, so each call writes
                                // a fresh copy of the embedded resource.
                                await stream.CopyToAsync(fileStream);
                            }
                        }
                    }
                }

                // Doubling single quotes keeps a temp path that contains an apostrophe valid
                // inside the '...' literal below.
                string syspinPathEscaped = syspinPath.Replace("'", "''");
                // ${{env:ProgramFiles(x86)}} becomes ${env:ProgramFiles(x86)}. The braces are
                // needed because the variable name contains parentheses.
                string pinScript = $@"
                $syspinPath = '{syspinPathEscaped}'
                
                if (-not (Test-Path $syspinPath)) {{
                    return
                }}
                
                # Find Chrome installation
                $chromePaths = @(
                    ""$env:ProgramFiles\Google\Chrome\Application\chrome.exe"",
                    ""${{env:ProgramFiles(x86)}}\Google\Chrome\Application\chrome.exe"",
                    ""$env:LOCALAPPDATA\Google\Chrome\Application\chrome.exe""
                )
                
                foreach ($chromePath in $chromePaths) {{
                    if (Test-Path $chromePath) {{
                        try {{
                            & $syspinPath $chromePath 'Pin to taskbar'
                        }} catch {{
                            # Ignore errors
                        }}
                        break
                    }}
                }}
            ";

                await RunPowerShellScriptAsync(pinScript, 15000, showOutput: false);
                LogMessage("    Chrome pinned to taskbar", Color.Green);
            }
            catch (Exception ex)
            {
                LogMessage($"    ✗ Chrome pin error: {ex.Message}", Color.Red);
            }
        }

        private async Task ConfigurePowerSettingsAsync()
        {
            try
            {
                // Only the plugged-in (AC) timeouts are changed, and the battery settings are left
                // as they are.
                string powerScript = @"
                # Set never sleep when plugged in
                powercfg /change monitor-timeout-ac 0
                powercfg /change standby-timeout-ac 0
                powercfg /change disk-timeout-ac 0
                powercfg /change hibernate-timeout-ac 0
            ";

                await RunPowerShellScriptAsync(powerScript, 15000, showOutput: false);
            }
            catch (Exception ex)
            {
                LogMessage($"    ✗ Power settings error: {ex.Message}", Color.Red);
            }
        }

        private async Task SetDarkThemeAsync()
        {
            try
            {
                string themeScript = @"
                # Set dark theme for apps and system
                if (-not (Test-Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize')) {
                    New-Item -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize' -Force | Out-Null
                }
                Set-ItemProperty -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize' -Name 'AppsUseLightTheme' -Value 0 -Type DWord -Force
                Set-ItemProperty -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize' -Name 'SystemUsesLightTheme' -Value 0 -Type DWord -Force
            ";

                await RunPowerShellScriptAsync(themeScript, 5000, showOutput: false);
            }
            catch (Exception ex)
            {
                LogMessage($"    ✗ Dark theme error: {ex.Message}", Color.Red);
            }
        }

        private async Task PinToTaskbarAsync()
        {
            try
            {
                string syspinPath = Path.Combine(Path.GetTempPath(), "syspin.exe");

                // Extract syspin.exe from resources if needed
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(r => r.EndsWith("syspin.exe"));

                if (resourceName != null)
                {
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream != null)
                        {
                            using (var fileStream = new FileStream(syspinPath, FileMode.Create, FileAccess.Write))
                            {
                                await stream.CopyToAsync(fileStream);
                            }
                        }
                    }
                }

                string syspinPathEscaped = syspinPath.Replace("'", "''");
                // This is the same extraction and escaping as PinChromeToTaskbarAsync, with File
                // Explorer pinned before Chrome.
                string pinScript = $@"
                $syspinPath = '{syspinPathEscaped}'
                
                if (-not (Test-Path $syspinPath)) {{
                    return
                }}
                
                # Pin File Explorer
                $explorerPath = 'C:\Windows\explorer.exe'
                try {{
                    & $syspinPath $explorerPath 'Pin to taskbar'
                }} catch {{
                    # Ignore errors
                }}
                
                # Pin Google Chrome (if installed)
                $chromePaths = @(
                    ""$env:ProgramFiles\Google\Chrome\Application\chrome.exe"",
                    ""${{env:ProgramFiles(x86)}}\Google\Chrome\Application\chrome.exe"",
                    ""$env:LOCALAPPDATA\Google\Chrome\Application\chrome.exe""
                )
                
                foreach ($chromePath in $chromePaths) {{
                    if (Test-Path $chromePath) {{
                        try {{
                            & $syspinPath $chromePath 'Pin to taskbar'
                        }} catch {{
                            # Ignore errors
                        }}
                        break
                    }}
                }}
            ";

                await RunPowerShellScriptAsync(pinScript, 15000, showOutput: false);
            }
            catch (Exception ex)
            {
                LogMessage($"    ✗ Pin to taskbar error: {ex.Message}", Color.Red);
            }
        }

        /// <summary>
        /// This step has no awaited work, and await Task.CompletedTask keeps the Task-returning
        /// signature used by the other steps.
        /// </summary>
        private async Task CreateArchiveFolderAsync()
        {
            try
            {
                string archivePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Archive");

                // CreateDirectory would not fail on an existing folder. The check exists only so
                // the "already exists" message can be logged.
                if (!Directory.Exists(archivePath))
                {
                    Directory.CreateDirectory(archivePath);
                }
                else
                {
                    LogMessage("    Archive folder already exists", Color.Gray);
                }

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                LogMessage($"    ✗ Archive folder error: {ex.Message}", Color.Red);
            }
        }

        private async Task CreateNetworkConnectionsShortcutAsync()
        {
            try
            {
                // Running control.exe with ncpa.cpl opens the Network Connections folder. The icon
                // is taken from index 0 of the same applet.
                string shortcutScript = @"
                # Create a shortcut to Network Connections on the desktop
                $WshShell = New-Object -ComObject WScript.Shell
                $desktopPath = [Environment]::GetFolderPath('Desktop')
                $shortcutPath = Join-Path $desktopPath 'Network Connections.lnk'
                
                $Shortcut = $WshShell.CreateShortcut($shortcutPath)
                $Shortcut.TargetPath = 'C:\Windows\System32\control.exe'
                $Shortcut.Arguments = 'ncpa.cpl'
                $Shortcut.Description = 'View Network Connections'
                $Shortcut.IconLocation = 'C:\Windows\System32\ncpa.cpl,0'
                $Shortcut.Save()
                
                Write-Output 'Network Connections shortcut created'
            ";

                await RunPowerShellScriptAsync(shortcutScript, 10000, showOutput: false);
            }
            catch (Exception ex)
            {
                LogMessage($"    ✗ Network shortcut error: {ex.Message}", Color.Red);
            }
        }

        /// <summary>
        /// Width and height must be positive, because the gradient brush constructor throws for an
        /// empty rectangle.
        /// </summary>
        private static void DrawWallpaperBackdrop(Graphics graphics, int width, int height, BackgroundStyle style, string backgroundImagePath)
        {
            var rect = new Rectangle(0, 0, width, height);

            switch (style)
            {
                case BackgroundStyle.DarkBlueGradient:
                    using (var brush = new Drawing2D.LinearGradientBrush(
                        rect,
                        Color.FromArgb(15, 32, 64),
                        Color.FromArgb(30, 64, 128),
                        Drawing2D.LinearGradientMode.ForwardDiagonal))
                    {
                        graphics.FillRectangle(brush, rect);
                    }
                    break;

                case BackgroundStyle.GraphiteGradient:
                    using (var brush = new Drawing2D.LinearGradientBrush(
                        rect,
                        Color.FromArgb(18, 18, 20),
                        Color.FromArgb(55, 58, 64),
                        Drawing2D.LinearGradientMode.ForwardDiagonal))
                    {
                        graphics.FillRectangle(brush, rect);
                    }
                    break;

                case BackgroundStyle.CustomImage:
                    // A missing path, a file that does not exist, and an image that fails to load
                    // all end in a plain black backdrop, so this method never throws for a bad
                    // custom image.
                    if (!string.IsNullOrEmpty(backgroundImagePath) && File.Exists(backgroundImagePath))
                    {
                        try
                        {
                            using (var bgImage = LoadImageFromFile(backgroundImagePath))
                            {
                                // Calculate scale to cover the entire area
                                float scale = Math.Max((float)width / bgImage.Width, (float)height / bgImage.Height);
                                // Scaling by the larger ratio covers the whole area and crops the
                                // overflow. For example, a 1000x1000 image on 1920x1080 gets scale
                                // max(1.92, 1.08) = 1.92, so it is drawn at 1920x1920 with y =
                                // (1080 - 1920) / 2 = -420, cutting 420 px from the top and the
                                // bottom.
                                int scaledBgWidth = (int)(bgImage.Width * scale);
                                int scaledBgHeight = (int)(bgImage.Height * scale);

                                // Center the background image
                                int x = (width - scaledBgWidth) / 2;
                                int y = (height - scaledBgHeight) / 2;

                                // The backdrop is cleared to black before drawing because
                                // truncating the scaled size to int can leave the image a pixel
                                // short of the edge, and images with transparency would otherwise
                                // show whatever the bitmap held.
                                graphics.Clear(Color.Black);
                                graphics.DrawImage(bgImage, x, y, scaledBgWidth, scaledBgHeight);
                            }
                        }
                        catch
                        {
                            graphics.Clear(Color.Black);
                        }
                    }
                    else
                    {
                        graphics.Clear(Color.Black);
                        return;
                    }
                    break;

                default:
                    graphics.Clear(Color.Black);
                    break;
            }
        }

        /// <summary>
        /// The backdrop is drawn first and the logo and name are painted over it. When computerName
        /// is null or empty, only the backdrop and logo are drawn.
        /// </summary>
        private void DrawWallpaperComposition(
            Graphics graphics,
            int width,
            int height,
            BackgroundStyle style,
            string backgroundImagePath,
            string computerName,
            string iconPath)
        {
            DrawWallpaperBackdrop(graphics, width, height, style, backgroundImagePath);

            // These fractions keep the layout the same at any resolution. On 1920x1080 they give
            // 38.4 px side padding, 79.92 px bottom padding and 19.968 px extra logo padding.
            const float sidePaddingPercent = 0.02f;        // 2% of width
            const float bottomPaddingPercent = 0.074f;     // 7.4% of height
            const float logoPaddingPercent = 0.0104f;      // 1.04% of width
            var sidePadding = width * sidePaddingPercent;
            var bottomPadding = height * bottomPaddingPercent;
            var logoPadding = width * logoPaddingPercent;
            int logoWidth = 0;
            int logoHeight = 0;
            float logoCenterY = 0f;

            var logo = GetLogoImage(iconPath);
            if (logo != null)
            {
                // The image returned by GetLogoImage is disposed here, so that call must hand back
                // an instance no one else keeps using.
                using (logo)
                {
                    // The logo is capped at 15% of the height and never enlarged, because the
                    // scale is limited to 1. On a 1080 px screen the cap is 162 px, so a 400x200
                    // logo gets scale 0.81 and becomes 324x162.
                    int maxLogoHeight = (int)(height * 0.15f);
                    float logoScale = Math.Min(1f, (float)maxLogoHeight / logo.Height);
                    logoWidth = (int)(logo.Width * logoScale);
                    logoHeight = (int)(logo.Height * logoScale);

                    float logoX = width - logoWidth - sidePadding - logoPadding;
                    // The vertical offset also uses sidePadding, which is width-based, on top of
                    // bottomPadding. On 1920x1080 with a 162 px logo this gives 1080 - 162 - 38.4
                    // - 79.92 = 799.68.
                    float logoY = height - logoHeight - sidePadding - bottomPadding;
                    logoCenterY = logoY + (logoHeight / 2f);

                    graphics.DrawImage(logo, logoX, logoY, logoWidth, logoHeight);
                }
            }

            if (string.IsNullOrEmpty(computerName))
            {
                return;
            }

            // The size is in pixels, so 1920 px width gives a 128.064 px font.
            float fontSizePercent = 0.0667f;  // 6.67% of width
            float fontSize = width * fontSizePercent;
            using (var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                var textSize = graphics.MeasureString(computerName, font);
                // When a logo was drawn, the name is centred vertically on it. The test is
                // logoHeight rather than logo != null, so a logo that scales down to zero height
                // falls back to the bottom-aligned position.
                float textY = logoHeight > 0
                    ? logoCenterY - (textSize.Height / 2f)
                    : height - textSize.Height - sidePadding - bottomPadding;

                using (var textBrush = new SolidBrush(Color.White))
                {
                    graphics.DrawString(computerName, font, textBrush, sidePadding, textY);
                }
            }
        }

        private async Task CreateCustomWallpaperAsync(string computerName, string iconPath, BackgroundStyle style, string backgroundImagePath)
        {
            try
            {
                string picturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                // SetLockScreenImageAsync reads this same file, so it must run after this method,
                // and both must keep the same name.
                string wallpaperPath = Path.Combine(picturesPath, "custom_wallpaper.png");

                // Rendering runs off the UI thread. The awaits return to the form's context, so
                // the LogMessage calls after this point run on the UI thread.
                await Task.Run(() =>
                {
                    // Detect actual screen resolution
                    int screenWidth = WinForms.Screen.PrimaryScreen?.Bounds.Width ?? 1920;
                    // This falls back to 1920x1080 only when there is no primary screen.
                    int screenHeight = WinForms.Screen.PrimaryScreen?.Bounds.Height ?? 1080;

                    using (var wallpaper = new Bitmap(screenWidth, screenHeight))
                    using (var graphics = Graphics.FromImage(wallpaper))
                    {
                        graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                        DrawWallpaperComposition(graphics, screenWidth, screenHeight, style, backgroundImagePath, computerName, iconPath);
                        wallpaper.Save(wallpaperPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                });

                // The inner try keeps a registry or SystemParametersInfo failure separate from a
                // rendering failure, and the saved PNG remains usable by the lock screen step
                // either way.
                LogMessage($"    • Wallpaper image created: {wallpaperPath}", Color.Gray);

                // Set via registry and SystemParametersInfo
                try
                {
                    // Passing a string without a kind makes Registry.SetValue store REG_SZ.
                    Registry.SetValue(
                        @"HKEY_CURRENT_USER\Control Panel\Desktop",
                        "Wallpaper",
                        wallpaperPath);

                    Registry.SetValue(
                        @"HKEY_CURRENT_USER\Control Panel\Desktop",
                        "WallpaperStyle",
                        "10",
                        RegistryValueKind.String);

                    Registry.SetValue(
                        @"HKEY_CURRENT_USER\Control Panel\Desktop",
                        "TileWallpaper",
                        "0",
                        RegistryValueKind.String);

                    SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, wallpaperPath, 3);
                    LogMessage($"    ✓ Wallpaper set: {computerName}", Color.Green);
                }
                catch (Exception ex)
                {
                    LogMessage($"    ✗ Failed to apply wallpaper: {ex.Message}", Color.Red);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"    ✗ Wallpaper error: {ex.Message}", Color.Red);
            }
        }

        private async Task SetLockScreenImageAsync()
        {
            try
            {
                // Get the wallpaper image path
                string wallpaperPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                    "custom_wallpaper.png");

                // The lock screen reuses the wallpaper image rather than rendering its own, so a
                // missing file ends the step with a warning instead of an error.
                if (!File.Exists(wallpaperPath))
                {
                    LogMessage("    ⚠ Lock screen not set: custom_wallpaper.png not found", Color.Yellow);
                    return;
                }

                // Copy image to the SystemData folder as LockScreen.jpg
                string lockScreenPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"Microsoft\Windows\SystemData\LockScreen.jpg");

                // This path is built from a fixed subfolder, so it always has a directory part.
                string lockScreenDir = Path.GetDirectoryName(lockScreenPath)!;
                if (!Directory.Exists(lockScreenDir))
                {
                    Directory.CreateDirectory(lockScreenDir);
                }

                File.Copy(wallpaperPath, lockScreenPath, overwrite: true);

                // Use PowerShell to set lock screen via registry
                string pathEscaped = lockScreenPath.Replace("'", "''");
                // In this interpolated verbatim string, {{ and }} produce PowerShell braces, and
                // only {pathEscaped} is substituted from C#.
                string setLockScreenScript = $@"
                # Set personalization lock screen image registry keys
                $personalizationPath = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Lock Screen'
                if (-not (Test-Path $personalizationPath)) {{
                    New-Item -Path $personalizationPath -Force | Out-Null
                }}
                
                # Set lock screen image path
                Set-ItemProperty -Path $personalizationPath -Name 'BackgroundImagePath' -Value '{pathEscaped}' -Force
                
                # Disable Windows Spotlight on lock screen
                $contentDeliveryPath = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager'
                if (-not (Test-Path $contentDeliveryPath)) {{
                    New-Item -Path $contentDeliveryPath -Force | Out-Null
                }}
                Set-ItemProperty -Path $contentDeliveryPath -Name 'RotatingLockScreenEnabled' -Value 0 -Type DWord -Force
                Set-ItemProperty -Path $contentDeliveryPath -Name 'RotatingLockScreenOverlayEnabled' -Value 0 -Type DWord -Force
                
                Write-Host 'Lock screen image configured'
            ";

                await RunPowerShellScriptAsync(setLockScreenScript, 5000, showOutput: false);
                LogMessage("    ✓ Lock screen image set", Color.Green);
            }
            catch (Exception ex)
            {
                LogMessage($"    ⚠ Could not set lock screen: {ex.Message}", Color.Yellow);
            }
        }
    }
}
