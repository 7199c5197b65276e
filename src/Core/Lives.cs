/*
 * The lives list and the grid the Lives tab lays it out in. LiveList.Parse reads the JSON list
 * (InvalidDataException for anything unreadable) and fills in a missing name or title, since the
 * views print both. IsValidLogin says whether a login may become part of a Twitch address. LiveGrid
 * splits the list into pages of up to four: no lives give no pages, and an empty page a 0x0 layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace PrilaLio.Launcher.Core
{
    [DataContract]
    public sealed class LiveItem
    {
        [DataMember(Name = "login", Order = 0)] public string Login { get; set; }
        [DataMember(Name = "name", Order = 1)] public string Name { get; set; }
        [DataMember(Name = "viewers", Order = 2)] public int Viewers { get; set; }
        [DataMember(Name = "title", Order = 3)] public string Title { get; set; }
    }

    [DataContract]
    public sealed class LiveList
    {
        private static readonly Regex Login = new Regex("^[A-Za-z0-9_]{1,25}$", RegexOptions.CultureInvariant);

        [DataMember(Name = "lives")] public List<LiveItem> Lives { get; set; } = new List<LiveItem>();

        public static LiveList Parse(byte[] utf8Json)
        {
            LiveList list = Json.Read<LiveList>(utf8Json, "Lista de lives");
            list.Lives = (list.Lives ?? new List<LiveItem>()).Where(l => l != null).ToList();
            foreach (LiveItem l in list.Lives)
            {
                l.Login = l.Login ?? "";
                l.Name = string.IsNullOrWhiteSpace(l.Name) ? l.Login : l.Name;
                l.Title = l.Title ?? "";
                l.Viewers = Math.Max(0, l.Viewers);
            }
            return list;
        }

        // O login vira parte do endereço da Twitch: só letras, dígitos e '_'.
        public static bool IsValidLogin(string login)
        {
            return login != null && Login.IsMatch(login);
        }
    }

    public static class LiveGrid
    {
        public const int PerPage = 4;

        public static int Pages(int count)
        {
            return count <= 0 ? 0 : (count + PerPage - 1) / PerPage;
        }

        public static IReadOnlyList<LiveItem> Slice(IReadOnlyList<LiveItem> lives, int page)
        {
            return lives.Skip(Math.Max(0, page) * PerPage).Take(PerPage).ToList();
        }

        /// <summary>Columns and rows: 1 is 1x1, 2 side by side, 3 and 4 in a 2x2 grid.</summary>
        public static Tuple<int, int> Layout(int count)
        {
            if (count <= 0) return Tuple.Create(0, 0);
            if (count == 1) return Tuple.Create(1, 1);
            return Tuple.Create(2, count == 2 ? 1 : 2);
        }

        // Quanto mais players na tela, menor a qualidade de cada um.
        public static string Quality(int count)
        {
            return count <= 1 ? "auto" : count == 2 ? "720p" : "480p";
        }
    }
}
