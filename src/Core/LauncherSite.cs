/*
 * The site info the launcher shows: Site and Discord links for the top bar, the game server's host
 * and port for the status dot, and the news list. Parse reads the JSON through
 * DataContractJsonSerializer and throws InvalidDataException for anything unreadable. A news item
 * without a title is dropped, and a missing or bad date only leaves that item without one.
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
    public sealed class LauncherSite
    {
        [DataMember(Name = "site")] public string Site { get; set; }
        [DataMember(Name = "discord")] public string Discord { get; set; }
        [DataMember(Name = "serverHost")] public string ServerHost { get; set; }
        [DataMember(Name = "serverPort")] public int ServerPort { get; set; }
        [DataMember(Name = "news")] public List<LauncherNews> News { get; set; } = new List<LauncherNews>();

        public static LauncherSite Parse(byte[] utf8Json)
        {
            LauncherSite site = Json.Read<LauncherSite>(utf8Json, "Informações do site");
            // Lista sempre presente: a tela lê News sem conferir null.
            site.News = (site.News ?? new List<LauncherNews>())
                .FindAll(n => n != null && !string.IsNullOrWhiteSpace(n.Title));
            return site;
        }
    }

    [DataContract]
    public sealed class LauncherNews
    {
        [DataMember(Name = "title")] public string Title { get; set; }
        [DataMember(Name = "url")] public string Url { get; set; }

        public DateTime? Date { get; set; }

        [DataMember(Name = "date")]
        private string DateText
        {
            get { return Date.HasValue ? Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null; }
            set
            {
                DateTime d;
                Date = DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null;
            }
        }
    }

    // Leitura JSON comum às listas pequenas do site: todo erro vira InvalidDataException.
    internal static class Json
    {
        public static T Read<T>(byte[] utf8Json, string what) where T : class
        {
            T value;
            try
            {
                using (var ms = new MemoryStream(utf8Json ?? new byte[0]))
                    value = (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
            catch (Exception ex) { throw new InvalidDataException(what + " ilegíveis: " + ex.Message, ex); }
            if (value == null) throw new InvalidDataException(what + " vazias.");
            return value;
        }
    }
}
