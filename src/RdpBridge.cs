using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace QuavoLin.QuickSupport
{
    /// <summary>
    /// The helper's side of the local RDP broker, which holds remote-desktop requests for this
    /// computer until the signed-in user allows or denies them. The broker publishes its address
    /// in &lt;folder&gt;/dorveVex/rdp-bridge.json; with no such file the bridge stays idle.
    /// </summary>
    internal class RdpBridge
    {
        private readonly string file, version;
        private readonly Func<string, string, int, string> send;
        private readonly int pollMs, maxFailures, timeoutMs;
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private readonly object gate = new object();
        private Thread thread;
        private string url;
        private Dictionary<string, object> offer, session;
        private int failures;

        /// <summary>
        /// Both are raised on the bridge's own thread.
        /// </summary>
        public event Action<Dictionary<string, object>> Offered, Changed;

        public RdpBridge(string folder, string version, Func<string, string, int, string> send,
            int pollMs, int maxFailures, int timeoutMs)
        {
            file = Path.Combine(folder, "dorveVex", "rdp-bridge.json");
            this.version = version;
            this.send = send;
            this.pollMs = pollMs;
            this.maxFailures = maxFailures;
            this.timeoutMs = timeoutMs;
        }

        /// <summary>
        /// POSTs the JSON and returns the reply's body; throws on any failure.
        /// </summary>
        public static string HttpSend(string url, string json, int timeoutMs)
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) })
            using (var reply = http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result)
                return reply.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
        }

        // A session in state "active" defers updates.
        public bool IsActive { get { lock (gate) return session != null && session.TryGetValue("state", out var s) && s as string == "active"; } }

        public Dictionary<string, object> Current()
        {
            lock (gate) return new Dictionary<string, object> { ["offer"] = offer, ["session"] = session };
        }

        public void Start()
        {
            thread = new Thread(() => { do Poll(); while (!stop.WaitOne(pollMs)); }) { IsBackground = true, Name = "rdp-bridge" };
            thread.Start();
        }

        public void Close(int waitMs)
        {
            stop.Set();
            thread?.Join(waitMs);
        }

        // True when id is the open offer and the broker took the answer.
        public bool Answer(string id, bool allow)
        {
            string at;
            lock (gate)
            {
                if (offer == null || !offer.TryGetValue("id", out var open) || open as string != id) return false;
                at = url;
            }
            try { Post(at, "answer", new Dictionary<string, object> { ["id"] = id, ["allow"] = allow }); }
            catch (Exception) { return false; }
            return true;
        }

        public void Stop(string id, string reason)
        {
            string at;
            lock (gate) at = url;
            if (at == null) throw new InvalidOperationException("no RDP broker");
            Post(at, "stop", new Dictionary<string, object> { ["id"] = id, ["reason"] = reason });
        }

        private string Post(string at, string path, Dictionary<string, object> body)
        {
            body["version"] = version;
            return send(at + path, new JavaScriptSerializer().Serialize(body), timeoutMs);
        }

        // One poll: {"offer": null | {id, name}, "session": null | {id, state, reason}}. A poll
        // that fails maxFailures times in a row drops both, so a vanished broker cannot defer
        // updates for ever.
        private void Poll()
        {
            Dictionary<string, object> reply;
            try
            {
                var json = new JavaScriptSerializer();
                var at = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file))["url"] as string
                    ?? throw new InvalidDataException("no url");
                lock (gate) url = at;
                reply = json.Deserialize<Dictionary<string, object>>(Post(at, "poll", new Dictionary<string, object>()));
            }
            catch (Exception)
            {
                if (++failures >= maxFailures) Update(null, null);
                return;
            }
            failures = 0;
            reply.TryGetValue("offer", out var o);
            reply.TryGetValue("session", out var s);
            Update(o as Dictionary<string, object>, s as Dictionary<string, object>);
        }

        private void Update(Dictionary<string, object> o, Dictionary<string, object> s)
        {
            var json = new JavaScriptSerializer();
            bool offerChanged, sessionChanged;
            lock (gate)
            {
                offerChanged = json.Serialize(o) != json.Serialize(offer);
                sessionChanged = json.Serialize(s) != json.Serialize(session);
                offer = o;
                session = s;
            }
            if (offerChanged) Offered?.Invoke(o);
            if (sessionChanged) Changed?.Invoke(s);
        }
    }
}
