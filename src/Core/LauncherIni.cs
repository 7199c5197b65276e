/*
 * The launcher's configuration: the addresses of the manifest, of the blob folder, of the site
 * info and of the lives list, plus zero or more certificate pins. The text is plain key=value
 * lines, the same whether it comes from launcher.ini or from the stamp. A stamp is that text
 * appended to the executable, followed by its byte length (4 bytes, little-endian) and the
 * marker, so LauncherStamp.Read finds it by looking at the end of the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PrilaLio.Launcher.Core
{
    public sealed class LauncherIni
    {
        public Uri ManifestUri { get; private set; }
        /// <summary>Pasta dos blobs, sempre terminada em '/': o blob é essa pasta + sha + ".gz".</summary>
        public Uri BlobUri { get; private set; }
        public Uri SiteUri { get; private set; }
        public Uri LivesUri { get; private set; }
        /// <summary>Base64 do SHA-256 da chave pública, como CertificatePins.PinOf.</summary>
        public IReadOnlyList<string> Pins { get; private set; }

        // null = texto inválido: linha sem '=', endereço ausente ou que não é http(s).
        public static LauncherIni Parse(string text)
        {
            if (text == null) return null;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var pins = new List<string>();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) return null;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (string.Equals(key, "pin", StringComparison.OrdinalIgnoreCase)) { if (value.Length > 0) pins.Add(value); }
                else values[key] = value;
            }

            string blobs;
            values.TryGetValue("blobs", out blobs);
            if (blobs != null && !blobs.EndsWith("/", StringComparison.Ordinal)) blobs += "/";
            var ini = new LauncherIni
            {
                ManifestUri = Address(values, "manifest"),
                BlobUri = Address(blobs),
                SiteUri = Address(values, "site"),
                LivesUri = Address(values, "lives"),
                Pins = pins,
            };
            if (ini.ManifestUri == null || ini.BlobUri == null || ini.SiteUri == null || ini.LivesUri == null) return null;
            return ini;
        }

        private static Uri Address(Dictionary<string, string> values, string key)
        {
            string v;
            return values.TryGetValue(key, out v) ? Address(v) : null;
        }

        private static Uri Address(string value)
        {
            Uri u;
            if (value == null || !Uri.TryCreate(value, UriKind.Absolute, out u)) return null;
            return u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps ? u : null;
        }
    }

    // Configuração gravada no fim do próprio executável.
    public static class LauncherStamp
    {
        public static readonly byte[] Marker = Encoding.ASCII.GetBytes("PRILALIO-STAMP");
        /// <summary>Stamps above this size are not read at all.</summary>
        private const int MaxText = 65536;

        // null para tudo que não for um selo inteiro e válido.
        public static LauncherIni Read(Stream stream)
        {
            int tail = 4 + Marker.Length;
            if (stream == null || !stream.CanSeek || stream.Length < tail) return null;
            var end = new byte[tail];
            stream.Seek(-tail, SeekOrigin.End);
            if (!ReadFully(stream, end)) return null;
            for (int i = 0; i < Marker.Length; i++)
                if (end[4 + i] != Marker[i]) return null;

            int length = BitConverter.ToInt32(end, 0);
            if (length <= 0 || length > MaxText || length > stream.Length - tail) return null;
            var text = new byte[length];
            stream.Seek(-tail - length, SeekOrigin.End);
            if (!ReadFully(stream, text)) return null;
            try { return LauncherIni.Parse(new UTF8Encoding(false, true).GetString(text)); }
            catch (ArgumentException) { return null; }   // UTF-8 inválido
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int at = 0, read;
            while (at < buffer.Length && (read = stream.Read(buffer, at, buffer.Length - at)) > 0) at += read;
            return at == buffer.Length;
        }
    }
}
