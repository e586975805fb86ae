/*
 * Tests receiving files in two ways. Through the program, chunks arrive as plain pipe-separated
 * lines and finished files land in Downloads. FileStore is also used directly, checking its rules
 * on chunk order, size and aborts, and its list of part files.
 */
using System;
using System.IO;
using Xunit;

namespace QuavoLin.QuickSupport.Tests
{
    public class FileTests
    {
        [Fact]
        public void AFileArrivesWholeInDownloadsAndLeftoversGoAtStart()
        {
            var home = App.Temp();
            var downloads = Directory.CreateDirectory(Path.Combine(home, "Downloads")).FullName;
            var data = Directory.CreateDirectory(Path.Combine(home, ".local", "share", "dorveVex QuickSupport")).FullName;
            // A leftover part named in the data folder's partial list must be gone once the
            // program has started.
            File.WriteAllText(Path.Combine(downloads, "crash.bin.part"), "left");
            File.WriteAllText(Path.Combine(data, "files-partial.txt"), Path.Combine(downloads, "crash.bin.part") + "\n");
            using (var app = new App(home))
            {
                // Both transfers use the same name, so the second one becomes note (2).txt.
                string first = Send(app, 1), second = Send(app, 2);
                Assert.Equal(Path.Combine(downloads, "note.txt"), first);
                Assert.Equal(Path.Combine(downloads, "note (2).txt"), second);
                Assert.Equal("hello, world", File.ReadAllText(second));
                Assert.False(File.Exists(Path.Combine(downloads, "crash.bin.part")));
                Assert.Equal(true, app.Result("files:reveal", second));
                app.Stderr("explorer.exe /select," + second);
                Assert.Equal(false, app.Result("files:reveal", Path.Combine(downloads, "gone.txt")));
            }
        }

        private static string Send(App app, int id)
        {
            Assert.Equal(true, app.Result("files:space", 12));
            // The folder part of the name is dropped, and transfer ids count from 1 in a fresh
            // program.
            Assert.Equal(id, app.Result("files:begin", new { name = "../note.txt", size = 12 }));
            // Each write is a bare JSON string of request id, chunk index and base64 data; only
            // the last reply is awaited, and its 12 is the 7 + 5 bytes received so far.
            app.Send("\"files:write|" + (100 + id) + "|0|" + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("hello, ")) + "\"");
            app.Send("\"files:write|" + (200 + id) + "|1|" + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("world")) + "\"");
            Assert.Equal(12, app.Reply(200 + id)["result"]);
            return (string)app.Result("files:finish", id);
        }

        [Fact]
        public async System.Threading.Tasks.Task ChunksOutOfOrderPastTheSizeOrShortFail()
        {
            var dir = App.Temp();
            var store = new FileStore(dir, Path.Combine(dir, "list.txt"));
            int id = await store.Begin("a.bin", 4);
            // Chunk 1 before chunk 0 is out of order.
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.Write(1, new byte[2]));
            Assert.Equal(2, await store.Write(0, new byte[2]));
            // 2 + 3 bytes would go past the declared size of 4.
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.Write(1, new byte[3]));
            // Finishing with 2 of 4 bytes fails.
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.Finish(id));
            // A second Begin fails while a.bin is still open.
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.Begin("b.bin", 1));
            // The unfinished part is still named in the list.
            Assert.Equal(new[] { Path.Combine(dir, "a.bin.part") }, File.ReadAllLines(Path.Combine(dir, "list.txt")));
        }

        [Fact]
        public async System.Threading.Tasks.Task AbortLeavesNoPart()
        {
            var dir = App.Temp();
            var store = new FileStore(dir, Path.Combine(dir, "list.txt"));
            int id = await store.Begin("a.bin", 4);
            await store.Write(0, new byte[1]);
            // An unknown id returns false and leaves the transfer alone, as the next Abort shows.
            Assert.False(await store.Abort(id + 1));
            Assert.True(await store.Abort(id));
            // Abort deleted the part file and removed its line from the list.
            Assert.Equal(new[] { "list.txt" }, Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName));
            Assert.Empty(File.ReadAllLines(Path.Combine(dir, "list.txt")));
        }
    }
}
