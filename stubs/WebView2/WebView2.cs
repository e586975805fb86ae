// A plain stand-in for the WebView2 runtime, a browser that this machine lacks: only the members
// that QuickSupport uses, in the real package's shapes. It runs no script. The page's side of the
// web-message channel goes over standard input (each line one WebMessageReceived) and standard
// output (each PostWebMessageAsJson one line); navigations are written to standard error.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

#pragma warning disable CS0067 // the events that only a real browser raises

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
            Language = language;
        }
        public string AdditionalBrowserArguments { get; set; }
        public string Language { get; set; }
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) =>
            "stand-in (no browser)";

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) =>
            Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode,
            string ReasonPhrase, string Headers) =>
            new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase };
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest { Uri = uri }; }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ContextMenuItem
    {
        public string Name { get; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }

        // Throws, as the real one does, when the message is not a string.
        public string TryGetWebMessageAsString() =>
            new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<object>(WebMessageAsJson) as string
            ?? throw new ArgumentException("the message is not a string");
    }

    public class CoreWebView2
    {
        private readonly Control owner;
        private readonly List<Regex> filters = new List<Regex>();
        private readonly List<string> scripts = new List<string>();
        private string document;
        private Thread reader;

        internal CoreWebView2(Control owner) { this.owner = owner; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) =>
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase));

        // The script is kept for documents to come, though nothing here runs it.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript) =>
            Task.FromException<string>(new NotSupportedException("the WebView2 stand-in has no script engine"));

        public void Navigate(string uri)
        {
            var start = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) { Console.Error.WriteLine(uri + " cancelled"); return; }
            document = uri;
            var status = "no response";
            if (filters.Any(f => f.IsMatch(uri)))
            {
                var e = new CoreWebView2WebResourceRequestedEventArgs(uri);
                WebResourceRequested?.Invoke(this, e);
                if (e.Response != null) status = e.Response.StatusCode + " " + e.Response.ReasonPhrase;
            }
            Console.Error.WriteLine(uri + " " + status);
            if (reader == null) (reader = new Thread(Read) { IsBackground = true }).Start();
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (Console.Out) { Console.Out.WriteLine(webMessageAsJson); Console.Out.Flush(); }
        }

        // Each line of standard input is one message from the current document, raised on the UI
        // thread; reading stops at its end or once the window is gone.
        private void Read()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var e = new CoreWebView2WebMessageReceivedEventArgs(document, line);
                try { owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, e))); }
                catch (Exception) { return; }
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
