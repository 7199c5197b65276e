/*
 * The launcher's one HttpClient and its small reads. CreateClient accepts a server certificate
 * that passes normal validation, or one whose public key matches a configured pin, through
 * CertificatePins.Accept. GetSmall reads a whole body through BoundedRead under a time limit and
 * gives null when it is larger than maxBytes; GetManifest is GetSmall with the manifest's limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using PrilaLio.Launcher.Core;

namespace PrilaLio.Launcher
{
    internal static class Net
    {
        public static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(60);
        private const int ManifestMaxBytes = 16 * 1024 * 1024;

        public static HttpClient CreateClient(IEnumerable<string> pins)
        {
            List<string> pinned = pins == null ? new List<string>() : pins.ToList();
            var handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback =
                (request, cert, chain, errors) => cert != null && CertificatePins.Accept(new X509Certificate2(cert), errors, pinned);
            return new HttpClient(handler);
        }

        public static async Task<byte[]> GetSmall(HttpClient http, Uri uri, TimeSpan timeout, int maxBytes)
        {
            using (var cts = new CancellationTokenSource(timeout))
            using (HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    return await BoundedRead.ReadAsync(body, maxBytes, cts.Token).ConfigureAwait(false);
            }
        }

        // Manifest grande demais chega como null, e Manifest.Parse o recusa.
        public static Task<byte[]> GetManifest(HttpClient http, Uri uri)
        {
            return GetSmall(http, uri, ManifestTimeout, ManifestMaxBytes);
        }
    }
}
