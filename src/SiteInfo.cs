/*
 * Fetches the server info page through Net.GetSmall with a 15-second limit and a 262144-byte cap,
 * then parses it into LauncherSite.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using PrilaLio.Launcher.Core;

namespace PrilaLio.Launcher
{
    internal static class SiteInfo
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        private const int MaxBytes = 262144;

        public static async Task<LauncherSite> Load(HttpClient http, Uri uri)
        {
            try
            {
                byte[] body = await Net.GetSmall(http, uri, Timeout, MaxBytes).ConfigureAwait(false);
                // A null body stays null; fetch and parse errors also end as null through the
                // catch.
                return body == null ? null : LauncherSite.Parse(body);
            }
            catch (Exception) { return null; }
        }
    }
}
