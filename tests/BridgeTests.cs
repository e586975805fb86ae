/*
 * Tests RdpBridge with a send function in place of the broker: the test sets what the next poll
 * returns or makes every request fail, and the bridge's Offered and Changed events are queued as
 * strings that Raised takes off one by one, in order. The last test instead runs the program
 * against the rdp-broker program from stubs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace QuavoLin.QuickSupport.Tests
{
    public class BridgeTests
    {
        // The broker's side, as a send of the test's own: what the next poll answers, and every
        // request the bridge made.
        private string poll = "{\"offer\":null,\"session\":null}";
        private bool fail;
        private int failed, failedAtDrop;
        private readonly ConcurrentQueue<string> sent = new ConcurrentQueue<string>();
        private readonly BlockingCollection<string> raised = new BlockingCollection<string>();

        private RdpBridge Start(int maxFailures = 50)
        {
            var folder = App.Temp();
            // The bridge takes its broker URL from this file under the given folder; every request
            // in the first test starts with it.
            Directory.CreateDirectory(Path.Combine(folder, "dorveVex"));
            File.WriteAllText(Path.Combine(folder, "dorveVex", "rdp-bridge.json"), "{\"url\":\"http://127.0.0.1:1/\"}");
            var bridge = new RdpBridge(folder, "1.0.0", (url, json, timeout) =>
            {
                sent.Enqueue(url + " " + json);
                // While fail is set, each request is counted and throws, which the bridge sees as
                // a failed broker call.
                if (fail) { failed++; throw new IOException("broker gone"); }
                return url.EndsWith("/poll") ? poll : "{}";
            }, 10, maxFailures, 1000);
            bridge.Offered += o =>
            {
                // Recording the failure count at the moment the offer is dropped lets a test check
                // that the drop came on exactly the maxFailures-th failure in a row.
                if (o == null) failedAtDrop = failed;
                raised.Add("offer " + (o == null ? "null" : o["id"]));
            };
            bridge.Changed += s => raised.Add("session " + (s == null ? "null" : s["state"]));
            bridge.Start();
            return bridge;
        }

        private void Raised(string what)
        {
            // Waits at most 5 seconds and removes the event, so each call checks the next one
            // raised.
            Assert.True(raised.TryTake(out var got, 5000), "nothing raised");
            Assert.Equal(what, got);
        }

        [Fact]
        public void AnOfferIsRaisedAndClearedByAnswer()
        {
            var bridge = Start();
            poll = "{\"offer\":{\"id\":\"7\",\"name\":\"Bo\"},\"session\":null}";
            Raised("offer 7");
            // An id other than the current offer's is refused, and the offer stays answerable; the
            // answer for the right id is posted with the app version.
            Assert.False(bridge.Answer("6", true));
            Assert.True(bridge.Answer("7", false));
            Assert.Contains("http://127.0.0.1:1/answer {\"id\":\"7\",\"allow\":false,\"version\":\"1.0.0\"}", sent);
            poll = "{\"offer\":null,\"session\":null}";
            Raised("offer null");
            // Once a poll reports no offer, answering the old id is refused.
            Assert.False(bridge.Answer("7", true));
            bridge.Close(1000);
        }

        [Fact]
        public void OnlyAnActiveSessionIsActive()
        {
            var bridge = Start();
            poll = "{\"offer\":null,\"session\":{\"id\":\"7\",\"state\":\"active\",\"reason\":null}}";
            Raised("session active");
            Assert.True(bridge.IsActive);
            poll = "{\"offer\":null,\"session\":{\"id\":\"7\",\"state\":\"ended\",\"reason\":\"user\"}}";
            Raised("session ended");
            Assert.False(bridge.IsActive);
            bridge.Close(1000);
        }

        [Fact]
        public void FailuresInARowDropBothAfterTheCount()
        {
            // This is set before Start, so the very first poll raises both, the offer first.
            poll = "{\"offer\":{\"id\":\"7\",\"name\":\"Bo\"},\"session\":{\"id\":\"6\",\"state\":\"active\",\"reason\":null}}";
            var bridge = Start(maxFailures: 5);
            Raised("offer 7");
            Raised("session active");
            fail = true;
            Raised("offer null");
            Raised("session null");
            // With maxFailures at 5, both are dropped on the fifth failed request, not before.
            Assert.Equal(5, failedAtDrop);
            Assert.False(bridge.IsActive);
            bridge.Close(1000);
        }

        [Fact]
        public void TheProgramShowsTheBrokersOfferAndAnswersIt()
        {
            var home = App.Temp();
            // The broker is given the same PUBLIC path that App sets for the program on this home.
            var broker = Process.Start(new ProcessStartInfo(Path.Combine(App.Root, "stubs", "rdp-broker"))
            { UseShellExecute = false, RedirectStandardInput = true, EnvironmentVariables = { ["PUBLIC"] = Path.Combine(home, "Public") } });
            try
            {
                broker.StandardInput.WriteLine("offer Carol");
                broker.StandardInput.Flush();
                using (var app = new App(home))
                {
                    // The matcher skips null offers raised before the broker's offer is seen.
                    var offer = (Dictionary<string, object>)app.Event("bridge:offer", o => o != null);
                    Assert.Equal("Carol", offer["name"]);
                    Assert.Equal(true, app.Result("bridge:answer", new { id = offer["id"], allow = true }));
                    // Allowing the offer must lead to a session state of active.
                    app.Event("bridge:state", s => s is Dictionary<string, object> d && Equals(d["state"], "active"));
                }
            }
            finally { broker.Kill(); }
        }
    }
}
