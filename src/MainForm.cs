using System.Drawing.Drawing2D;
using System.Net.NetworkInformation;
using System.Reflection;
using Task = System.Threading.Tasks.Task;
using WinForms = System.Windows.Forms;
using SixLaborsImage = SixLabors.ImageSharp.Image;

namespace PCDeploymentGUI
{
    public partial class MainForm : WinForms.Form
    {
        /// <summary>
        /// These fields are all assigned in InitializeComponent, which the constructor calls first.
        /// </summary>
        private WinForms.Label lblTitle = null!, lblInstructions = null!, lblSummaryTitle = null!, arrowStandardization = null!, arrowBackground = null!,
            lblComputerName = null!, lblIconPath = null!, lblBackgroundStyle = null!, lblBackgroundPath = null!, separator = null!, lblStatus = null!, lblLog = null!;
        private WinForms.Panel pnlSummary = null!, pnlSections = null!, pnlStandardizationBody = null!, pnlBackgroundBody = null!;
        private WinForms.RichTextBox txtSummary = null!, txtLog = null!;
        private WinForms.TreeView treeApplications = null!;
        private WinForms.CheckBox chkPCStandardization = null!, chkStdDarkTheme = null!, chkStdTaskbar = null!, chkStdPowerSettings = null!,
            chkStdBloatware = null!, chkStdOneDrive = null!, chkStdDesktopCleanup = null!, chkUpdateBackground = null!;
        private WinForms.TextBox txtComputerName = null!, txtIconPath = null!, txtBackgroundPath = null!;
        private WinForms.Button btnBrowseIcon = null!, btnBrowseBackground = null!, btnInstall = null!, btnStartOver = null!;
        private WinForms.PictureBox[] bgThumbnails = null!;
        private WinForms.Label[] bgThumbnailCaptions = null!;
        private WinForms.ProgressBar progressBar = null!;

        private bool standardizationExpanded, backgroundExpanded, isDeploying, isNetworkAvailable;
        private BackgroundStyle selectedBackgroundStyle = BackgroundStyle.SolidBlack;
        private System.Windows.Forms.Timer? statusMessageTimer;
        private int currentMessageIndex;
        private readonly string[] friendlyMessages =
        {
            "Setting up your PC...",
            "Installing your applications...",
            "Applying your settings...",
            "Hang tight, this can take a few minutes...",
            "Almost there..."
        };
        private readonly List<DeploymentTask> deploymentTasks = new();
        private CancellationTokenSource? autoClickerCancellation, settleCancellation;
        private Task? autoClickerTask;

        public MainForm()
        {
            InitializeComponent();

            this.Load += async (s, e) =>
            {
                // A missing setting becomes an empty string instead of null.
                var packageIndex = new PackageIndexService(
                    System.Configuration.ConfigurationManager.AppSettings["SupabaseUrl"] ?? "",
                    System.Configuration.ConfigurationManager.AppSettings["SupabaseKey"] ?? "");
                foreach (var package in await packageIndex.GetPackagesAsync())
                {
                    // A category node is created the first time a package names it. Later packages
                    // join the existing node.
                    var categoryNode = treeApplications.Nodes.Cast<WinForms.TreeNode>().FirstOrDefault(n => n.Text == package.Category)
                        ?? treeApplications.Nodes.Add(package.Category);
                    // The "category" tag is what the draw, click and expand handlers test to tell
                    // categories from apps.
                    categoryNode.Tag = "category";
                    categoryNode.Nodes.Add(new WinForms.TreeNode(package.DisplayName) { Tag = package });
                    categoryNode.Expand();
                }
                await CheckNetworkConnectionAsync();
            };

            NetworkAvailabilityChangedEventHandler onNetworkChange = async (s, e) =>
            {
                if (isDeploying && !e.IsAvailable)
                    ShowNetworkWarning("Network connection lost during deployment");
                await CheckNetworkConnectionAsync();
            };
            NetworkChange.NetworkAvailabilityChanged += onNetworkChange;
            // NetworkChange is a static event, so the handler must be removed or it would keep
            // this form reachable after closing.
            this.FormClosed += (s, e) => NetworkChange.NetworkAvailabilityChanged -= onNetworkChange;
        }

