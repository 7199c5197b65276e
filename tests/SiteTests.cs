/*
 * Site info, server status and lives as MainForm loads them after start, the Lives tab's fallback
 * panel and page messages, and the parsing rules beneath them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrilaLio.Launcher.Core;
using PrilaLio.Launcher.Lives;
using PrilaLio.Launcher.Ui;
using Xunit;

namespace PrilaLio.Launcher.Tests
{
    /// <summary>
    /// Site and lives JSON are written with single quotes and turned into bytes by Json before the
    /// code under test sees them.
    /// </summary>
    public class SiteTests
    {
        /// <summary>
        /// Swapping quotes keeps JSON literals readable inside C# strings.
        /// </summary>
        private static byte[] Json(string s) { return Encoding.UTF8.GetBytes(s.Replace('\'', '"')); }

        /// <summary>
        /// Three entries: one complete, one with an invalid login and negative viewers, and one
        /// with only a login.
        /// </summary>
        private const string Lives = "{'lives':[{'login':'prilalio','name':'PrilaLio','viewers':3,'title':'Evento'},{'login':'bad login!','viewers':-4},{'login':'outro_1'}]}";

        [Fact]
        public void Site_news_links_server_dot_and_lives_load_after_start()
        {
            var game = new Game();
            // A real listener on a free port gives the server-status probe an open port to find.
            var gameServer = new TcpListener(IPAddress.Loopback, 0);
            gameServer.Start();
            try
            {
                int port = ((IPEndPoint)gameServer.LocalEndpoint).Port;
                game.Server.Files["site.json"] = Json("{'site':'https://site/','discord':'https://discord/','serverHost':'127.0.0.1','serverPort':" + port
                    + ",'news':[{'title':'Um','url':'https://site/1','date':'2026-12-10'},{'title':'','url':'x'},{'title':'Dois','date':'ontem'}]}");
                game.Server.Files["lives.json"] = Json(Lives);
                LauncherIni ini = game.Ini();
                using (HttpClient http = Net.CreateClient(ini.Pins))
                using (var form = new MainForm(game.Root, game.Exe, ini, http, false))
                {
                    // Private fields are read through reflection because the canvas is not
                    // exposed.
                    var canvas = Game.Field<LauncherCanvas>(form, "_canvas");
                    // Depois, uma rodada de lives que falha na rede não apaga a lista.
                    Task refresh = null;
                    Game.Run(form, () =>
                    {
                        // Once the server shows Online and three lives are listed, lives.json is
                        // removed so the next refresh gets a 404, then RefreshLives is run on the
                        // UI thread and awaited.
                        if (refresh == null && canvas.Server == ServerState.Online && canvas.LiveCount == 3)
                        {
                            byte[] gone;
                            game.Server.Files.TryRemove("lives.json", out gone);
                            refresh = (Task)Game.Call(form, "RefreshLives");
                        }
                        return refresh != null && refresh.IsCompleted;
                    });
                    // The failed refresh left the earlier list of three in place.
                    Assert.Equal(3, form.Lives.Count);
                    Assert.Equal(new[] { "Um", "Dois" }, form.SiteData.News.Select(n => n.Title));
                    Assert.Equal(new DateTime(2026, 12, 10), form.SiteData.News[0].Date);
                    Assert.Null(form.SiteData.News[1].Date);
                    Assert.True(form.ServerOnline);
                }
            }
            finally { gameServer.Stop(); game.Dispose(); }
        }

        [Fact]
        public void Server_status_is_offline_when_the_port_refuses_and_unknown_without_a_host()
        {
            // Binding and then stopping leaves a port with nothing listening, so the connection is
            // refused and Check returns false.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Assert.False(ServerStatus.Check("127.0.0.1", port).Result);
            // A blank host gives null, as does port 70000, which is above 65535.
            Assert.Null(ServerStatus.Check(" ", port).Result);
            Assert.Null(ServerStatus.Check("127.0.0.1", 70000).Result);
        }

        [Fact]
        public void Bad_site_or_lives_json_is_refused()
        {
            Assert.Throws<System.IO.InvalidDataException>(() => LauncherSite.Parse(Json("[1,2")));
            // A JSON null and a malformed array are both refused, and so is lives not being an
            // array.
            Assert.Throws<System.IO.InvalidDataException>(() => LauncherSite.Parse(Json("null")));
            Assert.Throws<System.IO.InvalidDataException>(() => LiveList.Parse(Json("{'lives':3}")));
            // A null news array is read as empty, not refused.
            Assert.Empty(LauncherSite.Parse(Json("{'news':null}")).News);
        }

        [Fact]
        public void Lives_list_fills_gaps_and_the_grid_pages_by_four()
        {
            List<LiveItem> lives = LiveList.Parse(Json(Lives)).Lives;
            // A missing name takes the login, a missing title becomes "", and negative viewers
            // become 0.
            Assert.Equal("outro_1", lives[2].Name);
            Assert.Equal("", lives[1].Title);
            Assert.Equal(0, lives[1].Viewers);
            // The entry with an invalid login stays in the list; IsValidLogin is what flags it.
            Assert.False(LiveList.IsValidLogin(lives[1].Login));

            Assert.Equal(0, LiveGrid.Pages(0));
            // Pages of four: 5 lives give 2 pages, 0 give 0.
            Assert.Equal(2, LiveGrid.Pages(5));
            Assert.Equal(Tuple.Create(0, 0), LiveGrid.Layout(0));
            Assert.Equal(Tuple.Create(2, 1), LiveGrid.Layout(2));
            // Layout gives (0,0) for none, (2,1) for two and (2,2) for three.
            Assert.Equal(Tuple.Create(2, 2), LiveGrid.Layout(3));
            var five = Enumerable.Range(0, 5).Select(i => new LiveItem { Login = "l" + i }).ToList();
            // Page 1 of five holds only the fifth item.
            Assert.Equal("l4", LiveGrid.Slice(five, 1).Single().Login);
            Assert.NotEqual(LiveGrid.Quality(1), LiveGrid.Quality(4));
        }

        [Fact]
        public void Lives_tab_without_webview2_shows_one_twitch_row_per_valid_login_and_takes_only_exact_page_messages()
        {
            WebView2Host.RegisterResolver();
            var view = new LivesView { Dock = DockStyle.Fill };
            // The list is doubled to six entries; four have valid logins and duplicates are not
            // merged, so four rows are expected.
            view.SetLives(LiveList.Parse(Json(Lives)).Lives.Concat(LiveList.Parse(Json(Lives)).Lives).ToList());
            int backs = 0;
            view.BackRequested += () => backs++;
            var form = new Form();
            form.Controls.Add(view);
            int rows = 0;
            // Waits until the fallback panel exists and has at least one "Abrir na Twitch" button,
            // counting them as it goes.
            Game.Run(form, () => Panel(view) != null && (rows = Panel(view).Controls.OfType<Button>().Count(b => b.Text == "Abrir na Twitch")) > 0);
            Assert.Equal(4, rows);
            // Whitespace after the colon is accepted.
            Game.Call(view, "FromPage", "{\"page\": 1}");
            Assert.Equal(1, Game.Field<int>(view, "_page"));
            // Page 2 is outside the two pages for six lives and is ignored; a message with an
            // extra key is also ignored.
            Game.Call(view, "FromPage", "{\"page\":2}");
            Game.Call(view, "FromPage", "{\"page\":0,\"x\":1}");
            Assert.Equal(1, Game.Field<int>(view, "_page"));
            // "back" with a second key is refused, so backs stays 0.
            Game.Call(view, "FromPage", "{\"back\":true,\"page\":0}");
            Assert.Equal(0, backs);
            // A bare back message, even with spaces, counts, and so does Escape, which gives two.
            Game.Call(view, "FromPage", "{ \"back\" : true }");
            view.HandleEscape();
            Assert.Equal(2, backs);
        }

        /// <summary>
        /// The first Panel child is the fallback panel; it is null until that panel is built.
        /// </summary>
        private static Panel Panel(LivesView view) { return view.Controls.OfType<Panel>().FirstOrDefault(); }
    }
}
