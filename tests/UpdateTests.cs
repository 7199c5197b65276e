/*
 * MainForm's update pass against an HTTPS server reached through the configured pin,
 * SelfUpdate.Apply over HttpBlobSource, and Play, all through the launcher's own classes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrilaLio.Launcher.Core;
using PrilaLio.Launcher.Ui;
using Xunit;

namespace PrilaLio.Launcher.Tests
{
    /// <summary>
    /// Each test starts MainForm against a Game folder and its TestServer, and reads the canvas
    /// state through reflection.
    /// </summary>
    public class UpdateTests
    {
        private static byte[] Bytes(string s) { return Encoding.UTF8.GetBytes(s); }

        private static MainForm Form(Game game, HttpClient http, LauncherIni ini)
        {
            return new MainForm(game.Root, game.Exe, ini, http, false);
        }

        [Fact]
        public void Update_installs_changed_files_through_the_pin_and_enables_play()
        {
            using (var game = new Game())
            {
                // Main.exe already matches what is published and Data/a.dat holds old content, so
                // only a.dat should be downloaded.
                File.WriteAllText(Path.Combine(game.Root, "Main.exe"), "main");
                Directory.CreateDirectory(Path.Combine(game.Root, "Data"));
                File.WriteAllText(Path.Combine(game.Root, "Data", "a.dat"), "old");
                // Publishing the current launcher bytes keeps the manifest's launcher hash equal
                // to the running file's.
                game.Publish(File.ReadAllBytes(game.Exe), game.Blob("Main.exe", Bytes("main")), game.Blob("Data/a.dat", Bytes("new a")));
                LauncherIni ini = game.Ini();
                // The client is built from the configured pins, which is what lets it reach the
                // self-signed server.
                using (HttpClient http = Net.CreateClient(ini.Pins))
                using (MainForm form = Form(game, http, ini))
                {
                    var canvas = Game.Field<LauncherCanvas>(form, "_canvas");
                    // Waits until the status text reports the client as up to date.
                    Game.Run(form, () => canvas.Status == "Cliente atualizado.");
                    Assert.True(canvas.PlayEnabled);
                    // 1000 marks a full bar.
                    Assert.Equal(1000, canvas.Progress);
                    // The files are only a few bytes, so both sizes show as 0 MB.
                    Assert.Equal("0 MB / 0 MB", canvas.BytesText);
                }
                Assert.Equal("new a", game.Read("Data/a.dat"));
                // The hash cache file now lists the new file.
                Assert.Contains("Data/a.dat", game.Read(HashCache.FileName));
            }
        }

        [Fact]
        public void Update_lists_a_bad_blob_under_the_bar_with_retry()
        {
            using (var game = new Game())
            {
                File.WriteAllText(Path.Combine(game.Root, "Main.exe"), "main");
                ManifestFile bad = game.Blob("Data/b.dat", Bytes("real"));
                // The blob served under the real hash holds other content, so the downloaded
                // file's hash does not match.
                game.Server.Files["blobs/" + bad.Sha256 + ".gz"] = game.Server.Files["blobs/" + game.Blob("x", Bytes("other")).Sha256 + ".gz"];
                game.Publish(File.ReadAllBytes(game.Exe), game.Blob("Main.exe", Bytes("main")), bad);
                LauncherIni ini = game.Ini();
                using (HttpClient http = Net.CreateClient(ini.Pins))
                using (MainForm form = Form(game, http, ini))
                {
                    var canvas = Game.Field<LauncherCanvas>(form, "_canvas");
                    Game.Run(form, () => canvas.RetryVisible);
                    Assert.Equal("Não foi possível atualizar 1 arquivo(s).", canvas.Status);
                    Assert.False(canvas.PlayEnabled);
                    // The error line starts with the file path and the hash failure.
                    Assert.StartsWith("Data/b.dat: Hash diferente", Game.Field<string[]>(canvas, "_errorLines").Single());
                }
                // The failed file is not left in the folder.
                Assert.False(File.Exists(Path.Combine(game.Root, "Data", "b.dat")));
            }
        }

        [Fact]
        public void A_self_signed_server_without_the_pin_is_refused()
        {
            using (var game = new Game())
            {
                game.Publish(File.ReadAllBytes(game.Exe));
                // A pin that does not match the self-signed certificate must make every request
                // fail.
                LauncherIni ini = game.Ini("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
                using (HttpClient http = Net.CreateClient(ini.Pins))
                using (MainForm form = Form(game, http, ini))
                {
                    var canvas = Game.Field<LauncherCanvas>(form, "_canvas");
                    Game.Run(form, () => canvas.RetryVisible);
                    Assert.Equal("Não foi possível falar com o servidor de atualizações.", canvas.Status);
                }
            }
        }

        [Fact]
        public void Play_starts_main_in_the_game_folder()
        {
            using (var game = new Game())
            {
                // Main.exe is a shell script that writes its working folder to started.txt; chmod
                // makes it runnable, so this test needs a Unix-like system.
                string script = "#!/bin/sh\npwd > started.txt\n";
                // The published Main.exe matches the local one, so nothing needs downloading
                // before Play is enabled.
                game.Publish(File.ReadAllBytes(game.Exe), game.Blob("Main.exe", Bytes(script)));
                File.WriteAllText(Path.Combine(game.Root, "Main.exe"), script);
                using (Process chmod = Process.Start("chmod", "+x " + Path.Combine(game.Root, "Main.exe"))) chmod.WaitForExit();
                LauncherIni ini = game.Ini();
                string started = Path.Combine(game.Root, "started.txt");
                using (HttpClient http = Net.CreateClient(ini.Pins))
                using (MainForm form = Form(game, http, ini))
                {
                    var canvas = Game.Field<LauncherCanvas>(form, "_canvas");
                    Task play = null;
                    Game.Run(form, () =>
                    {
                        // Play is called once, on the UI thread, as soon as it is enabled.
                        if (play == null && canvas.PlayEnabled) play = (Task)Game.Call(form, "Play");
                        return play != null && play.IsCompleted && File.Exists(started);
                    });
                    Assert.Equal(FormWindowState.Minimized, form.WindowState);
                }
                // The script's working folder is the game root.
                Assert.Equal(Path.GetFullPath(game.Root), File.ReadAllText(started).Trim());
            }
        }

        [Fact]
        public void Window_minimizes_from_the_top_bar_where_a_drag_press_is_harmless()
        {
            using (var game = new Game())
            {
                LauncherIni ini = game.Ini();
                using (HttpClient http = Net.CreateClient(ini.Pins))
                using (MainForm form = Form(game, http, ini))
                {
                    var canvas = Game.Field<LauncherCanvas>(form, "_canvas");
                    Game.Run(form, () =>
                    {
                        // No manifest was published, so the update fails and shows Retry; that
                        // marks the window as ready.
                        if (!canvas.RetryVisible) return false;
                        // A left press in the top bar, which must not block the click that
                        // follows.
                        Game.Call(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 10, 0));
                        // The press and release here hit the minimise button.
                        Game.Call(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 906, 16, 0));
                        Game.Call(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 906, 16, 0));
                        return true;
                    });
                    Assert.Equal(FormWindowState.Minimized, form.WindowState);
                }
            }
        }

        [Fact]
        public void Self_update_swaps_in_a_verified_launcher_and_keeps_the_old_one_until_the_next_start()
        {
            using (var game = new Game())
            {
                LauncherIni ini = game.Ini();
                using (HttpClient http = Net.CreateClient(ini.Pins))
                {
                    var blobs = new HttpBlobSource(http, ini);
                    ManifestFile bad = game.Blob("bad", Bytes("launcher v3"));
                    // The blob under the claimed hash holds other content, so Apply must throw and
                    // leave the running launcher as it was.
                    game.Server.Files["blobs/" + bad.Sha256 + ".gz"] = game.Server.Files["blobs/" + game.Blob("x", Bytes("junk")).Sha256 + ".gz"];
                    Assert.Throws<InvalidDataException>(() => SelfUpdate.Apply(game.Root, game.Exe, new LauncherInfo { Sha256 = bad.Sha256 }, blobs));
                    Assert.Equal("launcher v1", game.Read("NorviNex.exe"));

                    ManifestFile next = game.Blob("launcher", Bytes("launcher v2"));
                    // With a matching blob, the launcher file is replaced and the previous one is
                    // kept at OldPath.
                    SelfUpdate.Apply(game.Root, game.Exe, new LauncherInfo { Sha256 = next.Sha256, Size = next.Size }, blobs);
                    Assert.Equal("launcher v2", game.Read("NorviNex.exe"));
                    Assert.Equal("launcher v1", File.ReadAllText(SelfUpdate.OldPath(game.Exe)));
                    // Downloads through this source count the bytes they read.
                    Assert.True(blobs.BytesRead > 0);
                }
                // DeleteOld removes the kept copy, as a later start would.
                SelfUpdate.DeleteOld(game.Exe);
                Assert.False(File.Exists(SelfUpdate.OldPath(game.Exe)));
            }
        }
    }
}