        private void InitializeComponent()
        {
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = WinForms.AutoScaleMode.Font;
            this.Font = new Font("Segoe UI", 9F);
            this.Text = "PC Deployment Toolkit";
            this.ClientSize = new Size(690, 910);
            this.StartPosition = WinForms.FormStartPosition.CenterScreen;
            this.FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            // Set application icon
            try
            {
                // Try to find any manifest resource ending with AppIcon.ico
                Assembly asm = Assembly.GetExecutingAssembly();
                string? iconResourceName = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("AppIcon.ico"));
                if (iconResourceName != null)
                {
                    Stream? iconStream = asm.GetManifestResourceStream(iconResourceName);
                    if (iconStream != null)
                    {
                        this.Icon = new System.Drawing.Icon(iconStream);
                    }
                }
            }
            catch (Exception)
            {
                // Last resort fallback
                try { this.Icon = System.Drawing.SystemIcons.Application; } catch { }
            }

            // Title
            lblTitle = new WinForms.Label
            {
                Text = "PC Deployment Toolkit",
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                Location = new Point(20, 20),
                Size = new Size(400, 35),
                ForeColor = Color.FromArgb(0, 120, 212)
            };
            this.Controls.Add(lblTitle);

            // Info (contact & about) button — top-right
            var infoBtn = CreateInfoIconButton(new Point(642, 24), 28);
            infoBtn.Click += (_, _) =>
            {
                using var dlg = new ContactInfoDialog();
                dlg.ShowDialog(this);
            };
            this.Controls.Add(infoBtn);

            // Instructions
            lblInstructions = new WinForms.Label
            {
                Text = "Select applications to install:",
                Font = new Font("Segoe UI", 10F),
                Location = new Point(20, 65),
                Size = new Size(300, 25),
                AutoSize = false
            };
            this.Controls.Add(lblInstructions);

            // Summary panel (modern dashboard-style)
            pnlSummary = new WinForms.Panel
            {
                Location = new Point(20, 65),
                Size = new Size(650, 475),
                BorderStyle = WinForms.BorderStyle.FixedSingle,
                BackColor = Color.White,
                Visible = false
            };
            
            lblSummaryTitle = new WinForms.Label
            {
                Text = "Deployment Progress",
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                Location = new Point(10, 10),
                Size = new Size(630, 40),
                ForeColor = Color.FromArgb(0, 120, 212)
            };
            pnlSummary.Controls.Add(lblSummaryTitle);
            
            txtSummary = new WinForms.RichTextBox
            {
                Location = new Point(10, 55),
                Size = new Size(630, 410),
                ReadOnly = true,
                BorderStyle = WinForms.BorderStyle.None,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 10F)
            };
            pnlSummary.Controls.Add(txtSummary);
            
            this.Controls.Add(pnlSummary);

            // TreeView for application selection (top)
            treeApplications = new WinForms.TreeView
            {
                Location = new Point(35, 95),
                Size = new Size(620, 450),
                CheckBoxes = true,
                Font = new Font("Segoe UI", 9.75F),
                ItemHeight = 24,
                DrawMode = WinForms.TreeViewDrawMode.OwnerDrawAll,
                ShowPlusMinus = true,
                ShowLines = true
            };
            // Custom drawing for collapsed triangle indicator
            treeApplications.DrawNode += (s, e) =>
            {
                if (e.Node == null) return;
                e.Graphics.FillRectangle(e.Node.IsSelected ? SystemBrushes.Highlight : Brushes.White, e.Bounds);
                bool isCategory = e.Node.Tag?.ToString() == "category";
                int indent = e.Node.Level * 20;
                int textX = indent + 3;
                if (!isCategory)
                {
                    textX += 20;
                    // Draw classic checkbox for app nodes
                    if (e.Node.Parent != null)
                    {
                        var state = e.Node.Checked ? WinForms.VisualStyles.CheckBoxState.CheckedNormal : WinForms.VisualStyles.CheckBoxState.UncheckedNormal;
                        WinForms.CheckBoxRenderer.DrawCheckBox(e.Graphics, new Point(indent + 2, e.Bounds.Top + (e.Bounds.Height - 13) / 2), state);
                    }
                }
                if (isCategory)
                {
                    var arrow = e.Node.IsExpanded ? "▼" : "▶";
                    using var arrowFont = new Font("Segoe UI", 8F);
                    var arrowSize = WinForms.TextRenderer.MeasureText(arrow, arrowFont);
                    WinForms.TextRenderer.DrawText(e.Graphics, arrow, arrowFont, new Point(indent, e.Bounds.Top + (e.Bounds.Height - arrowSize.Height) / 2), Color.Gray);
                    textX += 15;
                }
                var textColor = e.Node.IsSelected ? SystemColors.HighlightText : SystemColors.ControlText;
                var textFont = isCategory ? new Font("Segoe UI", 9.75F, FontStyle.Bold) : new Font("Segoe UI", 9.75F);
                try
                {
                    var textSize = WinForms.TextRenderer.MeasureText(e.Node.Text, textFont);
                    WinForms.TextRenderer.DrawText(e.Graphics, e.Node.Text, textFont, new Point(textX, e.Bounds.Top + (e.Bounds.Height - textSize.Height) / 2), textColor, WinForms.TextFormatFlags.NoPrefix);
                }
                finally { textFont?.Dispose(); }
            };
            
