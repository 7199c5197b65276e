/*
 * Fetches the lives list through Net.GetSmall with a 15-second limit and a 262144-byte cap, then
 * parses it into LiveList. An oversized or unreadable list gives null; a network failure is thrown,
 * so MainForm keeps the lives it has until the next round.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using PrilaLio.Launcher.Core;

namespace PrilaLio.Launcher
{
    internal static class LivesInfo
    {
        private const int MaxBytes = 262144;

        public static async Task<LiveList> Load(HttpClient http, Uri uri)
        {
            try
            {
                byte[] body = await Net.GetSmall(http, uri, SiteInfo.Timeout, MaxBytes).ConfigureAwait(false);
                return body == null ? null : LiveList.Parse(body);
            }
            catch (InvalidDataException) { return null; }
        }
    }
}
