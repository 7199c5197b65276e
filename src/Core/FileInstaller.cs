/*
 * Installs one manifest file. It checks the file's relative path and SHA-256, then streams the
 * gzip blob named by that SHA through decompression into a temp file under .dnupdate, hashing as
 * it writes. Only when the hash matches does it move the temp over the destination and record the
 * hash in the optional HashCache. A failed install deletes its temp. CleanTemp removes the whole
 * .dnupdate folder, which SelfUpdate also uses.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace PrilaLio.Launcher.Core
{
    // Sempre verifica o SHA do descompactado antes de expor o arquivo.
    public sealed class FileInstaller
    {
        private readonly string _root;
        private readonly string _tmpDir;
        private readonly IBlobSource _source;
        private readonly HashCache _cache;

        public FileInstaller(string root, IBlobSource source, HashCache cache = null)
        {
            _root = root;
            _source = source;
            _cache = cache;
            _tmpDir = Path.Combine(root, ".dnupdate");
        }

        public void Install(ManifestFile f)
        {
            // Both checks run before any path is built, so the Combine below only sees paths that
            // ManifestPath accepts.
            if (!ManifestPath.IsSafe(f.Path))
                throw new InvalidDataException("Caminho inseguro: " + f.Path);
            if (!Hashing.IsSha(f.Sha256))
                throw new InvalidDataException("SHA inválido para " + f.Path);

            // Manifest paths use '/', which is converted to the platform separator.
            string dest = Path.Combine(_root, f.Path.Replace('/', Path.DirectorySeparatorChar));

            Directory.CreateDirectory(_tmpDir);
            // The SHA plus a random GUID keeps two installs of the same content from sharing a
            // temp.
            string tmp = Path.Combine(_tmpDir, f.Sha256 + "." + Guid.NewGuid().ToString("N") + ".tmp");

            try
            {
                string actual;
                using (Stream src = _source.OpenGz(f.Sha256))
                using (var gunzip = new GZipStream(src, CompressionMode.Decompress, false))
                using (var sha = SHA256.Create())
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buf = new byte[81920];
                    int read;
                    while ((read = gunzip.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Each decompressed chunk is hashed and written in the same pass, so the
                        // data is never read twice.
                        sha.TransformBlock(buf, 0, read, null, 0);
                        fs.Write(buf, 0, read);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    actual = ToHex(sha.Hash);
                }

                // Plain, case-sensitive comparison; ToHex yields lowercase, so only a lowercase
                // manifest SHA can match.
                if (actual != f.Sha256)
                    throw new InvalidDataException("Hash diferente para " + f.Path + " (arquivo corrompido no download).");

                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                if (File.Exists(dest))
                {
                    // Read-only is cleared first because File.Replace fails on a read-only target;
                    // no backup file is kept.
                    File.SetAttributes(dest, FileAttributes.Normal);
                    File.Replace(tmp, dest, null);
                }
                else File.Move(tmp, dest);
            }
            catch
            {
                // Removes the temp on any failure, then rethrows the original error.
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                throw;
            }

            // Memo só depois do SHA do destino confirmado.
            if (_cache != null) _cache.Set(_root, f.Path, f.Sha256);
        }

        // Temp sobra quando a casca morre no meio. Best-effort: a próxima
        // execução limpa.
        public void CleanTemp()
        {
            try
            {
                // Deletes recursively; an error such as a file still held open stops the cleanup
                // without being reported.
                if (Directory.Exists(_tmpDir)) Directory.Delete(_tmpDir, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a SHA-256 gives 64 characters.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