            // Handle single-click on the checkbox area to check/uncheck app nodes
            treeApplications.NodeMouseClick += (s, e) =>
            {
                if (e.Node == null) return;
                bool isCategory = e.Node.Tag?.ToString() == "category";
                int indent = e.Node.Level * 20;
                // A click within the checkbox area of an app node toggles its checkbox
                if (!isCategory && e.X >= indent && e.X <= indent + 20)
                {
                    e.Node.Checked = !e.Node.Checked;
                }
            };
            treeApplications.AfterCheck += (s, e) =>
            {
                UpdateDeployButtonState();
            };
            // Only category nodes can be expanded or collapsed
            treeApplications.BeforeCollapse += (s, e) =>
            {
                if (e.Node?.Tag?.ToString() != "category")
                    e.Cancel = true;
            };
            treeApplications.BeforeExpand += (s, e) =>
            {
                if (e.Node?.Tag?.ToString() != "category")
                    e.Cancel = true;
            };
            this.Controls.Add(treeApplications);

            // Scrollable panel for all collapsible option sections
            pnlSections = new WinForms.Panel
            {
                Location = new Point(0, 553),
                Size = new Size(690, 294),
                AutoScroll = true
            };
            this.Controls.Add(pnlSections);

            // --- PC Standardization section ---
            arrowStandardization = new WinForms.Label
            {
                Text = "▶",
                Font = new Font("Segoe UI", 9F),
                Size = new Size(20, 20),
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = WinForms.Cursors.Hand
            };
            arrowStandardization.Click += (s, e) => ToggleSection(ref standardizationExpanded);
            pnlSections.Controls.Add(arrowStandardization);

            chkPCStandardization = new WinForms.CheckBox
            {
                Text = "PC Standardization (Taskbar, Theme, Power Settings, Bloatware Removal)",
                Font = new Font("Segoe UI", 10F),
                Size = new Size(600, 28),
                Checked = false,
                AutoSize = false,
                ThreeState = true,
                AutoCheck = false
            };
            chkPCStandardization.Click += ChkPCStandardization_Click;
            pnlSections.Controls.Add(chkPCStandardization);

            pnlStandardizationBody = new WinForms.Panel { Size = new Size(645, 210), Visible = false };

            chkStdDarkTheme = CreateStandardizationToggle("Dark Theme", "Enable Windows dark mode.", 6);
            chkStdTaskbar = CreateStandardizationToggle("Taskbar Setup", "Unpin defaults, align left, hide widgets, pin standard apps.", 40);
            chkStdPowerSettings = CreateStandardizationToggle("Power Settings", "Apply standard power and sleep configuration.", 74);
            chkStdBloatware = CreateStandardizationToggle("Remove Bloatware", "Uninstall preinstalled bloatware apps.", 108);
            chkStdOneDrive = CreateStandardizationToggle("Uninstall OneDrive", "Remove OneDrive from the machine.", 142);
            chkStdDesktopCleanup = CreateStandardizationToggle("Desktop Cleanup & Folders", "Clean shortcuts, create folders, disable startup apps.", 176);

            pnlStandardizationBody.Controls.Add(chkStdDarkTheme);
            pnlStandardizationBody.Controls.Add(chkStdTaskbar);
            pnlStandardizationBody.Controls.Add(chkStdPowerSettings);
            pnlStandardizationBody.Controls.Add(chkStdBloatware);
            pnlStandardizationBody.Controls.Add(chkStdOneDrive);
            pnlStandardizationBody.Controls.Add(chkStdDesktopCleanup);

            foreach (var cb in StandardizationToggles())
            {
                if (cb.Tag is WinForms.Label subLbl)
                    pnlStandardizationBody.Controls.Add(subLbl);
            }
            pnlSections.Controls.Add(pnlStandardizationBody);

            // --- Update Background section ---
            arrowBackground = new WinForms.Label
            {
                Text = "▶",
                Font = new Font("Segoe UI", 9F),
                Size = new Size(20, 20),
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = WinForms.Cursors.Hand
            };
            arrowBackground.Click += (s, e) => ToggleSection(ref backgroundExpanded);
            pnlSections.Controls.Add(arrowBackground);

