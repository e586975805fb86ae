using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace QuavoLin.QuickSupport
{
    /// <summary>
    /// Takes the files that the supporter sends into a folder, one at a time, as a .part file that
    /// gets its own name once every declared byte has arrived. The .part paths are listed in a
    /// file, so that leftovers from a crash are removed at the next start.
    /// </summary>
    internal class FileStore
    {
        public static string Downloads =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        private readonly string dir, list;
        private FileStream open;
        private string name, part;
        private long size, received;
        private int id, nextSeq;

        public FileStore(string dir, string list)
        {
            this.dir = dir;
            this.list = list;
        }

        public Task<bool> Space(long size)
        {
            Directory.CreateDirectory(dir);
            return Task.FromResult(new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace >= size);
        }

        public Task<int> Begin(string name, long size)
        {
            if (open != null) throw new InvalidOperationException("another file is on its way");
            // Only the file-name part counts, so a remote name cannot leave the folder.
            name = Path.GetFileName(name.Replace('\\', '/')).Trim();
            if (name.Trim('.') == "") throw new ArgumentException("no file name");
            if (size < 0) throw new ArgumentException("negative size");
            Directory.CreateDirectory(dir);
            part = Path.Combine(dir, name + ".part");
            open = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
            List(Listed().Concat(new[] { part }));
            this.name = name;
            this.size = size;
            received = 0;
            nextSeq = 0;
            return Task.FromResult(++id);
        }

        // Chunks come counted 0, 1, 2... in order; the bytes received so far are returned.
        public Task<long> Write(int seq, byte[] bytes)
        {
            if (open == null) throw new InvalidOperationException("no file is on its way");
            if (seq != nextSeq) throw new InvalidOperationException("chunk " + seq + " out of order, " + nextSeq + " expected");
            if (received + bytes.Length > size) throw new InvalidOperationException("more bytes than declared");
            open.Write(bytes, 0, bytes.Length);
            received += bytes.Length;
            nextSeq++;
            return Task.FromResult(received);
        }

        // Returns the saved path: name, or name (2).ext, name (3).ext... when that is taken.
        public Task<string> Finish(int id)
        {
            if (open == null || id != this.id) throw new InvalidOperationException("no such transfer");
            if (received < size) throw new InvalidOperationException("only " + received + " of " + size + " bytes arrived");
            open.Dispose();
            string target = Path.Combine(dir, name);
            for (int n = 2; File.Exists(target) || Directory.Exists(target); n++)
                target = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
            File.Move(part, target);
            Drop();
            return Task.FromResult(target);
        }

        public Task<bool> Abort(int id)
        {
            if (open == null || id != this.id) return Task.FromResult(false);
            open.Dispose();
            File.Delete(part);
            Drop();
            return Task.FromResult(true);
        }

        public void AbortAll() => Abort(id);

        public void CleanupLeftovers()
        {
            foreach (var p in Listed())
                try { if (p.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) File.Delete(p); }
                catch (Exception) { }
            List(new string[0]);
        }

        /// <summary>
        /// Shows the saved file selected in Explorer; false when it is gone.
        /// </summary>
        public bool Reveal(string path)
        {
            if (!File.Exists(path)) return false;
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false });
            return true;
        }

        private void Drop()
        {
            List(Listed().Where(p => p != part));
            open = null;
        }

        private IEnumerable<string> Listed()
        {
            try { return File.ReadAllLines(list).Where(p => p != ""); }
            catch (IOException) { return new string[0]; }
        }

        private void List(IEnumerable<string> parts)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(list));
            File.WriteAllLines(list, parts.ToArray());
        }
    }
}
