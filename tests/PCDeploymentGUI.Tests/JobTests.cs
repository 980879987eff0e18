using System.IO.Compression;
using Microsoft.Win32;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Color = System.Drawing.Color;
using WinForms = System.Windows.Forms;

namespace PCDeploymentGUI.Tests
{
    /// <summary>One test for each job of the program, through MainForm as Program.Main starts it.</summary>
    public class JobTests : Harness
    {
        /// <summary>
        /// Detection "none" means nothing counts as installed, so each checked app is installed.
        /// </summary>
        private static PackageInfo App(string name, string category, string method = "direct_download", string detection = "none") =>
            new() { Id = name, Name = name, Category = category, InstallMethod = method, DetectionMethod = detection };

        /// <summary>
        /// App nodes sit one level under the category nodes. StartsWith also matches names shown
        /// with a version, and Single fails on duplicates.
        /// </summary>
        private static WinForms.TreeNode AppNode(MainForm form, string name) =>
            Field<WinForms.TreeView>(form, "treeApplications").Nodes.Cast<WinForms.TreeNode>()
                .SelectMany(c => c.Nodes.Cast<WinForms.TreeNode>()).Single(n => n.Text.StartsWith(name));

        [Fact]
        public void Start_FillsTheTreeByCategoryInTheOrderServed()
        {
            // Categories appear in the order first served, and apps keep their order within a
            // category. Firefox follows Chrome under Browsers, and 7-Zip forms Utilities.
            CatalogServer.Rows.AddRange(new[] { App("Chrome", "Browsers"), App("7-Zip", "Utilities"), App("Firefox", "Browsers") });
            CatalogServer.Rows[2].Version = "130.0";

            var tree = Field<WinForms.TreeView>(OpenMainForm(), "treeApplications");

            Assert.Equal(new[] { "Browsers", "Utilities" }, tree.Nodes.Cast<WinForms.TreeNode>().Select(n => n.Text));
            Assert.All(tree.Nodes.Cast<WinForms.TreeNode>(), n => Assert.Equal("category", n.Tag));
            var browsers = tree.Nodes[0].Nodes.Cast<WinForms.TreeNode>().ToList();
            Assert.Equal(new[] { "Chrome", "Firefox 130.0" }, browsers.Select(n => n.Text));
            Assert.Equal("130.0", Assert.IsType<PackageInfo>(browsers[1].Tag).Version);
        }

        [Fact]
        public void NetworkGating_DeployNeedsANetworkAndASelection()
        {
            CatalogServer.Rows.Add(App("Chrome", "Browsers"));
            var form = OpenMainForm();
            var deploy = Field<WinForms.Button>(form, "btnInstall");
            var status = Field<WinForms.Label>(form, "lblStatus");
            Assert.False(deploy.Enabled);
            Assert.Equal("Select applications to deploy", status.Text);

            AppNode(form, "Chrome").Checked = true;
            Assert.True(deploy.Enabled);

            // Setting the field alone updates nothing, so the button state is recomputed by hand.
            SetField(form, "isNetworkAvailable", false);
            Call(form, "UpdateDeployButtonState");
            Assert.False(deploy.Enabled);
            Assert.Equal("Network connection required", status.Text);
        }

        [Fact]
        public void ChoosingApps_AClickOnTheCheckboxAreaTicksTheApp()
        {
            CatalogServer.Rows.Add(App("Chrome", "Browsers"));
            var form = OpenMainForm();
            var tree = Field<WinForms.TreeView>(form, "treeApplications");
            var chrome = AppNode(form, "Chrome");

            // A click at x 120 is outside the checkbox area and must not tick. The click at x 25
            // is inside it.
            Call(tree, "OnNodeMouseClick", new WinForms.TreeNodeMouseClickEventArgs(chrome, WinForms.MouseButtons.Left, 1, 120, 5));
            Assert.False(chrome.Checked);
            Call(tree, "OnNodeMouseClick", new WinForms.TreeNodeMouseClickEventArgs(chrome, WinForms.MouseButtons.Left, 1, 25, 5));
            Assert.True(chrome.Checked);
            Assert.True(Field<WinForms.Button>(form, "btnInstall").Enabled);

            tree.Nodes[0].Collapse();
            Assert.False(tree.Nodes[0].IsExpanded);
        }

