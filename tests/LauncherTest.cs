using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenreTra.Tests {
    /// <summary>
    /// Joins the launcher's parts as Program and LauncherForm do, against the stand-in update site
    /// from stubs/ on the port of the `site` setting in App.config (xunit.runner.json runs the
    /// tests in an application domain that reads it). A LauncherForm's game folder is the tests'
    /// own output folder, so each test puts that folder, the current folder and the
    /// synchronization context back as it found them.
    /// </summary>
    public abstract class LauncherTest : IDisposable {
        protected static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        readonly string[] before = Directory.GetFileSystemEntries(Root);
        readonly string directory = Environment.CurrentDirectory;
        readonly SynchronizationContext context = SynchronizationContext.Current;
        readonly List<Form> forms = new List<Form>();
        readonly List<Process> sites = new List<Process>();
        readonly List<string> folders = new List<string>();

        public void Dispose() {
            forms.ForEach(form => form.Dispose()); sites.ForEach(Stop);
            SynchronizationContext.SetSynchronizationContext(context); Environment.CurrentDirectory = directory;
            foreach (string entry in Directory.GetFileSystemEntries(Root).Except(before).Concat(folders)) if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
        }

        protected string Folder() { string folder = Path.Combine(Path.GetTempPath(), "renretra-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); folders.Add(folder); return folder; }
        /// <summary>
        /// A release folder: the stand-in game as Dorlemex.exe, text for the other names, and a single
        /// zero byte for each closed picture.
        /// </summary>
        protected string ReleaseFolder(params string[] closed) {
            string folder = Folder();
            foreach (string name in Updater.Files) {
                string path = Path.Combine(folder, name);
                if (closed.Contains(name)) File.WriteAllBytes(path, new byte[1]);
                else if (name == "Dorlemex.exe") File.Copy(Path.Combine(Root, "StandInGame.exe"), path);
                else File.WriteAllText(path, "dados de " + name);
            }
            return folder;
        }
        /// <summary>
        /// Starts the stand-in site on the port of the `site` setting.
        /// </summary>
        protected Process Serve(string folder, int revision) {
            Process site = Process.Start(new ProcessStartInfo(Path.Combine(Root, "StandInSite.exe"), "\"" + folder + "\" " + revision + " " + new Uri(ConfigurationManager.AppSettings["site"]).Port) { UseShellExecute = false, RedirectStandardOutput = true });
            sites.Add(site); site.StandardOutput.ReadLine();
            return site;
        }
        protected static void Stop(Process site) { if (!site.HasExited) { site.Kill(); site.WaitForExit(); } }

        /// <summary>
        /// Runs an update pass as LauncherForm does, collecting the status texts it reports; key
        /// stands in for the embedded public key.
        /// </summary>
        private protected static UpdateResult Run(string root, List<string> reports = null, string key = null) {
            return new Updater(root, key ?? Updater.ReadPublicKey()).Run(Updater.Site(ConfigurationManager.AppSettings["site"]), (text, percent) => { if (reports != null) reports.Add(text); });
        }
        protected static string Snapshot(string folder) {
            return string.Join("\n", Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories).OrderBy(entry => entry, StringComparer.Ordinal).Select(entry => entry.Substring(folder.Length) + (File.Exists(entry) ? " " + Convert.ToBase64String(File.ReadAllBytes(entry)) : "")));
        }

        private protected LauncherForm Show(int startingClientId = 0) {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            LauncherForm form = new LauncherForm(startingClientId); forms.Add(form); Button check = Button(form, "Verificar atualização");
            form.Show(); Until(() => form.IsDisposed || check.Enabled && Status(form) != "Aguardando atualização...");
            return form;
        }
        protected static void Until(Func<bool> done) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done()) { Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "Tempo esgotado."); Application.DoEvents(); Thread.Sleep(10); }
        }
        protected static Button Button(Form form, string text) { return form.Controls.OfType<Button>().Single(button => button.Text == text); }
        protected static string Status(Form form) { return form.Controls.OfType<Label>().Single(label => !label.Text.StartsWith("Cliente clássico")).Text; }
        protected static string Version(Form form) { return form.Controls.OfType<Label>().Single(label => label.Text.StartsWith("Cliente clássico")).Text; }
    }
}