            chkUpdateBackground = new WinForms.CheckBox
            {
                Text = "Update Background (Custom Wallpaper, Lock Screen, Profile Icon)",
                Font = new Font("Segoe UI", 10F),
                Size = new Size(600, 28),
                Checked = false,
                AutoSize = false
            };
            chkUpdateBackground.CheckedChanged += (s, e) =>
            {
                backgroundExpanded = chkUpdateBackground.Checked;
                RelayoutSections();
                UpdateDeployButtonState();
            };
            pnlSections.Controls.Add(chkUpdateBackground);

            pnlBackgroundBody = new WinForms.Panel { Size = new Size(645, 224), Visible = false };
            pnlSections.Controls.Add(pnlBackgroundBody);

            // Computer Name and Icon Path are placed side-by-side within the
            // background panel so we don't waste vertical space on separate fields
            var sideLabelY = 5;
            var sideBoxY = 25;

            lblComputerName = new WinForms.Label
            {
                Text = "Computer Name (for wallpaper):",
                Font = new Font("Segoe UI", 9F),
                Location = new Point(40, sideLabelY),
                Size = new Size(290, 18),
                AutoSize = false
            };
            pnlBackgroundBody.Controls.Add(lblComputerName);

            txtComputerName = new WinForms.TextBox
            {
                Font = new Font("Segoe UI", 10F),
                Location = new Point(40, sideBoxY),
                Size = new Size(290, 25),
                Text = Environment.MachineName
            };
            pnlBackgroundBody.Controls.Add(txtComputerName);

            // Icon Path — right side of the panel
            lblIconPath = new WinForms.Label
            {
                Text = "Custom Logo (optional):",
                Font = new Font("Segoe UI", 9F),
                Location = new Point(345, sideLabelY),
                Size = new Size(290, 18),
                AutoSize = false
            };
            pnlBackgroundBody.Controls.Add(lblIconPath);

            txtIconPath = new WinForms.TextBox
            {
                Font = new Font("Segoe UI", 9F),
                Location = new Point(345, sideBoxY),
                Size = new Size(215, 25),
            };
            pnlBackgroundBody.Controls.Add(txtIconPath);

            btnBrowseIcon = new WinForms.Button
            {
                Text = "Browse",
                Font = new Font("Segoe UI", 9F),
                Location = new Point(565, sideBoxY - 1),
                Size = new Size(70, 27),
                Cursor = WinForms.Cursors.Hand
            };
            btnBrowseIcon.Click += BtnBrowseIcon_Click;
            pnlBackgroundBody.Controls.Add(btnBrowseIcon);

            // Background Style picker — thumbnail previews that show the
            // exact wallpaper as it would render for the current computer name
            // and logo, so users pick a background visually
            lblBackgroundStyle = new WinForms.Label
            {
                Text = "Background Style:",
                Font = new Font("Segoe UI", 9F),
                Location = new Point(40, 58),
                Size = new Size(290, 18),
                AutoSize = false
            };
            pnlBackgroundBody.Controls.Add(lblBackgroundStyle);

            var styles = new[] { BackgroundStyle.SolidBlack, BackgroundStyle.DarkBlueGradient, BackgroundStyle.GraphiteGradient, BackgroundStyle.CustomImage };
            var captions = new[] { "Solid Black", "Dark Blue", "Graphite", "Custom" };
            int thumbW = 128, thumbH = 72;
            int[] thumbX = { 40, 198, 356, 514 };

            bgThumbnails = new WinForms.PictureBox[styles.Length];
            bgThumbnailCaptions = new WinForms.Label[styles.Length];

            for (int i = 0; i < styles.Length; i++)
            {
                var style = styles[i];
                var pbThumb = new WinForms.PictureBox
                {
                    Location = new Point(thumbX[i], 80),
                    Size = new Size(thumbW, thumbH),
                    BackColor = SystemColors.Control,
                    SizeMode = WinForms.PictureBoxSizeMode.StretchImage,
                    Cursor = WinForms.Cursors.Hand,
                    Tag = style,
                    Image = RenderBackgroundThumbnail(style, null, thumbW, thumbH, Environment.MachineName, null)
                };
                pbThumb.Paint += BgThumbnail_Paint;
                pbThumb.Click += BgThumbnail_Click;
                pnlBackgroundBody.Controls.Add(pbThumb);
                bgThumbnails[i] = pbThumb;

                var lbl = new WinForms.Label
                {
                    Text = captions[i],
                    Font = new Font("Segoe UI", 8F),
                    Location = new Point(thumbX[i], 80 + thumbH + 1),
                    Size = new Size(thumbW, 20),
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Color.Gray
                };
                pnlBackgroundBody.Controls.Add(lbl);
                bgThumbnailCaptions[i] = lbl;
            }

