/*
 * Covers update checks end to end against an HTTP site on this machine, and the UpdateRules
 * helpers directly: version comparison, manifest naming, the offer, force or stale decision,
 * swapping the executable and signature checks. Manifest builds a manifest whose single Windows
 * file is named after its version, so the tests change one field at a time to reach each rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace QuavoLin.QuickSupport.Tests
{
    public class UpdateTests
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// The defaults give a valid schema-1 manifest for 1.2.0 with no critical minimum; each
        /// parameter changes or breaks one rule.
        /// </summary>
        private static string Manifest(string version = "1.2.0", string critical = "", string published = "2026-12-01T00:00:00Z",
            object schema = null, string fileName = null) =>
            Json.Serialize(new Dictionary<string, object>
            {
                ["schema"] = schema ?? 1, ["version"] = version, ["published"] = published, ["critical_min"] = critical,
                ["platforms"] = new { win = new { version, files = new[] { new { kind = "quick",
                    name = fileName ?? "dorveVex-QuickSupport-" + version + ".exe", size = 10, sha256 = new string('a', 64) } } } },
            });

        [Theory]
        [InlineData("1.2.0", false)]
        [InlineData("0.9.0", false)]
        [InlineData("1.2.0", true)]
        public void TheCheckAgainstASiteOnThisMachineOffersOnlyANewerVersion(string latest, bool signedManifest)
        {
            // Binding to port 0 lets the system pick a free port, which is then released for
            // HttpListener to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var asked = new List<string>();
            var site = new HttpListener();
            site.Prefixes.Add("http://127.0.0.1:" + port + "/");
            site.Start();
            // A forcing manifest whose signature does not verify.
            var files = new Dictionary<string, string>
            {
                ["/download/latest.json"] = "{\"version\":\"" + latest + "\"" + (signedManifest ? ",\"manifest\":\"update-1.2.0.json\"}" : "}"),
                ["/download/update-1.2.0.json"] = Manifest(critical: "1.1.0"),
                ["/download/update-1.2.0.json.sig"] = Convert.ToBase64String(new byte[64]),
            };
            // Serve takes one request and re-arms before answering, so requests keep being served;
            // once the listener is closed, EndGetContext throws and the loop stops.
            site.BeginGetContext(Serve, null);
            void Serve(IAsyncResult r)
            {
                HttpListenerContext c;
                try { c = site.EndGetContext(r); site.BeginGetContext(Serve, null); } catch (Exception) { return; }
                // Paths are recorded so the test can check whether the signature was fetched.
                lock (asked) asked.Add(c.Request.Url.AbsolutePath);
                var body = files.TryGetValue(c.Request.Url.AbsolutePath, out var b) ? Encoding.UTF8.GetBytes(b) : null;
                c.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
            try
            {
                // The env pair points the program's update checks at this site.
                using (var app = new App(null, "QUAVOLIN_UPDATE_URL", "http://127.0.0.1:" + port))
                {
                    var offer = app.Result("update:check") as Dictionary<string, object>;
                    // Against the running 1.0.0, 0.9.0 is not newer, so nothing is offered.
                    if (latest == "0.9.0") Assert.Null(offer);
                    else Assert.Equal("1.2.0", offer["version"]);
                    // The signed manifest sets a critical_min above the running version, yet the
                    // state stays idle, so that manifest is not acted on.
                    Assert.Equal("idle", ((Dictionary<string, object>)app.Result("update:state"))["state"]);
                    // The signature is fetched only when latest.json names a manifest.
                    lock (asked) Assert.Equal(signedManifest, asked.Contains("/download/update-1.2.0.json.sig"));
                }
            }
            finally { site.Close(); }
        }

        [Theory]
        [InlineData("1.0.0", "updated")]
        [InlineData("1.1.0", "failed")]
        public void AfterRestartReportsTheNoteOnce(string to, string outcome)
        {
            var home = App.Temp();
            var data = Directory.CreateDirectory(Path.Combine(home, ".local", "share", "dorveVex QuickSupport")).FullName;
            // A pending-update note like the one left before a restart; its to version decides the
            // outcome.
            File.WriteAllText(Path.Combine(data, "update-pending.json"), "{\"from\":\"0.9.0\",\"to\":\"" + to + "\"}");
            using (var app = new App(home))
            {
                var after = (Dictionary<string, object>)app.Result("update:after");
                // A to equal to the running 1.0.0 reports updated, and anything else reports
                // failed, each under a single key.
                Assert.Equal(to, after[outcome]);
                Assert.Single(after);
                // The note is reported once: the second call returns null and the file is deleted.
                Assert.Null(app.Result("update:after"));
                Assert.False(File.Exists(Path.Combine(data, "update-pending.json")));
            }
        }

        [Fact]
        public void NewerComparesNumbersAndRejectsMalformedInput()
        {
            // Parts compare as numbers, so 10 beats 9; equal versions, two-part versions and null
            // are not newer.
            Assert.True(UpdateRules.Newer("1.10.0", "1.9.9"));
            Assert.False(UpdateRules.Newer("1.9.9", "1.10.0"));
            Assert.False(UpdateRules.Newer("1.0.0", "1.0.0"));
            Assert.False(UpdateRules.Newer("2.0", "1.0.0"));
            Assert.False(UpdateRules.Newer(null, "1.0.0"));
        }

        [Fact]
        public void ManifestNameIsOnlyABareName()
        {
            // Only a bare file name passes; a path part, a query or non-JSON input gives null.
            Assert.Equal("update-1.2.3.json", UpdateRules.ManifestName("{\"manifest\":\"update-1.2.3.json\"}"));
            Assert.Null(UpdateRules.ManifestName("{\"manifest\":\"../update-1.2.3.json\"}"));
            Assert.Null(UpdateRules.ManifestName("{\"manifest\":\"update-1.2.3.json?x\"}"));
            Assert.Null(UpdateRules.ManifestName("not json"));
        }

        [Fact]
        public void DecideOffersForcesAndRefusesStaleManifests()
        {
            var offer = UpdateRules.Decide(Manifest(), "1.0.0", null, null);
            // offer.File is the file entry taken from the manifest.
            Assert.Equal("offer", offer.Action);
            Assert.Equal("dorveVex-QuickSupport-1.2.0.exe", offer.File.Name);
            Assert.Equal("none", UpdateRules.Decide(Manifest(), "1.2.0", null, null).Action);
            // Below critical_min the update is forced; at critical_min it is only offered.
            Assert.Equal("force", UpdateRules.Decide(Manifest(critical: "1.1.0"), "1.0.0", null, null).Action);
            Assert.Equal("offer", UpdateRules.Decide(Manifest(critical: "1.1.0"), "1.1.0", null, null).Action);
            // In these cases, a published time earlier than the given one, or a critical_min below
            // the given version, makes the manifest stale.
            Assert.Equal("stale", UpdateRules.Decide(Manifest(), "1.0.0", "2026-12-02T00:00:00Z", null).Action);
            Assert.Equal("stale", UpdateRules.Decide(Manifest(critical: "1.0.5"), "1.0.0", null, "1.1.0").Action);
        }

        [Fact]
        public void DecideThrowsOnABadManifest()
        {
            // A schema other than 1, a two-part version, or a file not named after the version
            // each throw.
            Assert.Throws<InvalidDataException>(() => UpdateRules.Decide(Manifest(schema: 2), "1.0.0", null, null));
            Assert.Throws<InvalidDataException>(() => UpdateRules.Decide(Manifest(version: "1.2"), "1.0.0", null, null));
            Assert.Throws<InvalidDataException>(() => UpdateRules.Decide(Manifest(fileName: "other.exe"), "1.0.0", null, null));
        }

        [Fact]
        public void SwapThenUnswapPutsTheOriginalBackAndABadCopyNeverReplacesIt()
        {
            var dir = App.Temp();
            string exe = Path.Combine(dir, "app.exe"), fresh = Path.Combine(dir, "fresh.exe");
            File.WriteAllText(exe, "old");
            File.WriteAllText(fresh, "new");
            // A hash that does not match the new copy throws, keeping the old file and leaving no
            // .new file behind.
            Assert.Throws<IOException>(() => UpdateRules.Swap(exe, fresh, new string('0', 64)));
            Assert.Equal("old", File.ReadAllText(exe));
            Assert.False(File.Exists(exe + ".new"));
            // Sha256File gives the matching hash, so this swap goes through.
            UpdateRules.Swap(exe, fresh, UpdateRules.Sha256File(fresh));
            Assert.Equal("new", File.ReadAllText(exe));
            // Unswap brings back the old contents, so Swap must keep the original somewhere.
            UpdateRules.Unswap(exe);
            Assert.Equal("old", File.ReadAllText(exe));
        }

        // Mono has no CngKey, so only the rejections can be checked here.
        [Fact]
        public void VerifyRejectsBadSignaturesAndNoKeys()
        {
            var key = new[] { Convert.ToBase64String(new byte[64]) };
            var bytes = Encoding.UTF8.GetBytes("{}");
            // Non-base64 text, a 63-byte signature and an empty key list each return false rather
            // than throwing.
            Assert.False(UpdateRules.Verify(bytes, "not base64!", key));
            Assert.False(UpdateRules.Verify(bytes, Convert.ToBase64String(new byte[63]), key));
            Assert.False(UpdateRules.Verify(bytes, Convert.ToBase64String(new byte[64]), new string[0]));
        }
    }
}
