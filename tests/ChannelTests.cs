/*
 * Checks the request channel through App: settings persist across a restart while hostKey cannot
 * be patched, and the start page is served. It then checks, through reflection on an uninitialized
 * MainForm, that its Serve handler answers 404 for unknown names and encoded dot paths.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace QuavoLin.QuickSupport.Tests
{
    public class ChannelTests
    {
        [Fact]
        public void SettingsAreKeptAcrossARestartAndHostKeyIsNotPatchable()
        {
            var home = App.Temp();
            string key;
            using (var app = new App(home))
            {
                var first = (Dictionary<string, object>)app.Result("settings:get");
                key = (string)first["hostKey"];
                // A fresh host key is 48 lowercase hex digits; the later checks rely on it staying
                // the same.
                Assert.Matches("^[0-9a-f]{48}$", key);
                Assert.Equal("1.0.0", first["appVersion"]);
                var set = (Dictionary<string, object>)app.Result("settings:set", new { displayName = "Ann", hostKey = "mine" });
                Assert.Equal("Ann", set["displayName"]);
                // The hostKey in the patch is ignored and the stored key is returned.
                Assert.Equal(key, set["hostKey"]);
                // An unknown method comes back as an error reply, which Call returns rather than
                // throwing.
                Assert.Equal("unknown call nope", app.Call("nope")["error"]);
            }
            // A second App on the same home shows that the settings were written to disk.
            using (var app = new App(home))
            {
                var again = (Dictionary<string, object>)app.Result("settings:get");
                Assert.Equal("Ann", again["displayName"]);
                Assert.Equal(key, again["hostKey"]);
            }
        }

        [Fact]
        public void ThePageIsServed()
        {
            using (var app = new App())
                app.Stderr("https://quicksupport.dorvevex.example/index.html 200 OK");
        }

        // The window's own handler on a core of the stand-in's: the stand-in never asks for
        // another address by itself.
        [Theory]
        [InlineData("missing.js")]
        [InlineData("..%2Fweb%2Findex.html")]
        public async System.Threading.Tasks.Task MissingNamesAndDotPathsAreNotFound(string path)
        {
            // GetUninitializedObject skips the form's constructor, so only env is set by hand
            // before Serve is bound.
            var form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            typeof(MainForm).GetField("env", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(form, await CoreWebView2Environment.CreateAsync());
            var serve = typeof(MainForm).GetMethod("Serve", BindingFlags.NonPublic | BindingFlags.Instance);
            var web = new Microsoft.Web.WebView2.WinForms.WebView2();
            await web.EnsureCoreWebView2Async();
            var core = web.CoreWebView2;
            core.AddWebResourceRequestedFilter("https://quicksupport.dorvevex.example/*", CoreWebView2WebResourceContext.All);
            // Serve is bound to that form as the handler; the handler added after it reads the
            // status Serve set, because handlers run in the order they were added.
            core.WebResourceRequested += (EventHandler<CoreWebView2WebResourceRequestedEventArgs>)
                serve.CreateDelegate(typeof(EventHandler<CoreWebView2WebResourceRequestedEventArgs>), form);
            int status = 0;
            core.WebResourceRequested += (s, e) => status = e.Response.StatusCode;
            core.Navigate("https://quicksupport.dorvevex.example/index.html");
            // Checked straight after Navigate, so the check assumes both handlers have run before
            // Navigate returns.
            Assert.Equal(200, status);
            core.Navigate("https://quicksupport.dorvevex.example/" + path);
            Assert.Equal(404, status);
        }
    }
}
