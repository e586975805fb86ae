/*
 * Runs the program as a child process in its own home folder and talks to it in JSON lines. Call
 * writes a request with a fresh id to standard input, and background readers append each standard
 * output object to posts and each standard error line to errors. Reply, Event and Stderr block
 * until a matching entry is in those lists, scanning from the start each time, so entries are
 * never consumed and an earlier match also counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace QuavoLin.QuickSupport.Tests
{
    /// <summary>
    /// Starts the program under Mono, as the README's start command does, in a home folder of its
    /// own, and speaks to it through the WebView2 stand-in's standard input and output.
    /// </summary>
    internal sealed class App : IDisposable
    {
        /// <summary>
        /// Nearest ancestor of the test binaries' folder that holds a stubs folder; the programs in
        /// that stubs folder are put first on the child's PATH.
        /// </summary>
        public static readonly string Root = Up(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string Home;
        /// <summary>
        /// True only when the constructor made the home folder, so only then does Dispose delete
        /// it; a home passed in survives, which lets a second App restart on the same settings.
        /// </summary>
        private readonly bool ownHome;
        private readonly Process process;
        private readonly List<Dictionary<string, object>> posts = new List<Dictionary<string, object>>();
        private readonly List<string> errors = new List<string>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private int next;

        public App(string home = null, params string[] env)
        {
            ownHome = home == null;
            Home = home ?? Temp();
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuickSupport.exe") + "\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // With the XDG variables gone, folders the runtime derives fall back under HOME, such
            // as the .local/share data folder that other tests seed.
            var vars = start.EnvironmentVariables;
            vars.Remove("XDG_CONFIG_HOME");
            vars.Remove("XDG_DATA_HOME");
            vars["HOME"] = Home;
            vars["PUBLIC"] = Path.Combine(Home, "Public");
            vars["QUAVOLIN_UPDATE_URL"] = "http://127.0.0.1:9";
            vars["PATH"] = Path.Combine(Root, "stubs") + Path.PathSeparator + vars["PATH"];
            // Extra name/value pairs are applied after the defaults, so they override them; an odd
            // last item is ignored.
            for (int i = 0; i + 1 < env.Length; i += 2) vars[env[i]] = env[i + 1];
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) Add(posts, json.Deserialize<Dictionary<string, object>>(e.Data)); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) Add(errors, e.Data); };
            // The handlers are attached before reading begins, so no early line is missed.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "qs-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// The whole reply, with "result" and, on failure, "error".
        /// </summary>
        public Dictionary<string, object> Call(string method, object args = null)
        {
            // Interlocked gives concurrent callers distinct ids, starting at 1.
            int id = Interlocked.Increment(ref next);
            Send(json.Serialize(new Dictionary<string, object> { ["id"] = id, ["method"] = method, ["args"] = args }));
            return Reply(id);
        }

        public object Result(string method, object args = null)
        {
            var reply = Call(method, args);
            if (reply.ContainsKey("error")) throw new InvalidOperationException(method + ": " + reply["error"]);
            return reply["result"];
        }

        public Dictionary<string, object> Reply(int id) => Wait(posts, m => m.TryGetValue("id", out var i) && Equals(i, id));

        public object Event(string name, Func<object, bool> match = null) =>
            Wait(posts, m => m.TryGetValue("event", out var e) && Equals(e, name) && (match == null || match(m["data"])))["data"];

        public string Stderr(string contains) => Wait(errors, l => l.Contains(contains));

        public bool SaidOnStderr(string contains) { lock (errors) return errors.Any(l => l.Contains(contains)); }

        public bool Posted(string ev) { lock (posts) return posts.Any(m => m.TryGetValue("event", out var e) && Equals(e, ev)); }

        public void Dispose()
        {
            // Errors are swallowed so that Dispose also works once the process has already exited.
            try { process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
            if (ownHome) try { Directory.Delete(Home, true); } catch (Exception) { }
        }

        private static void Add<T>(List<T> list, T item)
        {
            // PulseAll wakes every waiter, since each one waits for a different match.
            lock (list) { list.Add(item); Monitor.PulseAll(list); }
        }

        private static T Wait<T>(List<T> list, Func<T, bool> match)
        {
            // There is one deadline for the whole wait: after a wake at 10 s with no match, the
            // next Monitor.Wait gets about 20 s.
            var until = DateTime.UtcNow.AddSeconds(30);
            lock (list)
                while (true)
                {
                    foreach (var item in list) if (match(item)) return item;
                    var left = until - DateTime.UtcNow;
                    // Monitor.Wait releases the lock while it waits and returns false when time
                    // runs out.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(list, left)) throw new TimeoutException("nothing matched in 30 s");
                }
        }

        /// <summary>
        /// Trimming the trailing slash makes each step go up exactly one folder.
        /// </summary>
        private static string Up(string dir) =>
            Directory.Exists(Path.Combine(dir, "stubs")) ? dir : Up(Path.GetDirectoryName(dir.TrimEnd('/')));
    }
}
