/*
 * Drives input injection, the clipboard, the screen list and the indicator through App, reading
 * each injected event from the program's standard error. Stderr waits scan all lines, so they
 * check that a line appears, not the order in which lines appear; SaidOnStderr checks only what
 * has arrived so far. The indicator is also built directly, and its controls are found by walking
 * the control tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuavoLin.QuickSupport.Tests
{
    public class ScreenTests
    {
        [Fact]
        public void ControlledInputReachesSendInputAndIsReleasedAtTheEnd()
        {
            using (var app = new App())
            {
                // Without a session nothing is injected.
                app.Result("input:inject", new { kind = "key-down", key = 66 });
                // The key sent before this is checked at the end to have never been injected.
                var started = (Dictionary<string, object>)app.Result("session:start",
                    new { kind = "screen", displayId = "screen:0:0", control = true });
                Assert.Equal(true, started["control"]);

                app.Result("input:inject", new { kind = "mouse-move", x = 0.25, y = 0.75 });
                var b = Screen.PrimaryScreen.Bounds;
                // Coordinates scale to pixels, then to 0..65535 with integer division: on a
                // 1920-wide screen x = round(0.25 × 1919) = 480 and dx = 480 × 65535 / 1919 =
                // 16392.
                int x = (int)Math.Round(0.25 * (b.Width - 1)), y = (int)Math.Round(0.75 * (b.Height - 1));
                app.Stderr($"SendInput mouse dx={x * 65535 / (b.Width - 1)} dy={y * 65535 / (b.Height - 1)} data=0 flags=0xc001");

                app.Result("input:inject", new { kind = "wheel", dy = 2 });
                app.Stderr("data=-240 flags=0x800");
                app.Result("input:inject", new { kind = "key-down", key = 65 });
                // Key 65 and the right button are left held so that session:end has something to
                // release.
                app.Result("input:inject", new { kind = "mouse-down", button = "right" });
                app.Result("session:end");
                // Ending the session sends the key-up for vk 65 and a release line for the held
                // button.
                app.Stderr("SendInput key vk=65 flags=0x2");
                app.Stderr("flags=0x10");
                // Checked last, after the earlier waits have given any stray line time to arrive.
                Assert.False(app.SaidOnStderr("vk=66"));
            }
        }

        [Fact]
        public void ControlOffStopsInjectionAndTheOwnDesktopIsNotBlocked()
        {
            using (var app = new App())
            {
                app.Result("session:start", new { kind = "screen", control = true });
                // set-control returns the new state.
                Assert.Equal(false, app.Result("session:set-control", false));
                app.Result("input:inject", new { kind = "key-down", key = 67 });
                Assert.Equal(true, app.Result("session:set-control", true));
                app.Result("input:inject", new { kind = "key-down", key = 68 });
                app.Stderr("vk=68");
                Assert.False(app.SaidOnStderr("vk=67"));
                // The user's own desktop is never reported as blocked.
                System.Threading.Thread.Sleep(1500);
                Assert.False(app.Posted("session:blocked"));
            }
        }

        [Fact]
        public void ClipboardTextComesBackAndTheScreenIsListed()
        {
            using (var app = new App())
            {
                Assert.Equal(true, app.Result("clipboard:write", "from the supporter"));
                Assert.Equal("from the supporter", app.Result("clipboard:read"));
                // The list is deserialized as a plain sequence, so each entry is cast back to a
                // dictionary.
                var sources = ((System.Collections.IEnumerable)app.Result("sources:list")).Cast<Dictionary<string, object>>().ToArray();
                Assert.Single(sources);
                Assert.StartsWith("data:image/jpeg;base64,/9j/", (string)sources[0]["thumbnail"]);
            }
        }

        [Fact]
        public void TheIndicatorEndsAndCollapses()
        {
            // Through the channel the call only has to return null; the clicks are tested on an
            // Indicator built here.
            using (var app = new App())
                Assert.Null(app.Result("indicator:show", new { text = "Sharing", endLabel = "End", collapseLabel = "-", expandLabel = "+" }));
            int ends = 0, opens = 0;
            // The first callback counts End clicks, the second counts clicks on the text.
            using (var indicator = new Indicator(() => ends++, () => opens++))
            {
                indicator.Show();
                indicator.SetText("Sharing", "End", "-", "+");
                var buttons = Controls(indicator).OfType<Button>().ToArray();
                var label = Controls(indicator).OfType<Label>().Single();
                buttons.Single(c => c.Text == "End").PerformClick();
                Assert.Equal(1, ends);
                // OnClick is protected and Label has no PerformClick, so reflection raises the
                // click.
                label.GetType().GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(label, new object[] { EventArgs.Empty });
                Assert.Equal(1, opens);
                var toggle = buttons.Single(c => c.Text == "-");
                // Collapsing switches the button to the expand label and hides the text; a second
                // click undoes both.
                toggle.PerformClick();
                Assert.Equal("+", toggle.Text);
                Assert.False(label.Visible);
                toggle.PerformClick();
                Assert.True(label.Visible);
            }
        }

        /// <summary>
        /// Depth-first: each control is followed by all of its descendants.
        /// </summary>
        private static IEnumerable<Control> Controls(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));
    }
}
