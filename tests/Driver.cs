using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MposExport;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MposExport.Tests
{
    [CollectionDefinition("ui")]
    public sealed class UiCollection : ICollectionFixture<Hosts> { }

    /// <summary>
    /// The two stand-ins from stubs/, started as the README starts them, and a private folder for
    /// the retained work.
    /// </summary>
    public sealed class Hosts : IDisposable
    {
        public const string SqlPassword = "Mpos#Test1";
        public const string Owner = "owner@example.com", OwnerPassword = "Owner#2026";
        public static readonly string Root = FindRoot();
        public static readonly string WorkFolder;
        Process _sql, _velrinia;
        string _velriniaArgs;

        static Hosts()
        {
            var data = Path.Combine(Path.GetTempPath(), "mpos-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            WorkFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velrinia", "MposExport");
        }

        public Hosts() { _sql = Start("sqlserver.py", "--password " + SqlPassword); }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "sqlserver.py"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// The request lines that the Velrinia stand-in answered since it started.
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        Process Start(string script, string args)
        {
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", script) + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Requests) Requests.Add(e.Data); };
            p.BeginErrorReadLine();
            string line = p.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("ready")) throw new InvalidOperationException(script + " did not start.");
            return p;
        }

        public int Count(params string[] parts) { lock (Requests) return Requests.Count(r => parts.All(r.Contains)); }

        /// <summary>
        /// (Re)starts the Velrinia stand-in with these options; the default build's origin names
        /// its port. A restart forgets every session, upload and job.
        /// </summary>
        public void Velrinia(string args = "--chunk-size 1024", bool restart = false)
        {
            if (_velrinia != null && _velriniaArgs == args && !restart) return;
            Stop(ref _velrinia);
            lock (Requests) Requests.Clear();
            _velrinia = Start("velrinia.py", args); _velriniaArgs = args;
        }

        /// <summary>
        /// Clears the retained work that a test left.
        /// </summary>
        public static void ClearWork()
        {
            if (Directory.Exists(WorkFolder))
                foreach (var f in Directory.GetFiles(WorkFolder).Where(f => !f.EndsWith(".lock"))) File.Delete(f);
        }

        static void Stop(ref Process p)
        {
            if (p == null) return;
            try { p.Kill(); p.WaitForExit(5000); } catch (InvalidOperationException) { }
            p = null;
        }

        public void Dispose() { Stop(ref _sql); Stop(ref _velrinia); }
    }

    /// <summary>
    /// The real MainForm, shown on the one UI thread of the test run, which runs a message loop
    /// as Program's Application.Run does. Controls are read and clicked on that thread.
    /// </summary>
    public sealed class Ui : IDisposable
    {
        public readonly MainForm Form;
        static readonly Control UiThread = StartUiThread();

        static Control StartUiThread()
        {
            Control marshal = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                Application.EnableVisualStyles();
                marshal = new Control(); marshal.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return marshal;
        }

        public Ui()
        {
            Form = (MainForm)UiThread.Invoke((Func<MainForm>)(() => { var f = new MainForm(); f.Show(); return f; }));
        }

        public T Do<T>(Func<T> f) { return (T)Form.Invoke(f); }
        public void Do(Action a) { Form.Invoke(a); }
        public T Get<T>(string field)
        {
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public string Log { get { return Do(() => Get<TextBox>("_log").Text); } }
        public string Status { get { return Do(() => Get<Label>("_status").Text); } }
        public bool Busy { get { return Do(() => Get<bool>("_busy")); } }
        public void Set(string field, string text) { Do(() => Get<Control>(field).Text = text); }
        /// <summary>
        /// Posted, as a user's click is, so that a dialog it opens does not hold up the test.
        /// </summary>
        public void Click(string field) { Form.BeginInvoke((Action)(() => Get<Button>(field).PerformClick())); }

        public void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("Waited for " + what + ". Status: " + Status + " Log:\n" + Log);
                Thread.Sleep(100);
            }
        }

        public void WaitIdle() { Thread.Sleep(200); WaitFor(() => !Busy && Dialog() == null, "the operation to end"); }

        /// <summary>
        /// The open modal dialog (a message box or the confirmation), or null.
        /// </summary>
        public Form Dialog() { return Do(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible)); }

        /// <summary>
        /// Waits for a dialog, clicks its button with that text, and returns the dialog's text
        /// boxes' content.
        /// </summary>
        public string Answer(string button)
        {
            Form dialog = null;
            WaitFor(() => (dialog = Dialog()) != null, "a dialog to answer with " + button);
            return Do(() =>
            {
                var controls = All(dialog).ToList();
                string text = string.Join("\n", controls.OfType<TextBox>().Select(t => t.Text));
                controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
                return text;
            });
        }

        static IEnumerable<Control> All(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (var inner in All(child)) yield return inner;
            }
        }

        public void SignIn(string identifier = Hosts.Owner, string password = Hosts.OwnerPassword)
        {
            Set("_identifier", identifier); Set("_accountPassword", password);
            Click("_signIn");
            WaitIdle();
        }

        public void SelectCompany(string name)
        {
            Do(() =>
            {
                var list = Get<ComboBox>("_company");
                list.SelectedItem = list.Items.Cast<object>().First(c => c.ToString().StartsWith(name));
            });
        }

        /// <summary>
        /// A Custom Connection to the SQL Server stand-in.
        /// </summary>
        public void CustomSource(string password = Hosts.SqlPassword)
        {
            Do(() => Get<ComboBox>("_sqlMode").SelectedIndex = 1);
            Set("_server", "localhost,14330"); Set("_user", "sa"); Set("_password", password); Set("_database", "mPos");
        }

        public void Dispose() { Do(() => Form.Close()); }
    }
}
