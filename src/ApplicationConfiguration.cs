namespace PCDeploymentGUI
{
    /// <summary>
    /// The application start-up settings that the .NET 6+ Windows Forms SDK generates; net48 has none.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
