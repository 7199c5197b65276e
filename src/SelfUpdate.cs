/*
 * Replaces the launcher executable in place. Apply unpacks the gzip blob named by the expected
 * SHA-256 into a temp file and verifies it. It then renames the exe to a .old sibling and moves
 * the new file into its place. Restart launches the new exe with --atualizado, and the next run's
 * DeleteOld removes the .old once the previous process lets go of it. The swap goes through a
 * rename because Windows allows a running executable to be renamed but not overwritten.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using PrilaLio.Launcher.Core;

namespace PrilaLio.Launcher
{
    internal static class SelfUpdate
    {
        public static string OldPath(string exe) { return exe + ".old"; }

        public static void DeleteOld(string exe)
        {
            string old = OldPath(exe);
            // Up to 20 tries, 250 ms apart (about 5 seconds), give the exiting process time to
            // release the file; after that it gives up without error.
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    if (!File.Exists(old)) return;
                    File.SetAttributes(old, FileAttributes.Normal);
                    File.Delete(old);
                    return;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                Thread.Sleep(250);
            }
        }

        public static string HashOf(string exe)
        {
            using (var fs = new FileStream(exe, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
                return Hashing.Sha256Hex(fs);
        }

        public static void Apply(string root, string exe, LauncherInfo info, IBlobSource source)
        {
            if (!Hashing.IsSha(info.Sha256)) throw new InvalidDataException("SHA do launcher inválido.");

            string dir = Path.Combine(root, ".dnupdate");
            Directory.CreateDirectory(dir);
            // A random name under .dnupdate keeps this temp apart from leftovers and from
            // FileInstaller temps in the same folder.
            string tmp = Path.Combine(dir, "launcher." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // The temp is opened ReadWrite so the same handle can be rewound and hashed after
                // the copy.
                using (Stream gz = source.OpenGz(info.Sha256))
                using (var gunzip = new GZipStream(gz, CompressionMode.Decompress))
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    gunzip.CopyTo(fs, 81920);
                    // Flush(true) pushes the bytes to disk before the hash check and the rename.
                    fs.Flush(true);
                    fs.Position = 0;
                    string hash = Hashing.Sha256Hex(fs);
                    // Ordinal comparison, so the expected and computed hex must also match in
                    // letter case.
                    if (!string.Equals(hash, info.Sha256, StringComparison.Ordinal))
                        throw new InvalidDataException("O launcher novo chegou corrompido.");
                }

                string old = OldPath(exe);
                if (File.Exists(old))
                {
                    File.SetAttributes(old, FileAttributes.Normal);
                    File.Delete(old);
                }
                // If moving the new file in fails, the old exe is moved back and the original
                // error is rethrown. The exe path is then missing only if the rollback fails too.
                File.Move(exe, old);
                try { File.Move(tmp, exe); }
                catch
                {
                    try { File.Move(old, exe); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    throw;
                }
            }
            finally
            {
                // After a successful swap tmp no longer exists; after a failure this removes the
                // partial download.
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        public static void Restart(string exe, string root)
        {
            // The install root is the working directory.
            var psi = new ProcessStartInfo(exe, Program.UpdatedArg);
            psi.WorkingDirectory = root;
            psi.UseShellExecute = false;
            // The process handle is released at once; nothing waits for the new instance.
            using (Process.Start(psi)) { }
        }
    }
}
