/*
 * Decides whether a TLS certificate is accepted. A certificate that passes normal validation is
 * always accepted. Otherwise it is accepted only when the Base64 SHA-256 of its public key matches
 * one of the given pins exactly.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PrilaLio.Launcher.Core
{
    // Pin da chave pública em vez da cadeia inteira: troca de certificado no
    // mesmo par de chaves continua valendo.
    public static class CertificatePins
    {
        public static string PinOf(X509Certificate2 cert)
        {
            using (SHA256 sha = SHA256.Create())
            return Convert.ToBase64String(sha.ComputeHash(cert.GetPublicKey()));
        }

        public static bool Accept(X509Certificate2 cert, SslPolicyErrors errors, IEnumerable<string> pins)
        {
            // Pins are consulted only for certificates that fail validation, whatever the error
            // kind, including a name mismatch.
            if (errors == SslPolicyErrors.None) return true;
            string got = PinOf(cert);
            foreach (string pin in pins)
                if (string.Equals(pin, got, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
