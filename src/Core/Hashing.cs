/*
 * SHA-256 helpers shared by the manifest, the installer, the hash cache and the self-update. Hex
 * is always written in lowercase, and IsSha accepts only that form, so the ordinal comparisons in
 * FileInstaller and SelfUpdate can only meet hashes that are able to match.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PrilaLio.Launcher.Core
{
    public static class Hashing
    {
        // 64 dígitos hex minúsculos; maiúscula nunca casaria com o hash calculado.
        public static bool IsSha(string s)
        {
            if (s == null || s.Length != 64) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        public static string Sha256Hex(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(stream);
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