        [Fact]
        public void Standardization_MasterCheckboxStepsAndArrow()
        {
            var form = OpenMainForm();
            var master = Field<WinForms.CheckBox>(form, "chkPCStandardization");
            var steps = new[] { "chkStdDarkTheme", "chkStdTaskbar", "chkStdPowerSettings", "chkStdBloatware", "chkStdOneDrive", "chkStdDesktopCleanup" }
                .Select(name => Field<WinForms.CheckBox>(form, name)).ToList();
            var body = Field<WinForms.Panel>(form, "pnlStandardizationBody");
            var arrow = Field<WinForms.Label>(form, "arrowStandardization");
            var backgroundHeader = Field<WinForms.CheckBox>(form, "chkUpdateBackground");
            // Taken while the body is collapsed, to compare once it collapses again.
            int collapsedTop = backgroundHeader.Top;

            Call(master, "OnClick", EventArgs.Empty);
            Assert.All(steps, s => Assert.True(s.Checked));
            Assert.Equal(WinForms.CheckState.Checked, master.CheckState);
            Assert.True(body.Visible);
            Assert.Equal("▼", arrow.Text);
            // When the body expands, the background section moves below it.
            Assert.True(backgroundHeader.Top >= body.Bottom);
            Assert.IsType<WinForms.Label>(steps[0].Tag);

            // Clearing one step leaves the master Indeterminate. A click from there ticks all
            // steps, and the next click clears them.
            steps[2].Checked = false;
            Assert.Equal(WinForms.CheckState.Indeterminate, master.CheckState);
            Call(master, "OnClick", EventArgs.Empty);
            Assert.All(steps, s => Assert.True(s.Checked));
            Call(master, "OnClick", EventArgs.Empty);
            Assert.All(steps, s => Assert.False(s.Checked));
            Assert.Equal(WinForms.CheckState.Unchecked, master.CheckState);
            Assert.False(Field<WinForms.Button>(form, "btnInstall").Enabled);

            Call(arrow, "OnClick", EventArgs.Empty);
            Assert.False(body.Visible);
            Assert.Equal("▶", arrow.Text);
            Assert.Equal(collapsedTop, backgroundHeader.Top);
        }

