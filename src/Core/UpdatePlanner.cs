/*
 * Lists the manifest entries to download by checking each one against the files under root.
 * IfMissing entries only need to exist locally. Every other entry is compared by hash taken from
 * the HashCache.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrilaLio.Launcher.Core
{
    /// <summary>Quais arquivos do manifest precisam ser (re)baixados.</summary>
    public static class UpdatePlanner
    {
        public static List<ManifestFile> Plan(Manifest m, string root, HashCache cache, bool fullCheck)
        {
            var needed = new List<ManifestFile>();
            foreach (var f in m.Files)
            {
                // Manifest paths use '/', converted to the local separator before combining.
                string local = Path.Combine(root, f.Path.Replace('/', Path.DirectorySeparatorChar));
                if (f.Mode == UpdateMode.IfMissing)
                {
                    if (!File.Exists(local)) needed.Add(f);
                    continue;
                }
                string h = cache.HashOf(root, f.Path, fullCheck);
                // A null hash or any difference in the string marks the file.
                if (h == null || h != f.Sha256) needed.Add(f);
            }
            return needed;
        }
    }
}
