/*
 * Hosts a web page in WebView2, serves it from embedded resources under a private origin, and acts
 * as the page's native side. The page posts JSON calls with method, args and id; Dispatch routes
 * each call to settings, the file store, the update machine, the bridge, the clipboard, the
 * indicator or input injection, and OnMessage answers with the same id, while Emit pushes events.
 * Remote input reaches the desktop only between session:start and EndSession, and only once
 * control is granted. With a smoke path the form checks the loaded page, writes a PASS or FAIL
 * line and closes; otherwise it starts update checks and the bridge.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QuavoLin.QuickSupport
{
    // -smoke makes the build verifiable by a remote agent: instead of sitting
    // on a connection info screen, write "PASS <line>"/"FAIL <line>" and quit.
    internal class MainForm : Form
    {
        /// <summary>
        /// CoreWebView2 stays null until Init finishes, which is why Emit and OnPiece reach it
        /// through the null-conditional operator.
        /// </summary>
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        private readonly Settings settings = new Settings();
        private readonly Input input = new Input();
        private readonly FileStore files = new FileStore(FileStore.Downloads,
                                                         System.IO.Path.Combine(Program.DataDir, "files-partial.txt"));
        /// <summary>
        /// 8 &lt;&lt; 20 is 8,388,608 characters, the longest JSON text this serializer reads or
        /// writes; the base64 screen thumbnail in replies has to fit under it.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 << 20 };
        private CoreWebView2Environment env;
        private Indicator indicator;
        /// <summary>
        /// active runs from session:start until EndSession or a browser process failure; control
        /// can only be true while active is true and a monitor was found.
        /// </summary>
        private bool active, control;
        /// <summary>
        /// Bounds of the shared screen that injected input is mapped against; Rectangle.Empty when
        /// no screen could be matched.
        /// </summary>
        private Rectangle monitor;
        /// <summary>
        /// Last text returned by WinState.Probe, kept so that PollBlocked only emits changes.
        /// </summary>
        private string blocked;
        /// <summary>
        /// Up to 10 labels the page reports as busy; any entry makes the update machine treat the
        /// app as busy, and the list is cleared on navigation and on a browser process failure.
        /// </summary>
        private string[] pageBusy = new string[0];
        private int captionHit;           // caption button whose Down we swallowed
        private readonly System.Windows.Forms.Timer blockedTimer =
            new System.Windows.Forms.Timer { Interval = 700 };
        private const string HostName = "quicksupport.dorvevex.example";
        private const string Origin = "https://quicksupport.dorvevex.example";
        private const string BrowserArgs = "--auto-select-desktop-capture-source=\"Entire screen\"";
        private readonly string smoke, runtime;
        /// <summary>
        /// Set by Finish and by the update machine's restart callback, so the code that runs the
        /// form can read how it ended.
        /// </summary>
        public int ExitCode;
        private UpdateMachine updates;
        /// <summary>
        /// Result of UpdateMachine.AfterRestart, handed to the page once by update:after and then
        /// dropped.
        /// </summary>
        private Dictionary<string, object> updateAfter;
        private RdpBridge bridge;

        public MainForm(string smoke, string runtime)
        {
            this.smoke = smoke;
            this.runtime = runtime;
            Text = "dorveVex QuickSupport";
            try { Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); }
            catch (Exception) { }
            BackColor = Color.FromArgb(11, 18, 32);
            StartPosition = FormStartPosition.CenterScreen;
            float dpi;
            // The scale is relative to 96 DPI: at 144 DPI it is 1.5, so the 760 by 640 client area
            // becomes 1140 by 960.
            using (var g = CreateGraphics()) dpi = g.DpiX / 96f;
            ClientSize = new Size((int)(760 * dpi), (int)(640 * dpi));
            MinimumSize = new Size((int)(560 * dpi), (int)(520 * dpi));
            web.DefaultBackgroundColor = BackColor;
            Controls.Add(web);
            Load += async (s, e) => await Init();
            updateAfter = UpdateMachine.AfterRestart();
            // The second callback tells the update machine a restart would interrupt something: a
            // session, a busy page or an active bridge. The third ends the form with exit code 0.
            updates = new UpdateMachine(st =>
            {
                // A countdown state raises the window so the user sees it before the restart.
                if (st["state"] as string == "counting") BringForward();
                Emit("update:state", st);
            },
                () => active || pageBusy.Length > 0 || (bridge != null && bridge.IsActive),
                () => { ExitCode = 0; Close(); });
            // Smoke runs never check for updates, and they never start the bridge either.
            if (smoke == null) updates.StartChecks();
            files.CleanupLeftovers();
            blockedTimer.Tick += (s, e) => PollBlocked();
            FormClosing += (s, e) => EndSession();
            FormClosed += (s, e) => bridge?.Close(5000);
            // Each signal on Program.ShowSignal raises the window from the UI thread; once the
            // form's handle is gone, BeginInvoke throws and the loop ends. Because the thread is a
            // background thread, it does not keep the process alive.
            new System.Threading.Thread(() =>
            {
                while (Program.ShowSignal.WaitOne())
                {
                    try { BeginInvoke(new Action(BringForward)); }
                    catch (Exception) { break; }
                }
            }) { IsBackground = true }.Start();
        }

        private async System.Threading.Tasks.Task Init()
        {
            try
            {
                // This flag lets getDisplayMedia() pick the entire screen without a picker.
                var options = new CoreWebView2EnvironmentOptions(BrowserArgs) { Language = "en-US" };
                // The browser profile lives under the app's data directory rather than the default
                // location.
                env = await CoreWebView2Environment.CreateAsync(null,
                    System.IO.Path.Combine(Program.DataDir, "WebView2"), options);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception e)
            {
                // Finish records exit code 2 and, in smoke mode, writes the FAIL line and closes;
                // without smoke, only the message box tells the user.
                Finish("FAIL WebView2 did not start: " + e.Message, 2);
                if (smoke == null) MessageBox.Show(e.Message, "dorveVex QuickSupport",
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            var core = web.CoreWebView2;
            var s = core.Settings;
            // Developer tools open only when the environment variable is exactly "1".
            s.AreDevToolsEnabled = Environment.GetEnvironmentVariable("QUAVOLIN_DEVTOOLS") == "1";
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            // With host objects off, the page can reach native code only through web messages and
            // OnMessage.
            s.AreHostObjectsAllowed = false;

            // Every request to the private origin goes to Serve, so the pages come from the
            // embedded resources and never from the network.
            core.AddWebResourceRequestedFilter(Origin + "/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += Serve;
            core.NavigationStarting += (so, e) =>
            {
                // Any top-level navigation outside the origin is cancelled. A new page of our own
                // starts with an empty busy list.
                if (!Ours(e.Uri)) { e.Cancel = true; return; }
                pageBusy = new string[0];          // a new page owns nothing of the old one
            };
            core.FrameNavigationStarting += (so, e) => { if (!Ours(e.Uri)) e.Cancel = true; };
            // Popups never open inside the app; their address is passed to Host.Open instead.
            core.NewWindowRequested += (so, e) => { e.Handled = true; Host.Open(e.Uri); };
            // Only the microphone is granted, and only to our origin; every other permission kind
            // and every other origin is denied.
            core.PermissionRequested += (so, e) =>
                e.State = Ours(e.Uri) && e.PermissionKind == CoreWebView2PermissionKind.Microphone
                    ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            core.ContextMenuRequested += (so, e) =>
            {
                // Only editing commands survive in the context menu; if none are left, marking the
                // event handled suppresses the menu altogether.
                var keep = new HashSet<string> { "undo", "redo", "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll" };
                // The items are copied to a list first because the collection is changed while it
                // is walked.
                foreach (var it in System.Linq.Enumerable.ToList(e.MenuItems))
                    if (!keep.Contains(it.Name)) e.MenuItems.Remove(it);
                if (e.MenuItems.Count == 0) e.Handled = true;
            };
            core.WebMessageReceived += OnMessage;
            // When a browser process fails, held keys and buttons are released and the session,
            // busy list and indicator are dropped, so nothing stays pressed on the desktop.
            core.ProcessFailed += (so, e) => { input.ReleaseAll(); active = control = false; pageBusy = new string[0]; HideIndicator(); };
            // The script runs before the page's own scripts in every document, including after
            // reloads.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                System.Text.Encoding.UTF8.GetString(Program.Resource("web/desk-webview2.js")));
            core.Navigate(Origin + "/index.html");
            // Smoke runs go straight to the page check; only normal runs start the bridge.
            if (smoke != null) RunSmoke();
            else StartBridge();
        }

        private void StartBridge()
        {
            // Falls back to the usual public folder path when the PUBLIC variable is missing or
            // empty.
            string folder = Environment.GetEnvironmentVariable("PUBLIC");
            if (string.IsNullOrEmpty(folder)) folder = "C:\\Users\\Public";
            bridge = new RdpBridge(folder, Program.Version, RdpBridge.HttpSend,
                1500, 50, 15000);
            // Bridge events go through UI onto the form's thread before they touch the window or
            // the WebView. A non-null offer also raises the window.
            bridge.Offered += o => UI(() =>
            {
                if (o != null) BringForward();
                Emit("bridge:offer", o);
            });
            bridge.Changed += st => UI(() => Emit("bridge:state", st));
            bridge.Start();
        }

        /// <summary>
        /// BeginInvoke throws when the form has no handle (not yet created or already destroyed);
        /// such events are dropped quietly.
        /// </summary>
        private void UI(Action a) { try { if (!IsDisposed) BeginInvoke(a); } catch (Exception) { } }

        /// <summary>
        /// The slash check keeps a longer host name that merely begins with the origin's text from
        /// counting as ours.
        /// </summary>
        private static bool Ours(string uri) =>
            uri != null && (uri.Equals(Origin, StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith(Origin + "/", StringComparison.OrdinalIgnoreCase));

        private void Serve(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            Uri uri;
            // A request URI that cannot be parsed gets no response here, and requests for other
            // hosts are left to the browser.
            try { uri = new Uri(e.Request.Uri); } catch (Exception) { return; }
            if (!uri.Host.Equals(HostName, StringComparison.OrdinalIgnoreCase)) return;
            // For example "/css/app.css" becomes "web/css/app.css" and "/" becomes
            // "web/index.html"; any path containing ".." or missing from the resources gets a 404.
            var path = uri.AbsolutePath.TrimStart('/');
            if (path == "") path = "index.html";
            var bytes = path.Contains("..") ? null : Program.Resource("web/" + path);
            if (bytes == null)
            {
                e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
                return;
            }
            // no-store keeps the browser from caching the pages, so each load reads the resources
            // again.
            e.Response = env.CreateWebResourceResponse(new System.IO.MemoryStream(bytes), 200, "OK",
                "Content-Type: " + Mime(path) + "\r\nCache-Control: no-store");
        }

        private static string Mime(string path)
        {
            // The extension is compared in lower case; anything not listed is sent as
            // application/octet-stream.
            switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".png": return "image/png";
                default: return "application/octet-stream";
            }
        }

        // File chunks arrive as a plain "files:write|<id>|<seq>|<base64>" string
        // rather than inside a JSON envelope; everything else is a JSON call.
        private async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages from frames or pages outside the origin get no reply at all.
            if (!Ours(e.Source)) return;
            // WebMessageAsJson holds the JSON form of the message, so a string message starts with
            // a quote; only file chunks are sent as strings.
            if (e.WebMessageAsJson.StartsWith("\"files:write|", StringComparison.Ordinal))
            {
                string line;
                try { line = e.TryGetWebMessageAsString(); } catch (Exception) { return; }
                await OnPiece(line);
                return;
            }
            Dictionary<string, object> msg;
            // Malformed JSON is dropped without a reply, so the caller's call stays pending.
            try { msg = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch (Exception) { return; }
            if (msg == null) return;
            object id; msg.TryGetValue("id", out id);
            msg.TryGetValue("args", out var args);
            var method = msg.TryGetValue("method", out var m) ? m as string : null;
            object result = null; string error = null;
            // Any exception from a handler becomes the reply's error text, while result stays
            // null.
            try { result = await Dispatch(method, args); }
            catch (Exception ex) { error = ex.Message; }
            // Calls without an id are fire-and-forget and get no reply; a reply is also skipped
            // when the WebView is already gone.
            if (id == null || web.CoreWebView2 == null) return;
            var reply = new Dictionary<string, object> { ["id"] = id, ["result"] = result };
            if (error != null) reply["error"] = error;
            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(reply));
        }

        private async System.Threading.Tasks.Task OnPiece(string s)
        {
            // Splitting into at most 4 parts keeps the base64 payload whole. For example
            // "files:write|7|3|QUJD" gives call id 7, sequence 3 and payload "QUJD".
            var bits = s.Split(new[] { '|' }, 4);
            long id;
            int seq;
            // A chunk with a bad shape or non-numeric id or sequence is dropped without a reply.
            if (bits.Length != 4 || !long.TryParse(bits[1], out id) || !int.TryParse(bits[2], out seq)) return;
            var reply = new Dictionary<string, object> { ["id"] = id };
            try { reply["result"] = await files.Write(seq, Convert.FromBase64String(bits[3])); }
            catch (Exception e) { reply["error"] = e.Message; }
            // The reply carries the chunk's id, so the page matches it like any other call; a bad
            // base64 payload comes back as an error.
            web.CoreWebView2?.PostWebMessageAsJson(json.Serialize(reply));
        }

        /// <summary>
        /// Events carry "event" and "data" instead of an id, which lets the page tell them apart
        /// from replies.
        /// </summary>
        private void Emit(string ev, object data = null)
        {
            web.CoreWebView2?.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object>
            { ["event"] = ev, ["data"] = data }));
        }

        private async System.Threading.Tasks.Task<object> Dispatch(string method, object args)
        {
            switch (method)
            {
                case "update:state": return updates.State;
                case "update:after":
                {
                    // One free read: reported once after the restart.
                    var holding = updateAfter;
                    updateAfter = null;
                    return holding;
                }
                case "update:check":
                    // An offer already known is returned without starting another check.
                    return updates.Offer ?? await updates.Check();
                case "update:now":
                    // Awaited, so the page sees a failed start as a rejection.
                    await updates.Start();
                    return null;
                case "update:retry":
                    updates.Retry();
                    return null;
                case "update:busy":
                    // Any non-string list keeps its first 10 items as text: ["upload", 3] becomes
                    // {"upload", "3"}. A string, null or any other value clears the list.
                    pageBusy = args is System.Collections.IEnumerable busy && !(args is string)
                        ? System.Linq.Enumerable.ToArray(
                            System.Linq.Enumerable.Take(
                                System.Linq.Enumerable.Select(
                                    System.Linq.Enumerable.Cast<object>(busy),
                                    x => Convert.ToString(x)), 10))
                        : new string[0];
                    return null;
                case "files:space":
                    // Long turns a missing or non-numeric argument into an ArgumentException,
                    // which the page receives as an error.
                    return await files.Space(Long(args));
                case "files:begin":
                {
                    var d = args as Dictionary<string, object>;
                    // A missing name becomes "", but a missing size makes Long throw, so the call
                    // fails.
                    return await files.Begin(d != null && d.TryGetValue("name", out var nm) ? nm as string ?? "" : "",
                        Long(d != null && d.TryGetValue("size", out var sz) ? sz : null));
                }
                case "files:finish":
                    return await files.Finish((int)Long(args));
                case "files:abort":
                    return await files.Abort((int)Long(args));
                case "files:reveal":
                    return files.Reveal(args as string ?? "");
                case "bridge:current":
                    return bridge?.Current();
                case "bridge:answer":
                    {
                        var d = args as Dictionary<string, object>;
                        // The result is false unless the bridge exists and both id and allow are
                        // present; allow counts only when it is the boolean true.
                        return bridge != null && d != null && d.TryGetValue("id", out var bid)
                            && d.TryGetValue("allow", out var ball) && bridge.Answer(bid as string ?? "", ball is bool b && b);
                    }
                case "bridge:stop":
                    bridge?.Stop(args as string ?? "", "user");
                    return null;
                case "settings:get":
                    return settings.Snapshot();
                case "settings:set":
                    return settings.Set(args);
                case "input:available":
                    return true;

                case "sources:list":
                    // Only one source is offered: the primary screen, with a thumbnail that may be
                    // empty.
                    return new object[] { Source() };
                case "session:start":
                    return StartSession(args as Dictionary<string, object>);
                case "session:set-control":
                    // Control is granted only for a true argument during an active session with a
                    // known monitor; every refusal or revocation releases held input.
                    control = args is bool on && on && active && monitor != Rectangle.Empty;
                    if (!control) input.ReleaseAll();
                    return control;
                case "session:end":
                    EndSession();
                    return null;
                case "input:inject":
                    // Input is applied only while control is on; left clicks on this window's own
                    // caption buttons are handled by OwnCaption and never injected.
                    if (active && control && args is Dictionary<string, object> pt && !OwnCaption(pt))
                        input.Apply(pt, monitor);
                    return null;
                case "clipboard:read":
                    return ClipboardRead();
                case "clipboard:write":
                    return ClipboardWrite(args as string ?? "");

                case "indicator:show":
                    ShowIndicator(args as Dictionary<string, object>);
                    return null;
                case "indicator:hide":
                    HideIndicator();
                    return null;
                case "attention":
                    Attention();
                    return null;
                case "open-external":
                    Host.Open(args as string);
                    return null;
            }
            // Unknown methods throw, so the page gets "unknown call" followed by the method name
            // as its error.
            throw new InvalidOperationException("unknown call " + method);
        }

        private Dictionary<string, object> Source()
        {
            // Stays empty if capturing or encoding fails, so the source still lists without a
            // picture.
            var small = "";
            try
            {
                var b = Screen.PrimaryScreen.Bounds;
                using (var full = new Bitmap(b.Width, b.Height))
                {
                    using (var g = Graphics.FromImage(full)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                    const int W = 320;
                    // The height keeps the aspect ratio: a 1920 by 1080 screen gives a 320 by 180
                    // thumbnail. Math.Max keeps both the divisor and the result at 1 or more.
                    var h = Math.Max(1, b.Height * W / Math.Max(1, b.Width));
                    using (var resized = new Bitmap(full, W, h))
                    using (var ms = new System.IO.MemoryStream())
                    {
                        resized.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        small = "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch (Exception) { }
            return new Dictionary<string, object>
            {
                ["id"] = "screen", ["name"] = "Screen", ["index"] = 1, ["kind"] = "screen",
                ["displayId"] = "", ["thumbnail"] = small,
            };
        }

        private Dictionary<string, object> StartSession(Dictionary<string, object> d)
        {
            // The session counts as active even when no arguments arrive; a missing kind means
            // "screen", but a non-string kind becomes null and gets no monitor.
            active = true;
            var kind = d != null && d.TryGetValue("kind", out var k) ? k as string : "screen";
            var display = d != null && d.TryGetValue("displayId", out var x) ? x as string : "";
            bool ctl = d != null && d.TryGetValue("control", out var c) && c is bool cb && cb;
            var w = Int(d, "width"); var h = Int(d, "height");
            // Only screen sessions look for a monitor; other kinds stay watch-only with an empty
            // monitor.
            Screen s = kind == "screen" ? PickScreen(display, w, h) : null;
            monitor = s?.Bounds ?? Rectangle.Empty;
            control = ctl && s != null;   // ask for a screen the helper cannot locate => watch-only
            captionHit = 0;
            // Resetting blocked to null makes the first probe result that is not null emit an
            // event.
            blocked = null;
            blockedTimer.Start();
            return new Dictionary<string, object> { ["control"] = control };
        }

        private void PollBlocked()
        {
            // The timer stops itself once the session has ended.
            if (!active) { blockedTimer.Stop(); return; }
            string s = WinState.Probe();
            if (s == blocked) return;
            blocked = s;
            Emit("session:blocked", s);
        }

        // A remote left click on one of our own caption buttons is swallowed
        // and carried out from code: Down remembers the button, and only an Up
        // over the same button minimizes, maximizes/restores or closes.
        private bool OwnCaption(Dictionary<string, object> d)
        {
            // Only left mouse-down and mouse-up events are considered; a missing button counts as
            // left.
            var t = d.TryGetValue("kind", out var kk) ? kk as string : null;
            if (t != "mouse-down" && t != "mouse-up") return false;
            var b = d.TryGetValue("button", out var bb) ? bb as string ?? "left" : "left";
            if (b != "left") return false;
            int hit = CaptionButtonAt(input.Pointer);
            // A Down on a caption button is swallowed and remembered. A Down anywhere else clears
            // the memory and is passed through.
            if (t == "mouse-down") { captionHit = hit; return hit != 0; }
            int was = captionHit;
            captionHit = 0;
            // An Up with no remembered Down goes through. An Up after a swallowed Down is always
            // swallowed, but it only acts if it is still over the same button.
            if (was == 0) return false;
            if (hit == was)
            {
                // Close is posted rather than called so it runs after the current dispatch has
                // finished.
                if (hit == HTCLOSE) BeginInvoke(new Action(Close));
                else if (hit == HTMINBUTTON) WindowState = FormWindowState.Minimized;
                else WindowState = WindowState == FormWindowState.Maximized
                    ? FormWindowState.Normal : FormWindowState.Maximized;
            }
            return true;
        }

        // Which caption button of this form lies under the point, by the
        // title bar geometry; 0 when none or when another window is on top.
        private int CaptionButtonAt(Point p)
        {
            // The root of the window under the point must be this form; if another window covers
            // the point, no button is reported.
            var native = WindowFromPoint(p);
            if (native == IntPtr.Zero || GetAncestor(native, GA_ROOT) != Handle) return 0;
            var info = new TITLEBARINFOEX { cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(TITLEBARINFOEX)),
                rgstate = new int[6], rgrect = new RECT[6] };
            // The message fills the title bar button rectangles and states in screen coordinates,
            // the same space as the pointer.
            SendMessage(Handle, WM_GETTITLEBARINFOEX, IntPtr.Zero, ref info);
            // The slots of the info arrays are paired in order with the hit-test codes on the next
            // line.
            int[] indexes = { 2, 3, 5 };
            int[] codes = { HTMINBUTTON, HTMAXBUTTON, HTCLOSE };
            for (int i = 0; i < indexes.Length; i++)
            {
                var r = info.rgrect[indexes[i]];
                // Hidden or offscreen buttons are skipped; Right and Bottom are exclusive edges.
                if ((info.rgstate[indexes[i]] & (STATE_SYSTEM_INVISIBLE | STATE_SYSTEM_OFFSCREEN)) == 0 &&
                    p.X >= r.Left && p.X < r.Right && p.Y >= r.Top && p.Y < r.Bottom) return codes[i];
            }
            return 0;
        }

        private const int WM_GETTITLEBARINFOEX = 0x033F;
        private const int HTMINBUTTON = 8;
        private const int HTMAXBUTTON = 9;
        private const int HTCLOSE = 20;
        private const int STATE_SYSTEM_INVISIBLE = 0x00008000;
        private const int STATE_SYSTEM_OFFSCREEN = 0x00010000;
        private const uint GA_ROOT = 2;

        /// <summary>
        /// Missing, null or unconvertible values yield 0: "1080" gives 1080, while "abc" gives 0.
        /// </summary>
        private static int Int(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.TryGetValue(k, out var v) || v == null) return 0;
            try { return Convert.ToInt32(v); } catch (Exception) { return 0; }
        }

        private static long Long(object v)
        {
            // A null value throws "no number" and bad text throws "not a number"; other conversion
            // errors propagate unchanged.
            try { return Convert.ToInt64(v ?? throw new ArgumentException("no number")); }
            catch (FormatException) { throw new ArgumentException("not a number"); }
        }

        // displayId is screen:<index>:...; the index names \\.\DISPLAY<index+1>.
        // A named screen is taken when its aspect ratio fits the requested size;
        // otherwise exactly one screen of that size must exist.
        private static Screen PickScreen(string displayId, int w, int h)
        {
            var all = Screen.AllScreens;
            // With one monitor it is always used, whatever the id or size.
            if (all.Length == 1) return all[0];
            var m = System.Text.RegularExpressions.Regex.Match(displayId ?? "", @"^screen:(\d+):");
            if (m.Success)
            {
                // For example "screen:1:0" names \\.\DISPLAY2.
                string name = @"\\.\DISPLAY" + (int.Parse(m.Groups[1].Value) + 1);
                var s = System.Linq.Enumerable.FirstOrDefault(all, x =>
                    x.DeviceName.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (s != null && Fits(s)) return s;
            }
            var matches = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(all, s => Same(s)));
            // Without a fitting named screen, the requested size must match exactly one screen;
            // two screens of that size give null, and the session becomes watch-only.
            return matches.Length == 1 ? matches[0] : null;

            bool Fits(Screen s)
            {
                // Without a usable size any screen fits. Otherwise the ratios must differ by less
                // than 0.02: 1920 by 1080 and 1280 by 720 both give about 1.778.
                return w > 0 && h > 0
                    ? Math.Abs((double)s.Bounds.Width / s.Bounds.Height - (double)w / h) < 0.02
                    : true;
            }

            bool Same(Screen s)
            {
                return s.Bounds.Width == w && s.Bounds.Height == h;
            }
        }

        /// <summary>
        /// Also runs when the form is closing, so a closed window never leaves input held or
        /// transfers open.
        /// </summary>
        private void EndSession()
        {
            active = control = false;
            monitor = Rectangle.Empty;
            blockedTimer.Stop();
            captionHit = 0;
            input.ReleaseAll();
            HideIndicator();
            // A transfer promised to a session that is gone has no meaning.
            files.AbortAll();
        }

        private static string ClipboardRead()
        {
            // The clipboard may be held by another process for a moment:
            // retry a few times, empty on give-up.
            for (int i = 0; i < 5; i++)
            {
                // Five tries with 40 ms pauses wait at most about 200 ms before giving up.
                try { return Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
                catch (System.Runtime.InteropServices.ExternalException) { System.Threading.Thread.Sleep(40); }
            }
            return "";
        }

        private static bool ClipboardWrite(string text)
        {
            // Text is cut to 1,000,000 characters; empty text clears the clipboard instead. The
            // result is true once a write succeeds.
            if (text.Length > 1000000) text = text.Substring(0, 1000000);
            for (int i = 0; i < 5; i++)
            {
                try { if (text.Length == 0) Clipboard.Clear(); else Clipboard.SetText(text); return true; }
                catch (System.Runtime.InteropServices.ExternalException) { System.Threading.Thread.Sleep(40); }
            }
            return false;
        }

        private void ShowIndicator(Dictionary<string, object> p)
        {
            // Missing or non-string values come through as null.
            string s(string key) => p != null && p.TryGetValue(key, out var v) ? v as string : null;
            if (indicator == null || indicator.IsDisposed)
            {
                // The indicator is created once and reused. Its end action only asks the page to
                // end the session, while its other action raises this window.
                indicator = new Indicator(() => Emit("session:end-request"), () => BringForward());
                indicator.Show();
            }
            indicator.SetText(s("text"), s("endLabel"), s("collapseLabel"), s("expandLabel"));
        }

        private void HideIndicator()
        {
            if (indicator != null && !indicator.IsDisposed) indicator.Close();
            // Clearing the field makes the next show build a new indicator.
            indicator = null;
        }

        private void BringForward()
        {
            // Restoring first keeps Activate from acting on a minimized window.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show(); Activate();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO info);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, ref TITLEBARINFOEX info);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
        private static extern IntPtr WindowFromPointNative(POINT p);
        /// <summary>
        /// Converts the Drawing point into the native POINT layout.
        /// </summary>
        private static IntPtr WindowFromPoint(Point p) => WindowFromPointNative(new POINT { X = p.X, Y = p.Y });

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct TITLEBARINFOEX
        {
            public int cbSize;
            public RECT rcTitleBar;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 6)]
            public int[] rgstate;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 6)]
            public RECT[] rgrect;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags, uCount, dwTimeout;
        }

        private void Attention()
        {
            BringForward();
            // cbSize is filled from the marshalled size of the struct, and the window flashes 5
            // times.
            var f = new FLASHWINFO { hwnd = Handle, dwFlags = 0x0F, uCount = 5 };
            f.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(f);
            FlashWindowEx(ref f);
        }

        private void RunSmoke()
        {
            var started = DateTime.UtcNow;
            // Ticks every 500 ms. Each tick stops the timer while the script runs so checks never
            // overlap, and restarts it only when no result is final.
            var t = new System.Windows.Forms.Timer { Interval = 500 };
            t.Tick += async (s, e) =>
            {
                t.Stop();
                string got = "";
                try
                {
                    // ExecuteScriptAsync returns the script's value as JSON, so the stringified
                    // object comes back as a JSON string and is decoded twice.
                    var raw = await web.CoreWebView2.ExecuteScriptAsync(
                        "JSON.stringify({id: window.__dorvevex ? window.__dorvevex.Host.id : null,"
                        + " mode: window.__dorvevex ? window.__dorvevex.settings.mode : null,"
                        + " input: window.__dorvevex ? window.__dorvevex.Host.inputAvailable : null,"
                        + " quick: document.body.classList.contains('quick'),"
                        + " remoteHidden: getComputedStyle(document.querySelector('.remote-desk')).display === 'none',"
                        + " lang: document.documentElement.lang})");
                    got = json.Deserialize<string>(raw) ?? "";
                }
                catch (Exception ex) { got = "error: " + ex.Message; }
                // Only object text is parsed; an error text or empty result leaves the state null
                // and the loop polls again.
                var st = got.StartsWith("{") ? json.Deserialize<Dictionary<string, object>>(got) : null;
                var id = st != null && st.TryGetValue("id", out var v) ? v as string : null;
                // A non-empty address means the page has finished starting; until then the loop
                // keeps polling up to 45 seconds after the start.
                if (!string.IsNullOrEmpty(id))
                {
                    // Quick mode, remote input and the hidden remote desk are part of "working".
                    var ok = Equals(st["mode"], "quick") && Equals(st["input"], true)
                        && Equals(st["quick"], true) && Equals(st["remoteHidden"], true);
                    // The line records version, address, browser runtime and the raw page state,
                    // whether the run passes or fails.
                    Finish((ok ? "PASS" : "FAIL") + " win32/x64 v" + Program.Version + ": address=" + id
                        + " webview2=" + runtime + " " + got, ok ? 0 : 1);
                }
                else if (DateTime.UtcNow - started > TimeSpan.FromSeconds(45))
                    Finish("FAIL no address in 45 s: " + got, 1);
                else t.Start();
            };
            t.Start();
        }

        private void Finish(string line, int code)
        {
            // The exit code is always kept; only smoke runs write the line and close.
            ExitCode = code;
            if (smoke == null) return;
            System.IO.File.WriteAllText(smoke, line);
            // Close is posted so it runs after the current handler returns.
            BeginInvoke(new Action(Close));
        }
    }
}