        [Fact]
        public void Background_ThumbnailsFollowNameLogoAndCustomImage()
        {
            var form = OpenMainForm();
            var thumbnails = Field<WinForms.PictureBox[]>(form, "bgThumbnails");
            var captions = Field<WinForms.Label[]>(form, "bgThumbnailCaptions");
            var backgroundPath = Field<WinForms.TextBox>(form, "txtBackgroundPath");
            var custom = thumbnails[3];

            // With no image chosen, clicking the custom thumbnail opens the file dialog. Answered
            // No, it leaves the caption unselected.
            backgroundPath.Text = "";
            Call(custom, "OnClick", EventArgs.Empty);
            Assert.Contains(DialogsSeen, d => d.StartsWith("Select Background Image"));
            Assert.False(captions[3].Font.Bold);

            var logoPath = Path.Combine(StubsLog, "logo.png");
            using (var logo = new SixLabors.ImageSharp.Image<Rgba32>(16, 16, new Rgba32(0, 255, 0)))
                logo.SaveAsPng(logoPath);
            var imagePath = Path.Combine(StubsLog, "custom.webp");
            // Lossless, so the exact red survives for the pixel comparison below.
            using (var image = new SixLabors.ImageSharp.Image<Rgba32>(64, 36, new Rgba32(255, 0, 0)))
                image.SaveAsWebp(imagePath, new SixLabors.ImageSharp.Formats.Webp.WebpEncoder { FileFormat = SixLabors.ImageSharp.Formats.Webp.WebpFileFormatType.Lossless });
            var before = thumbnails[0].Image;
            Field<WinForms.TextBox>(form, "txtIconPath").Text = logoPath;
            backgroundPath.Text = imagePath;
            Call(custom, "OnClick", EventArgs.Empty);

            Assert.NotSame(before, thumbnails[0].Image);
            Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), ((Bitmap)thumbnails[0].Image).GetPixel(119, 59).ToArgb());
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), ((Bitmap)custom.Image).GetPixel(30, 20).ToArgb());
            Assert.True(captions[3].Font.Bold);
            Assert.False(captions[0].Font.Bold);
            Assert.Equal(Color.FromArgb(0, 120, 212).ToArgb(), captions[3].ForeColor.ToArgb());

            // Selecting another thumbnail moves the bold caption away from the custom one.
            Call(thumbnails[1], "OnClick", EventArgs.Empty);
            Assert.True(captions[1].Font.Bold);
            Assert.False(captions[3].Font.Bold);
        }

        [Fact]
        public void DeployStandardization_RunsEachStepsScriptAndActsOnTheDesktop()
        {
            Directory.CreateDirectory(Desktop);
            File.WriteAllText(Path.Combine(Desktop, "Old Shortcut.lnk"), "");
            // Removed first, so that its existence afterwards proves this run created it.
            if (Directory.Exists(Path.Combine(Desktop, "Archive"))) Directory.Delete(Path.Combine(Desktop, "Archive"), true);
            var form = OpenMainForm();
            Call(Field<WinForms.CheckBox>(form, "chkPCStandardization"), "OnClick", EventArgs.Empty);

            var (log, summary, _) = Deploy(form);

            // One marker per standardization step. Each must appear in some script that was run.
            foreach (var marker in new[] { "AppsUseLightTheme", "TaskbarAl", "powercfg", "Remove-AppxPackage", "OneDriveSetup.exe", "Network Connections.lnk" })
                Assert.Contains(KeptScripts, script => script.Contains(marker));
            Assert.True(Directory.Exists(Path.Combine(Desktop, "Archive")));
            Assert.False(File.Exists(Path.Combine(Desktop, "Old Shortcut.lnk")));
            Assert.Contains("✓ Removed 1 desktop shortcut(s)", log);
            Assert.Contains("PC Standardization - Completed successfully", summary);
        }

        [Fact]
        public void DeployBackground_WritesAndAppliesTheWallpaper()
        {
            var wallpaper = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "custom_wallpaper.png");
            // Deleted so the checks below prove this deployment wrote the file.
            File.Delete(wallpaper);
            var form = OpenMainForm();
            Field<WinForms.TextBox>(form, "txtComputerName").Text = "PC-TEST-07";
            Field<WinForms.CheckBox>(form, "chkUpdateBackground").Checked = true;

            var (log, _, _) = Deploy(form);

            using (var image = new Bitmap(wallpaper))
                Assert.Equal(WinForms.Screen.PrimaryScreen!.Bounds.Size, image.Size);
            Assert.Equal(wallpaper, Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Desktop", "Wallpaper", null));
            Assert.Contains($"action=0x0014 param=0 path={wallpaper}", File.ReadAllText(Path.Combine(StubsLog, "user32.log")));
            Assert.Contains("✓ Wallpaper set: PC-TEST-07", log);
            Assert.Contains("✓ Lock screen image set", log);
            var lockScreen = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows\SystemData\LockScreen.jpg");
            Assert.Contains(KeptScripts, script => script.Contains($"-Name 'BackgroundImagePath' -Value '{lockScreen}'"));
            Assert.Contains(KeptScripts, script => script.Contains("AccountPicture"));
        }

        [Fact]
        public void DeployApplications_InstallsEachMethodAndShowsTheRealOutcomes()
        {
            // Test.Missing is not in the catalog, so its install fails. Test.Alpha and
            // Test.Companion install.
            WingetCatalog("Test.Alpha 1.0\nTest.Companion 2.0\n");
            using (var uninstall = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DeltaSuite"))
                uninstall.SetValue("DisplayName", "Delta Suite 2.0");
            var zip = new MemoryStream();
            // The stream is left open so ToArray still works after the archive is disposed and its
            // entries are written.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("tools/readme.txt").Open()))
                writer.Write("support tools");

            var alpha = App("Alpha", "Tools", "winget", "winget");
            alpha.WingetId = "Test.Alpha";
            var beta = App("Beta", "Tools");
            beta.DownloadUrl = CatalogServer.File("beta-setup.msi", new byte[] { 1 });
            beta.InstallArgs = "/qn";
            beta.AlsoInstallWingetId = "Test.Companion";
            var gamma = App("Gamma", "Tools", "extract_to_desktop");
            gamma.DownloadUrl = CatalogServer.File("gamma.zip", zip.ToArray());
            var delta = App("Delta", "Tools", "winget", "registry_name");
            // Lower case on purpose: the registry match ignores case.
            delta.DetectionValue = "delta suite";
            var missing = App("Missing", "Tools", "winget", "winget");
            missing.WingetId = "Test.Missing";
            CatalogServer.Rows.AddRange(new[] { alpha, beta, gamma, delta, missing });
            var form = OpenMainForm();
            foreach (var row in CatalogServer.Rows)
                AppNode(form, row.Name).Checked = true;

            var (log, summary, _) = Deploy(form);

            Assert.Contains("Alpha - Installed successfully", summary);
            Assert.Contains("Beta - Installed successfully", summary);
            Assert.Contains("Gamma - Installed successfully", summary);
            Assert.Contains("Delta - Already installed", summary);
            Assert.Contains("Missing - Winget installation failed", summary);
            Assert.Contains("winget install --id Test.Alpha --exact --silent", StubCalls);
            Assert.Contains("winget install --id Test.Companion", StubCalls);
            // The hash override setting is switched on and off around the installs, but it is
            // never passed as an install flag.
            Assert.DoesNotContain("--ignore-security-hash", StubCalls);
            Assert.Contains("beta-setup.msi /qn", StubCalls);
            Assert.Equal("support tools", File.ReadAllText(Path.Combine(Desktop, "Gamma", "tools", "readme.txt")));
            Assert.Contains("winget settings --enable InstallerHashOverride", StubCalls);
            Assert.Contains("winget settings --disable InstallerHashOverride", StubCalls);
            Assert.Contains("Applications installed: 4", log);
            Assert.Contains("Applications failed: 1", log);
            // The restart dialog is answered No, so no shutdown command may be issued.
            Assert.Contains(DialogsSeen, d => d.StartsWith("Restart Computer?"));
            Assert.DoesNotContain("shutdown", StubCalls);
        }

        [Fact]
        public void StartOver_EndsTheSettleWaitAndClearsTheSelectionView()
        {
            CatalogServer.Rows.Add(App("Chrome", "Browsers"));
            var form = OpenMainForm();
            AppNode(form, "Chrome").Checked = true;
            Field<WinForms.CheckBox>(form, "chkStdPowerSettings").Checked = true;
            Field<WinForms.CheckBox>(form, "chkUpdateBackground").Checked = true;

            var (_, _, took) = Deploy(form);

            // Start Over has to end the settle wait early. Otherwise the deployment would take
            // longer than this.
            Assert.True(took < TimeSpan.FromSeconds(40));
            Assert.False(AppNode(form, "Chrome").Checked);
            Assert.False(Field<WinForms.CheckBox>(form, "chkStdPowerSettings").Checked);
            Assert.False(Field<WinForms.CheckBox>(form, "chkUpdateBackground").Checked);
            Assert.False(Field<WinForms.Panel>(form, "pnlStandardizationBody").Visible);
            Assert.False(Field<WinForms.Panel>(form, "pnlBackgroundBody").Visible);
            Assert.False(Field<WinForms.Panel>(form, "pnlSummary").Visible);
            Assert.True(Field<WinForms.Panel>(form, "pnlSections").Visible);
            Assert.Equal("", Field<WinForms.RichTextBox>(form, "txtLog").Text);
            Assert.Equal("", Field<WinForms.RichTextBox>(form, "txtSummary").Text);
            Assert.False(Field<WinForms.Button>(form, "btnInstall").Enabled);
        }

        [Fact]
        public void InfoButton_OpensTheContactAndAboutDialog()
        {
            var form = OpenMainForm();
            // The info button is found by its single-letter text.
            var info = form.Controls.OfType<WinForms.Button>().Single(b => b.Text == "i");

            info.PerformClick();

            var dialog = Assert.Single(DialogsSeen);
            Assert.StartsWith("Contact & About: PC Deployment Toolkit", dialog);
            Assert.Contains($"Version {typeof(MainForm).Assembly.GetName().Version}", dialog);
        }
    }
}
