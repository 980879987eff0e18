/*
 * Shows a fixed-size about box with a bold title, the running assembly's version, a help line and
 * an OK button. All controls are built in the constructor with absolute positions inside the 380
 * by 170 client area, and the OK button both closes the dialog and answers the Enter key.
 */
using System.Reflection;
using WinForms = System.Windows.Forms;

namespace PCDeploymentGUI
{
    /// <summary>
    /// The Contact &amp; About dialog opened by the info button.
    /// </summary>
    public class ContactInfoDialog : WinForms.Form
    {
        public ContactInfoDialog()
        {
            this.Text = "Contact & About";
            this.Font = new Font("Segoe UI", 9F);
            this.ClientSize = new Size(380, 170);
            this.StartPosition = WinForms.FormStartPosition.CenterParent;
            this.FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;

            this.Controls.Add(new WinForms.Label
            {
                Text = "PC Deployment Toolkit",
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 212),
                Location = new Point(20, 18),
                Size = new Size(340, 28)
            });
            this.Controls.Add(new WinForms.Label
            {
                Text = $"Version {Assembly.GetExecutingAssembly().GetName().Version}",
                Location = new Point(20, 50),
                Size = new Size(340, 20)
            });
            this.Controls.Add(new WinForms.Label
            {
                Text = "For help with a deployment, contact your IT department.",
                Location = new Point(20, 78),
                Size = new Size(340, 36)
            });

            // Setting DialogResult to OK means a click closes a modally shown dialog and returns
            // OK without any click handler.
            var btnOk = new WinForms.Button
            {
                Text = "OK",
                DialogResult = WinForms.DialogResult.OK,
                Location = new Point(280, 125),
                Size = new Size(80, 30)
            };
            this.Controls.Add(btnOk);
            // Enter triggers this button even when focus is elsewhere in the dialog.
            this.AcceptButton = btnOk;
        }
    }
}
