using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PCDeploymentGUI.Tests
{
    /// <summary>
    /// Drives MainForm as the program does, on this thread's message loop. test.sh puts stubs/bin first on PATH
    /// and HOME on a folder of the run's own; each test gets its own stand-in log folder and winget catalog,
    /// and every dialog that opens is recorded and answered with No.
    /// </summary>
    public abstract class Harness : IDisposable
    {
        protected const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// A fresh folder per test instance, so stub logs and catalogs never carry over between
        /// tests.
        /// </summary>
        protected readonly string StubsLog = Path.Combine(Path.GetTempPath(), "pcdeploy-tests", Guid.NewGuid().ToString("N"));
        protected readonly List<string> DialogsSeen = new();
        private readonly string originalPath = Environment.GetEnvironmentVariable("PATH")!;
        private readonly List<Form> forms = new();
        private readonly System.Windows.Forms.Timer dialogAnswerer = new() { Interval = 100 };

        protected Harness()
        {
            Directory.CreateDirectory(StubsLog);
            Environment.SetEnvironmentVariable("PCDEPLOY_STUBS_LOG", StubsLog);
            WingetCatalog("");
            // The row list is static and shared, so each test starts with an empty catalog.
            CatalogServer.Rows.Clear();
            // Async continuations of the form are posted to this thread's message loop, which Pump
            // drives. Without this context they would run on pool threads, away from the controls.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            dialogAnswerer.Tick += (s, e) =>
            {
                // Copied to a list because answering a dialog closes it and changes OpenForms
                // during the loop.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    DialogsSeen.Add(dialog.Text + ": " + string.Join(" | ", dialog.Controls.Cast<Control>().Select(c => c.Text)));
                    // Every dialog is answered with No. For example, the restart prompt never
                    // leads to a shutdown.
                    dialog.DialogResult = DialogResult.No;
                }
            };
            dialogAnswerer.Start();
        }

        public void Dispose()
        {
            dialogAnswerer.Dispose();
            forms.ForEach(f => f.Dispose());
            Environment.SetEnvironmentVariable("PATH", originalPath);
        }

        protected static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        protected string StubCalls => File.Exists(Path.Combine(StubsLog, "calls.log")) ? File.ReadAllText(Path.Combine(StubsLog, "calls.log")) : "";

        protected string[] KeptScripts => Directory.Exists(Path.Combine(StubsLog, "powershell"))
            ? Directory.GetFiles(Path.Combine(StubsLog, "powershell")).Select(File.ReadAllText).ToArray()
            : Array.Empty<string>();

        protected void WingetCatalog(string lines)
        {
            var catalog = Path.Combine(StubsLog, "winget-catalog.txt");
            File.WriteAllText(catalog, lines);
            Environment.SetEnvironmentVariable("PCDEPLOY_WINGET_CATALOG", catalog);
        }

        /// <summary>Puts a shell script under the program's name first on PATH for this test.</summary>
        protected void FakeProgram(string name, string shellScript)
        {
            var folder = Directory.CreateDirectory(Path.Combine(StubsLog, "fake-bin")).FullName;
            File.WriteAllText(Path.Combine(folder, name), "#!/bin/sh\n" + shellScript + "\n");
            // The script must be executable before PATH lookups will run it.
            Process.Start("chmod", $"+x {Path.Combine(folder, name)}")!.WaitForExit();
            // Built from the PATH saved at construction, not the current one. A second fake
            // replaces the first, and Dispose restores the saved PATH.
            Environment.SetEnvironmentVariable("PATH", folder + ":" + originalPath);
        }

        protected MainForm OpenMainForm()
        {
            var form = new MainForm();
            forms.Add(form);
            form.Show();
            // The status leaves "Ready to deploy" once loading has finished.
            Pump(() => Field<Label>(form, "lblStatus").Text != "Ready to deploy");
            return form;
        }

        /// <summary>
        /// Never shown, so none of the form's start-up loading runs.
        /// </summary>
        protected MainForm NewMainForm()
        {
            var form = new MainForm();
            forms.Add(form);
            return form;
        }

        /// <summary>Clicks Deploy, waits for the settle wait, then clicks Start Over; returns the log and summary seen then.</summary>
        protected (string Log, string Summary, TimeSpan Took) Deploy(MainForm form)
        {
            var watch = Stopwatch.StartNew();
            Call(form, "BtnInstall_Click", form, EventArgs.Empty);
            // Start Over becomes enabled only when the deployment has finished, so this marks its
            // end.
            Pump(() => Field<Button>(form, "btnStartOver").Enabled);
            // Captured before Start Over, which empties the log and summary.
            var seen = (Field<RichTextBox>(form, "txtLog").Text, Field<RichTextBox>(form, "txtSummary").Text, watch.Elapsed);
            Call(form, "BtnStartOver_Click", form, EventArgs.Empty);
            Pump(() => !Field<bool>(form, "isDeploying") && Field<TreeView>(form, "treeApplications").Visible);
            return seen;
        }

        protected static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, Members)!.GetValue(target)!;

        protected static void SetField(object target, string name, object value) => target.GetType().GetField(name, Members)!.SetValue(target, value);

        protected static object? Call(object target, string name, params object?[] args)
        {
            var type = target.GetType();
            // Walks up the base types because private members of a base class are not returned for
            // a derived type. Control handlers such as OnClick are found this way.
            while (type.GetMethod(name, Members | BindingFlags.DeclaredOnly) == null)
                type = type.BaseType!;
            return type.GetMethod(name, Members | BindingFlags.DeclaredOnly)!.Invoke(target, args);
        }

        /// <summary>Runs a private async method of the form to its end, pumping messages meanwhile.</summary>
        protected static T Run<T>(object target, string name, params object?[] args) => Await<T>((Task)Call(target, name, args)!);

        /// <summary>Waits for a task whose continuations run on this thread's message loop.</summary>
        protected static T Await<T>(Task task)
        {
            Pump(() => task.IsCompleted);
            // Rethrows the task's own exception rather than an AggregateException.
            task.GetAwaiter().GetResult();
            // Tasks with no result give default, which is why void async methods are run as
            // Run<object>.
            return task is Task<T> typed ? typed.Result : default!;
        }

        protected static void Pump(Func<bool> until, int timeoutMs = 120000)
        {
            var watch = Stopwatch.StartNew();
            while (!until())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("The form did not get there in time");
                // Runs the posted continuations and the dialog timer's ticks while waiting.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// Serves the catalog's rows at the SupabaseUrl of the tests' App.config, and files under /files/.
    /// </summary>
    public static class CatalogServer
    {
        /// <summary>
        /// Must equal the SupabaseUrl of the tests' App.config, or the form's loading will not
        /// reach this server.
        /// </summary>
        public const string Url = "http://127.0.0.1:54329";
        public static readonly List<PackageInfo> Rows = new();
        private static readonly Dictionary<string, byte[]> Files = new();

        /// <summary>
        /// Runs once per test process on first use. The listener then serves every later test.
        /// </summary>
        static CatalogServer()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    // One thread handles one request at a time, in arrival order.
                    var context = listener.GetContext();
                    var path = context.Request.Url.AbsolutePath;
                    // The packages path ignores its query string and returns all rows.
                    // Substring(7) drops "/files/" to get the registered name.
                    byte[]? body = path == "/rest/v1/packages" ? Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Rows))
                        : path.StartsWith("/files/") && Files.TryGetValue(path.Substring(7), out var file) ? file
                        : null;
                    // Unknown paths and unregistered files get 404 with an empty body.
                    context.Response.StatusCode = body == null ? 404 : 200;
                    context.Response.OutputStream.Write(body ?? Array.Empty<byte>(), 0, body?.Length ?? 0);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public static string File(string name, byte[] content)
        {
            // Registering a name again replaces its content, and the URL stays the same.
            Files[name] = content;
            return $"{Url}/files/{name}";
        }
    }
}
