/*
 * Reads and writes the release manifest as JSON through DataContractJsonSerializer, carrying the
 * publish time as a fixed-format UTC string. Parse deserializes and then runs Validate, so every
 * Manifest it returns has passed the version, commit, launcher, hash, size, path and duplicate
 * checks, and every failure surfaces as InvalidDataException. ToJson serializes a copy whose file
 * list is sorted by path, leaving the caller's list untouched. ManifestPath.IsSafe holds the path
 * rules that Validate applies to each entry: it splits the path on '/' and judges each segment
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PrilaLio.Launcher.Core
{
    [DataContract]
    public sealed class Manifest
    {
        /// <summary>
        /// The quoted T and Z are literal text, so the written form has the same shape in every
        /// culture.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        [DataMember(Name = "version", Order = 0)]
        public int Version { get; set; }

        [DataMember(Name = "commit", Order = 1)]
        public string Commit { get; set; } = "";

        /// <summary>
        /// Not serialized itself; the serializer sees PublishedText instead, so callers work with a
        /// plain DateTime.
        /// </summary>
        public DateTime PublishedUtc { get; set; }

        [DataMember(Name = "published", Order = 2)]
        private string PublishedText
        {
            // DataContract serialization can read this private property, and the invariant culture
            // keeps the JSON independent of machine settings.
            get { return PublishedUtc.ToUniversalTime().ToString(DateFormat, CultureInfo.InvariantCulture); }
            set
            {
                DateTime parsed;
                // AssumeUniversal treats a string with no zone as UTC, and AdjustToUniversal
                // returns the result as UTC, so a trailing Z and an explicit offset both end up
                // UTC. The exception thrown here happens during ReadObject and reaches Parse.
                if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                    throw new InvalidDataException("Data de publicação inválida no manifest.");
                PublishedUtc = parsed;
            }
        }

        [DataMember(Name = "launcher", Order = 3)]
        public LauncherInfo Launcher { get; set; } = new LauncherInfo();

        [DataMember(Name = "files", Order = 4)]
        public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();

        public static Manifest Parse(byte[] utf8Json)
        {
            // A null input is reported with the same message as a null deserialization result.
            if (utf8Json == null) throw new InvalidDataException("Manifest vazio.");
            Manifest m;
            // An InvalidDataException, such as a bad date from the PublishedText setter, is
            // rethrown unchanged. Any other serializer error is wrapped, so callers only need to
            // catch InvalidDataException.
            try
            {
                var ser = new DataContractJsonSerializer(typeof(Manifest));
                using (var ms = new MemoryStream(utf8Json)) m = (Manifest)ser.ReadObject(ms);
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException("Manifest ilegível: " + ex.Message, ex); }

            // ReadObject can return null, for example when the JSON body is null.
            if (m == null) throw new InvalidDataException("Manifest vazio.");
            m.Validate();
            return m;
        }

        public byte[] ToJson()
        {
            // arquivos em ordem estável para o release ser idempotente
            var copy = new Manifest
            {
                Version = Version, Commit = Commit, PublishedUtc = PublishedUtc,
                Launcher = this.Launcher, Files = new List<ManifestFile>(Files)
            };
            // Ordinal comparison is case-sensitive and ignores culture, so 'B.dat' sorts before
            // 'a.dat'. Launcher is assigned by reference, not copied.
            copy.Files.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
            var ser = new DataContractJsonSerializer(typeof(Manifest));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, copy);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Stops at the first failed check, and each message names the offending path.
        /// </summary>
        private void Validate()
        {
            if (Version < 0) throw new InvalidDataException("Versão do manifest inválida.");
            if (Commit == null) throw new InvalidDataException("Manifest sem commit.");
            if (Launcher == null || !Hashing.IsSha(Launcher.Sha256) || Launcher.Size < 0)
                throw new InvalidDataException("Dados do launcher inválidos no manifest.");
            if (Files == null) throw new InvalidDataException("Manifest sem lista de arquivos.");

            // Case-insensitive, so 'Data/a.bin' followed by 'data/A.BIN' counts as a repeat and is
            // rejected.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in Files)
            {
                if (f == null) throw new InvalidDataException("Entrada vazia na lista de arquivos do manifest.");
                if (!ManifestPath.IsSafe(f.Path))
                    throw new InvalidDataException("Caminho inseguro no manifest: '" + f.Path + "'.");
                if (!Hashing.IsSha(f.Sha256))
                    throw new InvalidDataException("SHA-256 inválido no manifest para '" + f.Path + "'.");
                if (f.Size < 0 || f.GzSize < 0)
                    throw new InvalidDataException("Tamanho negativo no manifest para '" + f.Path + "'.");
                if (!seen.Add(f.Path)) // case-insensitive: detecta colisão até em filesystems case-insensitive
                    throw new InvalidDataException("Caminho repetido no manifest: '" + f.Path + "'.");
            }
        }
    }

    /// <summary>Validação de caminhos do manifest.</summary>
    public static class ManifestPath
    {
        /// <summary>
        /// Rejeita traversal, separador nativo, ':' (ADS/drive), C0, e nomes reservados do Windows
        /// (CON/PRN/AUX/NUL/COMx/LPTx, incluindo "nome com extensão") — até em máquina Linux/macOS.
        /// </summary>
        public static bool IsSafe(string path)
        {
            if (string.IsNullOrEmpty(path)) return false; // nunca normaliza nem decodifica
            // Backslash and colon are rejected outright rather than treated as separators.
            if (path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0) return false;
            // Rejects control characters below 0x20, such as tab and newline.
            foreach (char c in path) if (c < 0x20) return false;

            // Split keeps empty segments, so a leading '/', a trailing '/' or '//' produces an
            // empty segment that fails the length check.
            foreach (string s in path.Split('/'))
            {
                if (!IsSafeSegment(s)) return false;
            }
            return true;
        }

        private static bool IsSafeSegment(string seg)
        {
            if (seg.Length == 0) return false;
            char last = seg[seg.Length - 1];
            // This also rejects '.' and '..', so 'a/../b' fails at its '..' segment.
            if (last == '.' || last == ' ') return false;          // trailing dot/space (Windows)
            if (seg[0] == ' ') return false;

            int dot = seg.IndexOf('.');
            // The stem is the text before the first dot, with trailing spaces trimmed, in upper
            // case. 'nul .txt' gives 'NUL' and 'Com3.tar.gz' gives 'COM3', and both are rejected.
            string stem = (dot < 0 ? seg : seg.Substring(0, dot)).TrimEnd(' ').ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL") return false;
            if (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")))
            {
                // Only the digits 1 to 9 count, so 'COM0' passes, and 'LPT10' passes because its
                // stem has five characters.
                if (stem[3] >= '1' && stem[3] <= '9') return false;
            }
            return true;
        }
    }

    [DataContract]
    public sealed class ManifestFile
    {
        [DataMember(Name = "path", Order = 0)] public string Path { get; set; }
        [DataMember(Name = "sha256", Order = 1)] public string Sha256 { get; set; }
        [DataMember(Name = "size", Order = 2)] public long Size { get; set; }
        /// <summary>Tamanho do blob .gz; é a base da barra de progresso.</summary>
        [DataMember(Name = "gzSize", Order = 3)] public long GzSize { get; set; }
        [DataMember(Name = "mode", Order = 4)] public UpdateMode Mode { get; set; }
    }

    /// <summary>O próprio launcher: seu blob tem o nome do SHA, como os arquivos.</summary>
    [DataContract]
    public sealed class LauncherInfo
    {
        [DataMember(Name = "sha256", Order = 0)] public string Sha256 { get; set; }
        [DataMember(Name = "size", Order = 1)] public long Size { get; set; }
    }
}
