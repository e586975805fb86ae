// Self-update for QuickSupport.exe.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QuavoLin.QuickSupport
{
    // ---- Rules: version comparison, signature check, manifest
    // decision and the file swap. ---------------------------------
    internal sealed class UpdateFile
    {
        /// <summary>
        /// Size is in bytes and Sha256 is 64 lowercase hex characters. Decide fills these fields
        /// only after checking them.
        /// </summary>
        public string Name; public long Size; public string Sha256;
    }
    internal sealed class UpdateDecision
    {
        /// <summary>
        /// "stale" means the manifest is older than what was already seen. Check then drops the
        /// signed result and keeps whatever offer it already had.
        /// </summary>
        public string Action = "none";   // none | offer | force | stale
        public string Version;
        public UpdateFile File;
        public Dictionary<string, object> Note;
        /// <summary>
        /// Published is kept as the manifest's raw text. CriticalMin is "" when the manifest has
        /// none. SaveSeen persists both.
        /// </summary>
        public string Published, CriticalMin;
    }
    internal static class UpdateRules
    {
        /// <summary>
        /// Exactly three dot-separated numeric parts: "2.3.1" matches, while "2.3" and "v2.3.1" do
        /// not.
        /// </summary>
        internal static readonly Regex VersionRe = new Regex(@"^\d+\.\d+\.\d+$");
        internal static readonly Regex ManifestRe = new Regex(@"^update-\d+\.\d+\.\d+\.json$");

        /// <summary>
        /// Compares the parts numerically, left to right, and returns true only when a is strictly
        /// greater. For example, Newer("2.10.0", "2.9.5") sees 2 = 2, then 10 &gt; 9, and returns
        /// true. Null or malformed input returns false, so callers treat it as not newer.
        /// </summary>
        internal static bool Newer(string a, string b)
        {
            if (a == null || b == null || !VersionRe.IsMatch(a) || !VersionRe.IsMatch(b)) return false;
            var x = a.Split('.').Select(int.Parse).ToArray();
            var y = b.Split('.').Select(int.Parse).ToArray();
            for (int i = 0; i < 3; i++)
                if (x[i] != y[i]) return x[i] > y[i];
            return false;
        }

        // Any of the site keys may sign, so a key rotation needs no parallel release.
        internal static bool Verify(byte[] bytes, string sigB64, string[] keys)
        {
            byte[] sig;
            try { sig = Convert.FromBase64String((sigB64 ?? "").Trim()); } catch (FormatException) { return false; }
            // The signature must be the raw r and s values, 32 bytes each.
            if (sig.Length != 64) return false;
            foreach (var k in keys ?? new string[0])
            {
                try
                {
                    byte[] raw = Convert.FromBase64String(k);
                    // Each key must be the raw X and Y coordinates, 32 bytes each. Keys of any
                    // other length are skipped.
                    if (raw.Length != 64) continue;
                    // magic + cbKey + X + Y
                    var blob = new byte[8 + 64];
                    BitConverter.GetBytes(0x31534345).CopyTo(blob, 0);   // 'ECS1', little-endian
                    // cbKey: the length of one coordinate in bytes.
                    BitConverter.GetBytes(32).CopyTo(blob, 4);
                    Buffer.BlockCopy(raw, 0, blob, 8, 64);
                    using (var key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                    using (var ecdsa = new ECDsaCng(key)
                    {
                        HashAlgorithm = CngAlgorithm.Sha256
                    })
                        if (ecdsa.VerifyData(bytes, sig)) return true;
                }
                catch (Exception) { }
            }
            // Also reached with an empty or null key list.
            return false;
        }

        // The manifest's name from latest.json, accepted only as a
        // bare update-x.y.z.json.
        internal static string ManifestName(string latestJson)
        {
            try
            {
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(latestJson);
                object m;
                string n = d != null && d.TryGetValue("manifest", out m) ? m as string : null;
                // Returns null for bad JSON, a missing or non-string field, or anything with a
                // path in it. This way only a bare file name is ever appended to the download
                // path.
                return n != null && ManifestRe.IsMatch(n) ? n : null;
            }
            catch (Exception) { return null; }
        }

        static string Str(Dictionary<string, object> d, string k)
        {
            // Null for a null dictionary, a missing key or a non-string value.
            object v; return d != null && d.TryGetValue(k, out v) ? v as string : null;
        }

        // The clock moves forward only: an endpoint that rolls back
        // cannot reissue an expired block.
        internal static UpdateDecision Decide(string manifestJson, string current,
            string seenPublished, string seenCritical)
        {
            // Validates the manifest and throws InvalidDataException when it is malformed. It then
            // checks for rollback against the seen values, reads the win entry and sets Action.
            // Check catches every throw from here.
            var d = new UpdateDecision();
            var m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(manifestJson);
            object schema;
            // Convert.ToInt32 accepts both the number 1 and the string "1".
            if (m == null || !m.TryGetValue("schema", out schema) || Convert.ToInt32(schema) != 1)
                throw new InvalidDataException("unknown schema");
            string latest = Str(m, "version"),
                   published = Str(m, "published"),
                   critical = Str(m, "critical_min") ?? "";
            DateTime when;
            if (!VersionRe.IsMatch(latest ?? "") || published == null ||
                !DateTime.TryParse(published, null, System.Globalization.DateTimeStyles.RoundtripKind, out when))
                throw new InvalidDataException("bad manifest");
            // critical_min may be absent, but it must never name a version above the manifest's
            // own version.
            if (critical != "" && (!VersionRe.IsMatch(critical) || Newer(critical, latest)))
                throw new InvalidDataException("bad critical_min");
            d.Published = published;
            d.CriticalMin = critical;

            DateTime seen;
            // A manifest published before the last one seen is stale. An equal timestamp passes.
            if (!string.IsNullOrEmpty(seenPublished) &&
                DateTime.TryParse(seenPublished, null, System.Globalization.DateTimeStyles.RoundtripKind, out seen) && when < seen)
            { d.Action = "stale"; return d; }
            if (!string.IsNullOrEmpty(seenCritical))
            {
                string floor = critical == "" ? "0.0.0" : critical;
                // For example, with seenCritical 2.1.0 and a manifest that has no critical_min,
                // the floor is 0.0.0 and the manifest is rejected as stale.
                if (Newer(seenCritical, floor)) { d.Action = "stale"; return d; }
            }

            object ps, pw;
            var platforms = m.TryGetValue("platforms", out ps) ? ps as Dictionary<string, object> : null;
            var win = platforms != null && platforms.TryGetValue("win", out pw) ? pw as Dictionary<string, object> : null;
            // With no win entry the result is "none", with Published and CriticalMin still set for
            // SaveSeen.
            if (win == null) return d;
            string wv = Str(win, "version");
            if (!VersionRe.IsMatch(wv ?? "") || Newer(wv, latest))
                throw new InvalidDataException("bad win version");

            // Nothing newer than the running build.
            if (!Newer(wv, current)) return d;
            d.Version = wv;
            d.Action = "offer";
            object fs;
            // A string is excluded because it is itself IEnumerable, of its characters.
            var files = win.TryGetValue("files", out fs) && !(fs is string) ? fs as IEnumerable : null;
            if (files != null)
                foreach (var item in files)
                {
                    var f = item as Dictionary<string, object>;
                    // Only entries of kind "quick" count. If several are valid, the last one wins.
                    if (f == null || Str(f, "kind") != "quick") continue;
                    string nm = Str(f, "name"), sha = Str(f, "sha256");
                    object z; long size = f.TryGetValue("size", out z) ? Convert.ToInt64(z) : 0;
                    // For wv 2.3.1 the name must be dorveVex-QuickSupport-2.3.1.exe. The hash must
                    // be 64 lowercase hex characters to match Sha256File.
                    if (nm != "dorveVex-QuickSupport-" + wv + ".exe" || size <= 0 ||
                        sha == null || !Regex.IsMatch(sha, "^[0-9a-f]{64}$"))
                        throw new InvalidDataException("bad file entry");
                    // A malformed quick entry throws rather than being skipped, so one bad entry
                    // rejects the whole manifest.
                    d.File = new UpdateFile { Name = nm, Size = size, Sha256 = sha };
                }
            object cn;
            // The note is kept only when it is a JSON object.
            d.Note = m.TryGetValue("critical_note", out cn) ? cn as Dictionary<string, object> : null;

            // Force only if the running build is below the floor AND the
            // target clears it.
            if (critical != "" && Newer(critical, current) && !Newer(critical, wv) && d.File != null)
                d.Action = "force";
            return d;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, the same format Decide requires of the manifest
        /// hash.
        /// </summary>
        internal static string Sha256File(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(fs).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Copies the download next to exe as .new and checks its hash again. It then renames exe
        /// to .old and moves .new into place, records the .old path for Unswap, and throws on any
        /// failed step.
        /// </summary>
        internal static void Swap(string exe, string fresh, string sha256)
        {
            string @new = exe + ".new", old = exe + ".old";
            // Clears a leftover .new from an earlier attempt; File.Copy would otherwise fail.
            if (File.Exists(@new)) File.Delete(@new);
            File.Copy(fresh, @new);
            if (Sha256File(@new) != sha256) { File.Delete(@new); throw new IOException("copy check failed"); }
            try { if (File.Exists(old)) File.Delete(old); }
            catch (IOException) { old = exe + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".old"; }
            catch (UnauthorizedAccessException) { old = exe + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + ".old"; }
            File.Move(exe, old);
            try { File.Move(@new, exe); }
            catch (Exception) { File.Move(old, exe); throw; }   // back out, and leave the app runnable
            LastOld = old;
        }

        /// <summary>
        /// Set only after a completed Swap. Unswap uses it to put the previous file back.
        /// </summary>
        internal static string LastOld;
        internal static void Unswap(string exe)
        {
            // Does nothing when no swap happened in this process or the backup is gone.
            if (LastOld == null || !File.Exists(LastOld)) return;
            if (File.Exists(exe)) File.Delete(exe);
            File.Move(LastOld, exe);
        }

        // Network paths and folders that cannot be written to are refused.
        internal static bool CanSwap(string exe)
        {
            try
            {
                string dir = Path.GetDirectoryName(exe);
                // UNC paths start with two backslashes.
                if (dir.StartsWith(@"\\")) return false;
                if (new DriveInfo(Path.GetPathRoot(dir)).DriveType == DriveType.Network) return false;
                // Writing and deleting a probe file tests write access directly.
                string probe = Path.Combine(dir, ".dorvevex-write-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    // ---- The state machine: one state, one tick. ------------------
    internal sealed class UpdateMachine
    {
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly Action<Dictionary<string, object>> emit;
        readonly Func<bool> busy;
        readonly Action quit;
        /// <summary>
        /// Drives the pending wait and the countdown at one tick per second. Tick stops it in any
        /// other state.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        readonly static Random random = new Random();
        /// <summary>
        /// Runs the periodic checks. The constructor sets its interval.
        /// </summary>
        readonly System.Windows.Forms.Timer hourly = new System.Windows.Forms.Timer();
        readonly string site;
        readonly string[] keys;
        readonly bool fast;
        /// <summary>
        /// Set by Check only for forced updates. Base, Start and Retry read it.
        /// </summary>
        UpdateDecision decision;   // forced decision pending or downloading
        /// <summary>
        /// A random delay of up to five minutes after a forced decision before the countdown may
        /// begin.
        /// </summary>
        DateTime readyAt;
        /// <summary>
        /// Seconds left in the countdown.
        /// </summary>
        int left;
        /// <summary>
        /// Set replaces this whole dictionary, so readers never see a partly built state.
        /// </summary>
        Dictionary<string, object> state = new Dictionary<string, object> { ["state"] = "idle" };
        Dictionary<string, object> offer;   // optional update, never downloaded here

        internal UpdateMachine(Action<Dictionary<string, object>> emit, Func<bool> busy, Action quit)
        {
            this.emit = emit; this.busy = busy; this.quit = quit;
            site = Program.UpdateSite;
            keys = Program.UpdateSiteKeys;
            fast = Program.UpdateFast;
            timer.Tick += delegate { Tick(); };
            // random.Next(10) gives 0 to 9, so the interval is 55 to 64 minutes. Fast mode uses
            // 1.5 seconds.
            hourly.Interval = fast ? 1500 : (55 + random.Next(10)) * 60000;
            hourly.Tick += async delegate { await Check(); };
        }

        string StateName { get { return state["state"] as string; } }

        /// <summary>
        /// True from the countdown through installing. Check will not adopt a new forced decision
        /// while this holds.
        /// </summary>
        internal bool Updating { get { return StateName == "counting" || StateName == "downloading" || StateName == "verifying" || StateName == "installing"; } }
        /// <summary>
        /// Returns a copy, so callers cannot change the machine's state.
        /// </summary>
        internal Dictionary<string, object> State { get { return new Dictionary<string, object>(state); } }
        internal Dictionary<string, object> Offer { get { return offer; } }

        // 5 s, then every 1 h +/- 5 min.
        internal void StartChecks()
        {
            // The hourly timer starts at once. A separate one-shot timer runs the first check,
            // then stops and disposes itself.
            hourly.Start();
            var first = new System.Windows.Forms.Timer { Interval = fast ? 500 : 5000 };
            first.Tick += async delegate { first.Stop(); first.Dispose(); await Check(); };
            first.Start();
        }

        void Set(Dictionary<string, object> s)
        {
            // The stored dictionary is kept, and listeners get a copy of it.
            state = s;
            emit(new Dictionary<string, object>(s));
        }
        Dictionary<string, object> Base(string name)
        {
            // Needs decision to be set. Every caller runs only in states that Check or Start reach
            // with a decision present.
            return new Dictionary<string, object> { ["state"] = name, ["version"] = decision.Version, ["note"] = decision.Note };
        }

        /// <summary>
        /// A non-success status becomes an IOException. The whole body is read into memory.
        /// </summary>
        static async Task<byte[]> Get(HttpClient http, string url)
        {
            using (var r = await http.GetAsync(url))
            {
                if (!r.IsSuccessStatusCode) throw new IOException("HTTP " + (int)r.StatusCode);
                return await r.Content.ReadAsByteArrayAsync();
            }
        }

        static string SeenFile { get { return Path.Combine(Program.DataDir, "update-seen.json"); } }
        static string NoteFile { get { return Path.Combine(Program.DataDir, "update-pending.json"); } }
        Dictionary<string, object> LoadSeen()
        {
            try { return json.Deserialize<Dictionary<string, object>>(File.ReadAllText(SeenFile)) ?? new Dictionary<string, object>(); }
            catch (Exception) { return new Dictionary<string, object>(); }
        }
        void SaveSeen(Dictionary<string, object> seen, UpdateDecision d)
        {
            // The saved values only move forward. Published keeps the later timestamp, and
            // critical_min is raised but never lowered or cleared. For example, seen 2.1.0 and a
            // new 2.0.0 keeps 2.1.0.
            string prev = Seen(seen, "published");
            if (prev == null || DateTime.Parse(d.Published, null, System.Globalization.DateTimeStyles.RoundtripKind)
                > DateTime.Parse(prev, null, System.Globalization.DateTimeStyles.RoundtripKind))
                seen["published"] = d.Published;
            string c = Seen(seen, "critical_min");
            if (!string.IsNullOrEmpty(d.CriticalMin) && (c == null || UpdateRules.Newer(d.CriticalMin, c)))
                seen["critical_min"] = d.CriticalMin;
            // A failed write is ignored, so the check still completes.
            try { Directory.CreateDirectory(Program.DataDir); File.WriteAllText(SeenFile, json.Serialize(seen)); }
            catch (Exception) { }
        }
        static string Seen(Dictionary<string, object> s, string k)
        {
            object v; return s.TryGetValue(k, out v) ? v as string : null;
        }

        /// <summary>
        /// While pending, it waits for the app to be idle and for readyAt, then starts a countdown
        /// of 30 (3 in fast mode). Each tick subtracts one and calls Start at zero, so the install
        /// begins about 30 seconds later. Busy during the countdown drops back to pending. Because
        /// readyAt has already passed by then, the full countdown restarts on the next idle tick.
        /// </summary>
        void Tick()
        {
            string s = StateName;
            if (s == "pending")
            {
                if (busy() || DateTime.UtcNow < readyAt) return;
                left = fast ? 3 : 30;
                var d = Base("counting"); d["left"] = left; Set(d);
            }
            else if (s == "counting")
            {
                if (busy()) { Set(Base("pending")); return; }
                left -= 1;
                if (left <= 0) { Start(); return; }
                var d = Base("counting"); d["left"] = left; Set(d);
            }
            else timer.Stop();
        }

        // ---- Check: strictly separate from the download. --------
        internal async Task<Dictionary<string, object>> Check()
        {
            try
            {
                // Adds TLS 1.2 to the protocols already enabled, without removing any.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var enc = Encoding.UTF8;
                    byte[] latestRaw = await Get(http, site + "/download/latest.json");
                    string latestText = enc.GetString(latestRaw);
                    var latest = json.Deserialize<Dictionary<string, object>>(latestText);
                    object w;
                    string lv = latest != null && latest.TryGetValue("version", out w) ? w as string : null;
                    // This offer comes from the unsigned latest.json alone. It is what gets
                    // returned if any later step fails.
                    offer = UpdateRules.Newer(lv, Program.Version)
                        ? new Dictionary<string, object> { ["version"] = lv, ["url"] = "https://dorvevex.com" }
                        : null;

                    string name = UpdateRules.ManifestName(latestText);
                    if (name == null) return offer;
                    byte[] bytes = await Get(http, site + "/download/" + name);
                    byte[] sigRaw = await Get(http, site + "/download/" + name + ".sig");
                    string sigText = enc.GetString(sigRaw);
                    bool ok = UpdateRules.Verify(bytes, sigText, keys);
                    // An unverified manifest is ignored. Only the unsigned offer is returned.
                    if (!ok) return offer;

                    var seen = LoadSeen();
                    var d = UpdateRules.Decide(enc.GetString(bytes), Program.Version,
                        Seen(seen, "published"), Seen(seen, "critical_min"));
                    if (d.Action == "stale") return offer;
                    // The seen values are saved only after the signature and Decide have both
                    // passed, and the manifest is not stale.
                    SaveSeen(seen, d);
                    // The signed result replaces the unsigned offer. Both "offer" and "force"
                    // produce an offer, and "none" clears it.
                    offer = d.Action == "none" ? null : new Dictionary<string, object>
                    { ["version"] = d.Version, ["url"] = "https://dorvevex.com" };

                    if (d.Action == "force" && !Updating)
                    {
                        decision = d;
                        // A repeat check while pending refreshes the decision but keeps the
                        // earlier readyAt.
                        if (StateName != "pending")
                        {
                            // 0 to 300000 ms, which is up to five minutes.
                            readyAt = DateTime.UtcNow.AddMilliseconds(fast ? 0 : random.Next(300000));
                            Set(Base("pending"));
                        }
                        timer.Start();
                    }
                }
            }
            catch (Exception) { }
            return offer;
        }

        // ---- Download to a subdirectory, verify, swap, relaunch. -
        internal async Task Start()
        {
            string s = StateName;
            // Allowed from counting (via Tick), error (via Retry) or pending. Any other state, or
            // no decision, returns at once.
            if (decision == null || (s != "counting" && s != "error" && s != "pending")) return;
            if (busy()) { Set(Base("pending")); timer.Start(); return; }
            timer.Stop();
            var d = decision;
            string exe = Application.ExecutablePath;
            // Each attempt downloads into its own fresh folder, which is deleted on failure.
            string dir = Path.Combine(Program.DataDir, "updates", Guid.NewGuid().ToString("N").Substring(0, 12));
            Set(new Dictionary<string, object> { ["state"] = "downloading", ["version"] = d.Version, ["note"] = d.Note,
                ["received"] = 0L, ["total"] = d.File.Size });
            bool swapped = false;
            try
            {
                if (!UpdateRules.CanSwap(exe)) throw new UpdateError("failed", "this folder cannot be written to");
                string fresh = await Download(d.File, dir);
                Set(new Dictionary<string, object> { ["state"] = "verifying", ["version"] = d.Version, ["note"] = d.Note });
                // If the app became busy during the download, the file is discarded and the wait
                // starts over.
                if (busy())
                {
                    try { Directory.Delete(dir, true); } catch (Exception) { }
                    Set(Base("pending")); timer.Start(); return;
                }
                // Hashes the file on disk again, since Download only hashed the bytes as they
                // arrived.
                if (UpdateRules.Sha256File(fresh) != d.File.Sha256)
                    throw new UpdateError("hash", "the file changed after the check");
                Set(new Dictionary<string, object> { ["state"] = "installing", ["version"] = d.Version, ["note"] = d.Note });
                // Written before the swap. After the relaunch, AfterRestart compares "to" with the
                // running version to report success or failure.
                File.WriteAllText(NoteFile, json.Serialize(new Dictionary<string, object>
                { ["from"] = Program.Version, ["to"] = d.Version, ["at"] = DateTime.UtcNow.ToString("o") }));
                UpdateRules.Swap(exe, fresh, d.File.Sha256);   // on failure the previous file is back
                swapped = true;
                // The new process receives this process's id after --after-update.
                Process.Start(new ProcessStartInfo(exe, "--after-update " + Process.GetCurrentProcess().Id)
                { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
                quit();
            }
            catch (Exception e)
            {
                // swapped is true only once Swap has returned, so a failed relaunch puts the
                // previous executable back.
                if (swapped) { try { UpdateRules.Unswap(exe); } catch (Exception) { } }
                try { File.Delete(NoteFile); } catch (Exception) { }
                try { Directory.Delete(dir, true); } catch (Exception) { }
                // The error code comes from UpdateError, or is "failed" for any other exception.
                Set(new Dictionary<string, object> { ["state"] = "error", ["version"] = d.Version, ["note"] = d.Note,
                                                     ["error"] = e is UpdateError u ? u.Code : "failed",
                                                     ["message"] = e.Message });
            }
        }

        async Task<string> Download(UpdateFile f, string dir)
        {
            Directory.CreateDirectory(dir);
            string root = Path.GetPathRoot(dir);
            // Requires free space of twice the file size on the download drive. An
            // ArgumentException from DriveInfo skips the check, but the space error itself still
            // propagates.
            try { if (new DriveInfo(root).AvailableFreeSpace < f.Size * 2L) throw new UpdateError("space", "not enough disk space"); }
            catch (ArgumentException) { }
            // The file is written under a .part name and renamed only after it is verified.
            string part = Path.Combine(dir, f.Name + ".part"), done = Path.Combine(dir, f.Name);
            // ResponseHeadersRead streams the body instead of buffering it, and the 30-minute
            // timeout covers slow links.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
            using (var resp = await http.GetAsync(site + "/download/" + f.Name, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!resp.IsSuccessStatusCode) throw new UpdateError("http", "HTTP " + (int)resp.StatusCode);
                using (var src = await resp.Content.ReadAsStreamAsync())
                using (var dst = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var sha = SHA256.Create())
                {
                    var buf = new byte[65536];
                    long got = 0;
                    var last = DateTime.MinValue;
                    int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                    {
                        got += n;
                        // Stops as soon as the stream passes the manifest size, without reading
                        // the rest.
                        if (got > f.Size) throw new UpdateError("size", "the file is larger than the manifest says");
                        sha.TransformBlock(buf, 0, n, null, 0);
                        await dst.WriteAsync(buf, 0, n);
                        // Progress is sent at most every 250 ms, plus once when the last byte
                        // arrives.
                        if ((DateTime.UtcNow - last).TotalMilliseconds > 250 || got == f.Size)
                        {
                            last = DateTime.UtcNow;
                            var s = Base("downloading"); s["received"] = got; s["total"] = f.Size; Set(s);
                        }
                    }
                    // Finishing with a zero-length block completes the hash of everything fed to
                    // TransformBlock.
                    sha.TransformFinalBlock(buf, 0, 0);
                    if (got != f.Size) throw new UpdateError("size", "the download is incomplete");
                    if (BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() != f.Sha256)
                        throw new UpdateError("hash", "the file does not match the signed manifest");
                }
                // Reached only when both the size and the hash match.
                File.Move(part, done);
                return done;
            }
        }

        // "Try again": skips the countdown.
        internal void Retry()
        {
            // Skips the countdown because Start accepts the error state directly.
            if (StateName == "error" && decision != null) Start();
        }

        // ---- After the restart --------------------------------------
        // Removes every .old copy, including uniquified ones.
        internal static Dictionary<string, object> AfterRestart()
        {
            // A background thread retries deleting the .old files up to 30 times, 2 seconds apart,
            // while they stay locked. It then removes the updates folder. Meanwhile the note file
            // is read once and deleted.
            string exe = Application.ExecutablePath;
            var cleanup = new Thread(() =>
            {
                for (int i = 0; i < 30; i++)
                {
                    try
                    {
                        // For QuickSupport.exe, the pattern matches both QuickSupport.exe.old and
                        // QuickSupport.exe.a1b2c3.old.
                        foreach (string f in Directory.GetFiles(Path.GetDirectoryName(exe),
                            Path.GetFileName(exe) + "*.old"))
                            File.Delete(f);
                    }
                    catch (Exception) { Thread.Sleep(2000); continue; }
                    break;
                }
                try { Directory.Delete(Path.Combine(Program.DataDir, "updates"), true); } catch (Exception) { }
            });
            cleanup.IsBackground = true; cleanup.Start();
            try
            {
                // No note file means a normal start, and nothing is reported.
                if (!File.Exists(NoteFile)) return null;
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(NoteFile));
                // Deleted before reporting, so each update is reported only once.
                File.Delete(NoteFile);
                object to;
                string actual = d != null && d.TryGetValue("to", out to) ? to as string : null;
                if (actual == null) return null;   // a foreign or empty file reports nothing
                // If the running version matches "to", the update is reported as done. Otherwise
                // "failed" carries the version that was expected.
                return actual == Program.Version ? new Dictionary<string, object> { ["updated"] = actual }
                                                  : new Dictionary<string, object> { ["failed"] = actual };
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// Carries a short Code that Start passes into the error state, such as "space", "http", "size"
    /// or "hash".
    /// </summary>
    sealed class UpdateError : Exception
    {
        internal readonly string Code;
        internal UpdateError(string code, string message) : base(message) { Code = code; }
    }
}
