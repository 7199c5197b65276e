/*
 * Remembers each file's SHA-256 together with its size and last-write ticks, so unchanged files
 * are not hashed again. The memo lives in a tab-separated UTF-8 text file in the root; Load reads
 * it once and Save rewrites it whole. Keys are relative paths with '/' separators and are compared
 * case-insensitively. HashOf serves or refreshes entries during scans, and Set records a hash
 * already verified elsewhere, such as by FileInstaller. A lock guards the dictionary so these
 * calls can come from several threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PrilaLio.Launcher.Core
{
    // Memo de SHA por tamanho e data de escrita: arquivo sem mudança não é
    // re-hashado a cada varredura.
    public sealed class HashCache
    {
        public const string FileName = "NorviNex.cache";

        private sealed class Entry
        {
            public long Size;
            public long Ticks;
            public string Sha = "";
        }

        private readonly string _file;
        private readonly object _lock = new object();
        /// <summary>
        /// Case-insensitive keys make "Data/A.bmd" and "data/a.bmd" share one entry.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Private, so Load is the only way to get an instance.
        /// </summary>
        private HashCache(string root) { _file = Path.Combine(root, FileName); }

        // Arquivo corrompido, truncado ou indisponível custa um re-hash e nada
        // mais: linha inválida é ignorada, falha de I/O ou permissão zera o memo.
        public static HashCache Load(string root)
        {
            var cache = new HashCache(root);
            try
            {
                if (!File.Exists(cache._file)) return cache;
                foreach (string line in File.ReadAllLines(cache._file, new UTF8Encoding(false)))
                {
                    // Each line holds path, size, ticks and sha; a path containing a tab gives
                    // more than four fields and the line is dropped.
                    string[] f = line.Split('\t');
                    long size, ticks;
                    if (f.Length != 4) continue;
                    if (!long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out size)) continue;
                    if (!long.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)) continue;
                    // Lines whose hash fails Hashing.IsSha are skipped rather than trusted.
                    if (!Hashing.IsSha(f[3])) continue;
                    lock (cache._lock)
                        cache._entries[f[0]] = new Entry { Size = size, Ticks = ticks, Sha = f[3] };
                }
            }
            catch (IOException)
            {
                lock (cache._lock) { cache._entries.Clear(); }
            }
            catch (UnauthorizedAccessException)
            {
                lock (cache._lock) { cache._entries.Clear(); }
            }
            return cache;
        }

        /// <summary>
        /// The text is built under the lock and written outside it. Write errors are ignored, so a
        /// failed save costs only re-hashing on the next run.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            lock (_lock)
            {
                foreach (var p in _entries)
                    sb.Append(p.Key).Append('\t')
                      .Append(p.Value.Size.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(p.Value.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(p.Value.Sha).Append('\n');
            }
            try
            {
                File.WriteAllText(_file, sb.ToString(), new UTF8Encoding(false));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static string FullPath(string root, string relPath)
        {
            return Path.Combine(root, relPath.Replace('/', Path.DirectorySeparatorChar));
        }

        public string HashOf(string root, string relPath, bool force)
        {
            // A missing file gives null and leaves any older entry for that path untouched.
            var fi = new FileInfo(FullPath(root, relPath));
            if (!fi.Exists) return null;

            // The key is normalized to '/', the same form Set uses, so "a\\b" and "a/b" map to one
            // entry.
            string key = relPath.Replace('\\', '/');
            lock (_lock)
            {
                Entry e;
                // A hit needs both the size and the last-write ticks to match; force skips the
                // memo and always re-hashes.
                if (!force && _entries.TryGetValue(key, out e)
                    && e.Size == fi.Length && e.Ticks == fi.LastWriteTimeUtc.Ticks)
                    return e.Sha;
            }

            // Fora do lock: é a parte cara da conta.
            string hex;
            // Only readers may share the file; if a writer holds it, the open throws and the
            // exception reaches the caller.
            using (var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                hex = Hashing.Sha256Hex(fs);

            // Stores the size and time read before hashing. If the file changed during hashing,
            // the next call sees different metadata and hashes again.
            lock (_lock)
                _entries[key] = new Entry { Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks, Sha = hex };
            return hex;
        }

        // Casa este SHA com o estado atual do arquivo.
        public void Set(string root, string relPath, string sha)
        {
            // Reads the file's current size and time, so Set must run after the file is in place;
            // a missing file records nothing, and the given sha is not checked here.
            var fi = new FileInfo(FullPath(root, relPath));
            if (!fi.Exists) return;
            lock (_lock)
                _entries[relPath.Replace('\\', '/')] =
                    new Entry { Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks, Sha = sha };
        }
    }
}