            // Custom background file picker — sits below the thumbnails. Selecting
            // an image here automatically switches the active style to CustomImage
            // and refreshes the picker so there's only one visible source of truth.
            var customLabelY = 80 + thumbH + 20 + 4;
            var customTextBoxY = customLabelY + 20;

            lblBackgroundPath = new WinForms.Label
            {
                Text = "Custom Background Image (optional):",
                Font = new Font("Segoe UI", 9F),
                Location = new Point(40, customLabelY),
                Size = new Size(300, 18),
                AutoSize = false
            };
            pnlBackgroundBody.Controls.Add(lblBackgroundPath);

            txtBackgroundPath = new WinForms.TextBox
            {
                Font = new Font("Segoe UI", 9F),
                Location = new Point(40, customTextBoxY),
                Size = new Size(444, 25),
            };
            pnlBackgroundBody.Controls.Add(txtBackgroundPath);

            btnBrowseBackground = new WinForms.Button
            {
                Text = "Browse",
                Font = new Font("Segoe UI", 9F),
                Location = new Point(490, customTextBoxY - 1),
                Size = new Size(70, 27),
                Cursor = WinForms.Cursors.Hand
            };
            btnBrowseBackground.Click += BtnBrowseBackground_Click;
            pnlBackgroundBody.Controls.Add(btnBrowseBackground);

            // Refresh thumbnails whenever the computer name or logo changes
            // so the preview always matches what will be deployed
            txtComputerName.TextChanged += (s, e) => RefreshBackgroundThumbnails();
            txtIconPath.TextChanged += (s, e) => RefreshBackgroundThumbnails();
            txtBackgroundPath.TextChanged += (s, e) => RefreshBackgroundThumbnails();
            RefreshBackgroundSelection();

            // All section headers (checkbox + collapsible sub-options) are laid
            // out vertically inside pnlSections — order and visibility are computed
            // by RelayoutSections() so collapsed sections don't reserve space.
            RelayoutSections();

            // Separator
            separator = new WinForms.Label
            {
                Text = "",
                BorderStyle = WinForms.BorderStyle.Fixed3D,
                Location = new Point(20, 848),
                Size = new Size(650, 2)
            };
            this.Controls.Add(separator);

            // Status label
            lblStatus = new WinForms.Label
            {
                Text = "Ready to deploy",
                Font = new Font("Segoe UI", 10F),
                Location = new Point(20, 862),
                Size = new Size(480, 25),
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleRight
            };
            this.Controls.Add(lblStatus);

            // Install button
            btnInstall = new WinForms.Button
            {
                Text = "Deploy",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Location = new Point(510, 855),
                Size = new Size(160, 40),
                BackColor = Color.FromArgb(0, 120, 212),
                ForeColor = Color.White,
                FlatStyle = WinForms.FlatStyle.Flat,
                Cursor = WinForms.Cursors.Hand
            };
            btnInstall.FlatAppearance.BorderSize = 0;
            btnInstall.Click += BtnInstall_Click;
            btnInstall.EnabledChanged += (s, e) => UpdateDeployButtonAppearance();
            btnInstall.Paint += (s, e) =>
            {
                if (!btnInstall.Enabled)
                {
                    var button = (WinForms.Button)s!;
                    e.Graphics.Clear(button.BackColor);
                    var textSize = e.Graphics.MeasureString(button.Text, button.Font);
                    var x = (button.Width - textSize.Width) / 2;
                    var y = (button.Height - textSize.Height) / 2;
                    using var brush = new SolidBrush(Color.White);
                    e.Graphics.DrawString(button.Text, button.Font, brush, x, y);
                }
            };
            this.Controls.Add(btnInstall);

            // Start Over button (initially hidden, shown after successful deployment)
            btnStartOver = new WinForms.Button
            {
                Text = "Start Over",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Location = new Point(510, 855),
                Size = new Size(160, 40),
                BackColor = Color.FromArgb(0, 120, 212),
                ForeColor = Color.White,
                FlatStyle = WinForms.FlatStyle.Flat,
                Cursor = WinForms.Cursors.Hand,
                Visible = false
            };
            btnStartOver.FlatAppearance.BorderSize = 0;
            btnStartOver.EnabledChanged += (s, e) =>
            {
                btnStartOver.BackColor = btnStartOver.Enabled ? Color.FromArgb(0, 120, 212) : Color.FromArgb(180, 180, 180);
                btnStartOver.Cursor = btnStartOver.Enabled ? WinForms.Cursors.Hand : WinForms.Cursors.Default;
            };
            btnStartOver.Paint += (s, e) =>
            {
                if (!btnStartOver.Enabled)
                {
                    var button = (WinForms.Button)s!;
                    e.Graphics.Clear(button.BackColor);
                    var textSize = e.Graphics.MeasureString(button.Text, button.Font);
                    var x = (button.Width - textSize.Width) / 2;
                    var y = (button.Height - textSize.Height) / 2;
                    using var brush = new SolidBrush(Color.White);
                    e.Graphics.DrawString(button.Text, button.Font, brush, x, y);
                }
            };
            btnStartOver.Click += BtnStartOver_Click;
            this.Controls.Add(btnStartOver);

