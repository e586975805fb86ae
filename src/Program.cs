using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace QuavoLin.QuickSupport
{
    internal static class Program
    {
        internal const string Version = "1.0.0";
        private static readonly string Name = @"Local\dorveVex QuickSupport " + Environment.UserName;

        internal static string SystemLanguage => CultureInfo.CurrentUICulture.Name;

        internal static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dorveVex QuickSupport");

        /// <summary>
        /// A second start sets it, and the running window comes forward.
        /// </summary>
        internal static readonly EventWaitHandle ShowSignal =
            new EventWaitHandle(false, EventResetMode.AutoReset, Name + " show");

        // Like QUAVOLIN_RELAY_URL in Settings, these let a run point the update check elsewhere.
        internal static string UpdateSite =>
            Environment.GetEnvironmentVariable("QUAVOLIN_UPDATE_URL") ?? "https://dorvevex.com";

        /// <summary>
        /// Base64 X||Y public keys, comma-separated. None ships with this source.
        /// </summary>
        internal static string[] UpdateSiteKeys =>
            Array.ConvertAll((Environment.GetEnvironmentVariable("QUAVOLIN_UPDATE_KEYS") ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), k => k.Trim());

        internal static bool UpdateFast => Environment.GetEnvironmentVariable("QUAVOLIN_UPDATE_FAST") == "1";

        /// <summary>
        /// An embedded resource's bytes, or null when there is none of that name.
        /// </summary>
        internal static byte[] Resource(string name)
        {
            using (var s = typeof(Program).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            string smoke = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "-smoke") smoke = args[++i];
                // The updater starts the new build this way while the old one closes.
                else if (args[i] == "--after-update" && int.TryParse(args[++i], out var pid))
                    try { using (var old = Process.GetProcessById(pid)) old.WaitForExit(30000); }
                    catch (ArgumentException) { }   // already gone
            }
            using (new Mutex(true, Name, out var first))
            {
                if (!first) { ShowSignal.Set(); return 0; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                string runtime;
                try { runtime = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
                catch (Exception) { runtime = null; }
                var form = new MainForm(smoke, runtime);
                Application.Run(form);
                return form.ExitCode;
            }
        }
    }
}
