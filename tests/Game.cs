/*
 * Test helper: a game folder with a launcher.ini-style configuration pointing at a TestServer that
 * serves a release (manifest and gzip blobs named by SHA-256), and a way to run a window on its own
 * STA thread with a message loop while the test waits for a condition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PrilaLio.Launcher.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrilaLio.Launcher.Tests
{
    internal sealed class Game : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "norvinex-" + Guid.NewGuid().ToString("N"));
        public readonly TestServer Server = new TestServer();
        public readonly string Exe;

        public Game()
        {
            Directory.CreateDirectory(Root);
            Exe = Path.Combine(Root, "NorviNex.exe");
            File.WriteAllBytes(Exe, Encoding.ASCII.GetBytes("launcher v1"));
        }

        public LauncherIni Ini(string pin = null)
        {
            string b = Server.Base;
            return LauncherIni.Parse("manifest=" + b + "manifest.json\nblobs=" + b + "blobs\nsite=" + b + "site.json\nlives=" + b + "lives.json\npin=" + (pin ?? TestServer.Pin));
        }

        public static string Sha(byte[] data)
        {
            using (var ms = new MemoryStream(data)) return Hashing.Sha256Hex(ms);
        }

        // Publica o blob e devolve a entrada do manifest.
        public ManifestFile Blob(string path, byte[] data)
        {
            var gz = new MemoryStream();
            using (var z = new GZipStream(gz, CompressionMode.Compress, true)) z.Write(data, 0, data.Length);
            string sha = Sha(data);
            Server.Files["blobs/" + sha + ".gz"] = gz.ToArray();
            return new ManifestFile { Path = path, Sha256 = sha, Size = data.Length, GzSize = gz.Length };
        }

        public Manifest Publish(byte[] launcher, params ManifestFile[] files)
        {
            var m = new Manifest { Version = 7, Commit = "c", PublishedUtc = DateTime.UtcNow, Files = new List<ManifestFile>(files) };
            m.Launcher = new LauncherInfo { Sha256 = Blob("launcher", launcher).Sha256, Size = launcher.Length };
            Server.Files["manifest.json"] = m.ToJson();
            return m;
        }

        public string Read(string rel) { return File.ReadAllText(Path.Combine(Root, rel)); }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        // Mono's WindowsFormsSynchronizationContext posts to the first thread that made a control, so
        // each UI thread gets this one: awaits in the form go on on that thread, as in the program.
        private sealed class UiContext : SynchronizationContext
        {
            private readonly Control _marshal = new Control();
            public UiContext() { _marshal.CreateControl(); }
            public override void Post(SendOrPostCallback d, object state) { _marshal.BeginInvoke(d, state); }
        }

        /// <summary>
        /// Shows the form on its own UI thread and runs check on that thread every 100 ms until it
        /// returns true (or 30 s pass), then closes the form.
        /// </summary>
        public static void Run(Form form, Func<bool> check)
        {
            bool ok = false;
            var ui = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new UiContext());
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                DateTime end = DateTime.UtcNow.AddSeconds(30);
                timer.Tick += delegate
                {
                    if (!(ok = check()) && DateTime.UtcNow < end) return;
                    timer.Stop();
                    form.Close();
                };
                form.Shown += delegate { timer.Start(); };
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ui.Join(TimeSpan.FromSeconds(60)), "window did not close");
            Assert.True(ok, "condition not reached in 30 s");
        }

        public void Dispose()
        {
            Server.Dispose();
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}