            // Progress bar
            progressBar = new WinForms.ProgressBar
            {
                Location = new Point(20, 457),
                Size = new Size(650, 25),
                Style = WinForms.ProgressBarStyle.Continuous,
                Visible = false
            };
            this.Controls.Add(progressBar);

            // Log label
            lblLog = new WinForms.Label
            {
                Text = "Deployment Log:",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Location = new Point(20, 550),
                Size = new Size(160, 25),
                Visible = false
            };
            this.Controls.Add(lblLog);

            // Log text box
            txtLog = new WinForms.RichTextBox
            {
                Location = new Point(20, 578),
                Size = new Size(650, 262),
                ReadOnly = true,
                ScrollBars = WinForms.RichTextBoxScrollBars.Vertical,
                Font = new Font("Consolas", 10F),
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = Color.FromArgb(220, 220, 220),
                Visible = false
            };
            this.Controls.Add(txtLog);
        }

        private void BtnBrowseIcon_Click(object? sender, EventArgs e)
        {
            using var openFileDialog = new WinForms.OpenFileDialog
            {
                Title = "Select Icon Image",
                Filter = "Image Files|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.ico|All Files|*.*",
                FilterIndex = 1
            };

            if (openFileDialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                txtIconPath.Text = openFileDialog.FileName;
            }
        }

        private void BtnBrowseBackground_Click(object? sender, EventArgs e)
        {
            using var openFileDialog = new WinForms.OpenFileDialog
            {
                Title = "Select Background Image",
                Filter = "Image Files|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif|All Files|*.*",
                FilterIndex = 1
            };

            if (openFileDialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                txtBackgroundPath.Text = openFileDialog.FileName;
                // Picking a file always makes CustomImage the active style. Setting the text above
                // has already re-rendered the thumbnails.
                selectedBackgroundStyle = BackgroundStyle.CustomImage;
                RefreshBackgroundSelection();
            }
        }

        private void BgThumbnail_Click(object? sender, EventArgs e)
        {
            if (sender is WinForms.PictureBox pbThumb && pbThumb.Tag is BackgroundStyle style)
            {
                // If selecting CustomImage without a valid path yet, open the
                // file picker first so the user doesn't land in a broken state
                if (style == BackgroundStyle.CustomImage)
                {
                    var customPath = txtBackgroundPath.Text.Trim();
                    // Choosing Custom with no existing file opens the picker instead. If the
                    // picker is cancelled, the previous style stays selected.
                    if (string.IsNullOrEmpty(customPath) || !File.Exists(customPath))
                    {
                        BtnBrowseBackground_Click(sender, e);
                        return;
                    }
                }
                selectedBackgroundStyle = style;
                RefreshBackgroundSelection();
            }
        }

        private bool HasCheckedApplications() => GetCheckedApplications().Count > 0;

        private async void BtnInstall_Click(object? sender, EventArgs e)
        {
            // This check comes before any view change, so a refused deploy leaves the form as it
            // was.
            if (!IsAdministrator())
            {
                WinForms.MessageBox.Show("Deploying needs an elevated session.\n\nPlease start PC Deployment Toolkit as Administrator and try again.",
                    "Administrator Required", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                return;
            }

            // This is set before anything else so the network handler can warn about a connection
            // lost mid-deployment.
            isDeploying = true;
            ShowDeploymentView(true);
            btnStartOver.Enabled = false;
            InitializeDeploymentTasks();
            UpdateSummaryDisplay();
            StartFriendlyMessages();
            try
            {
                await DeployAsync();
            }
            finally
            {
                // These run even if DeployAsync throws, so Start Over always becomes clickable
                // again.
                StopFriendlyMessages();
                isDeploying = false;
                btnStartOver.Enabled = true;
            }

            // Start Over was clicked during the settle wait: move on now that the deployment is over
            if (settleCancellation?.IsCancellationRequested == true)
                BtnStartOver_Click(this, EventArgs.Empty);
        }

        private void BtnStartOver_Click(object? sender, EventArgs e)
        {
            // During a deployment Start Over only cancels the settle wait. The reset runs from
            // BtnInstall_Click once DeployAsync returns.
            if (isDeploying)
            {
                settleCancellation?.Cancel();
                return;
            }

            // This disposes the previous deployment's token source so a new one can take its
            // place.
            settleCancellation?.Dispose();
            settleCancellation = null;
            foreach (WinForms.TreeNode categoryNode in treeApplications.Nodes)
            {
                foreach (WinForms.TreeNode appNode in categoryNode.Nodes)
                    appNode.Checked = false;
            }
            foreach (var toggle in StandardizationToggles())
                toggle.Checked = false;
            chkUpdateBackground.Checked = false;
            // Clearing chkUpdateBackground already resets backgroundExpanded through its handler.
            // Both flags are forced here before the single relayout.
            standardizationExpanded = backgroundExpanded = false;
            RelayoutSections();
            txtLog.Clear();
            txtSummary.Clear();
            ShowDeploymentView(false);
            UpdateDeployButtonState();
        }

        private void ShowDeploymentView(bool deploying)
        {
            foreach (var control in new WinForms.Control[] { lblInstructions, treeApplications, pnlSections, btnInstall })
                control.Visible = !deploying;
            foreach (var control in new WinForms.Control[] { pnlSummary, lblLog, txtLog, btnStartOver })
                control.Visible = deploying;
        }

        private WinForms.Control CreateInfoIconButton(Point location, int size)
        {
            var infoButton = new WinForms.Button
            {
                Text = "i",
                Font = new Font("Segoe UI", size * 0.4F, FontStyle.Bold),
                Location = location,
                Size = new Size(size, size),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(0, 120, 212),
                FlatStyle = WinForms.FlatStyle.Flat,
                Cursor = WinForms.Cursors.Hand
            };
            infoButton.FlatAppearance.BorderSize = 0;
            using var circle = new GraphicsPath();
            circle.AddEllipse(0, 0, size, size);
            // The elliptical region clips both the drawing and the clickable area of the button to
            // a circle.
            infoButton.Region = new Region(circle);
            return infoButton;
        }

        private void ToggleSection(ref bool expanded)
        {
            expanded = !expanded;
            RelayoutSections();
        }

        private void RelayoutSections()
        {
            // AutoScrollPosition.Y is zero or negative once the panel is scrolled. Starting from
            // it keeps the sections in place when a relayout happens while scrolled.
            int y = pnlSections.AutoScrollPosition.Y + 4;
            foreach (var (arrow, header, body, expanded) in new[]
            {
                (arrowStandardization, chkPCStandardization, pnlStandardizationBody, standardizationExpanded),
                (arrowBackground, chkUpdateBackground, pnlBackgroundBody, backgroundExpanded)
            })
            {
                arrow.Text = expanded ? "▼" : "▶";
                // The 20 px arrow is centred on the 28 px header: (28 - 20) / 2 = 4.
                arrow.Location = new Point(15, y + 4);
                header.Location = new Point(35, y);
                // With a 28 px header and a 2 px gap, the first body starts at 4 + 28 + 2 = 34
                // when unscrolled.
                y += header.Height + 2;
                body.Visible = expanded;
                // A collapsed body is hidden and takes no height, so the next header moves up into
                // its place.
                if (expanded)
                {
                    body.Location = new Point(20, y);
                    y += body.Height;
                }
            }
        }

        private void ChkPCStandardization_Click(object? sender, EventArgs e)
        {
            // If every toggle is ticked, a click clears them all. If they are partly or fully
            // unticked, a click ticks them all. AutoCheck is off, so the header's own state only
            // comes from the toggle handlers.
            bool tick = !StandardizationToggles().All(toggle => toggle.Checked);
            foreach (var toggle in StandardizationToggles())
                toggle.Checked = tick;
            if (tick)
            {
                standardizationExpanded = true;
                RelayoutSections();
            }
        }

        private WinForms.CheckBox CreateStandardizationToggle(string title, string description, int top)
        {
            var toggle = new WinForms.CheckBox
            {
                Text = title,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(40, top),
                Size = new Size(580, 20),
                UseMnemonic = false,
                Tag = new WinForms.Label
                {
                    Text = description,
                    Font = new Font("Segoe UI", 8F),
                    ForeColor = Color.Gray,
                    Location = new Point(57, top + 19),
                    Size = new Size(560, 15)
                }
            };
            toggle.CheckedChanged += (s, e) =>
            {
                // Each toggle change recomputes the header's three states. A header click runs
                // this once per toggle, six times in all.
                chkPCStandardization.CheckState = StandardizationToggles().All(t => t.Checked) ? WinForms.CheckState.Checked
                    : AnyStandardizationSelected() ? WinForms.CheckState.Indeterminate
                    : WinForms.CheckState.Unchecked;
                UpdateDeployButtonState();
            };
            return toggle;
        }

        private IEnumerable<WinForms.CheckBox> StandardizationToggles() =>
            new[] { chkStdDarkTheme, chkStdTaskbar, chkStdPowerSettings, chkStdBloatware, chkStdOneDrive, chkStdDesktopCleanup };

        private bool AnyStandardizationSelected() => StandardizationToggles().Any(toggle => toggle.Checked);

        private Image RenderBackgroundThumbnail(BackgroundStyle style, string? backgroundImagePath, int width, int height, string computerName, string? iconPath)
        {
            // The caller owns the returned bitmap. RefreshBackgroundThumbnails disposes the one it
            // replaces.
            var thumbnail = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(thumbnail))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                DrawWallpaperComposition(graphics, width, height, style, backgroundImagePath ?? "", computerName, iconPath ?? "");
            }
            return thumbnail;
        }

        private void BgThumbnail_Paint(object? sender, WinForms.PaintEventArgs e)
        {
            if (sender is WinForms.PictureBox pbThumb && pbThumb.Tag is BackgroundStyle style && style == selectedBackgroundStyle)
            {
                using var pen = new Pen(Color.FromArgb(0, 120, 212), 3);
                // A 3 px pen drawn from (1, 1) at width minus 3 keeps the whole stroke inside the
                // thumbnail.
                e.Graphics.DrawRectangle(pen, 1, 1, pbThumb.Width - 3, pbThumb.Height - 3);
            }
        }

        private void RefreshBackgroundThumbnails()
        {
            foreach (var pbThumb in bgThumbnails)
            {
                // The old image is disposed only after the new one is assigned, so the PictureBox
                // never holds a disposed image.
                var oldImage = pbThumb.Image;
                pbThumb.Image = RenderBackgroundThumbnail((BackgroundStyle)pbThumb.Tag, txtBackgroundPath.Text.Trim(), pbThumb.Width, pbThumb.Height,
                    txtComputerName.Text.Trim(), txtIconPath.Text.Trim());
                oldImage?.Dispose();
            }
        }

        private void RefreshBackgroundSelection()
        {
            for (int i = 0; i < bgThumbnails.Length; i++)
            {
                bool selected = (BackgroundStyle)bgThumbnails[i].Tag == selectedBackgroundStyle;
                var oldFont = bgThumbnailCaptions[i].Font;
                // A font is only replaced when its bold state changes. The old one is disposed
                // after the swap.
                if (oldFont.Bold != selected)
                {
                    bgThumbnailCaptions[i].Font = new Font("Segoe UI", 8F, selected ? FontStyle.Bold : FontStyle.Regular);
                    oldFont.Dispose();
                }
                bgThumbnailCaptions[i].ForeColor = selected ? Color.FromArgb(0, 120, 212) : Color.Gray;
                // Invalidate makes BgThumbnail_Paint redraw the selection border on each
                // thumbnail.
                bgThumbnails[i].Invalidate();
            }
        }

        private BackgroundStyle GetSelectedBackgroundStyle() => selectedBackgroundStyle;

        /// <summary>
        /// Decodes an image with ImageSharp (so .webp loads too) into a System.Drawing bitmap.
        /// </summary>
        private static Image LoadImageFromFile(string path)
        {
            using var image = SixLaborsImage.Load(path);
            // Re-encoding as PNG gives System.Drawing a format it can always read, whatever the
            // source format was.
            using var png = new MemoryStream();
            image.Save(png, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
            png.Position = 0;
            // The copy is needed because a GDI+ bitmap built from a stream needs that stream for
            // its whole life. Copying detaches the pixels, so the MemoryStream and the decoded
            // bitmap can be disposed on return.
            using var decoded = new Bitmap(png);
            return new Bitmap(decoded);
        }

        private Image? GetLogoImage(string iconPath)
        {
            if (string.IsNullOrEmpty(iconPath) || !File.Exists(iconPath))
                return null;

            // ImageSharp 2 can't read .ico files, System.Drawing can
            if (Path.GetExtension(iconPath).Equals(".ico", StringComparison.OrdinalIgnoreCase))
            {
                // ToBitmap returns a separate bitmap, so the icon can be disposed when this method
                // returns.
                using var icon = new Icon(iconPath);
                return icon.ToBitmap();
            }
            return LoadImageFromFile(iconPath);
        }
    }
}
