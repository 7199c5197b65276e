/*
 * The configuration Program.Main picks, from a stamp at the end of the executable or from
 * launcher.ini, and the rules of both forms.
 */
using System;
using System.IO;
using System.Text;
using PrilaLio.Launcher.Core;
using Xunit;

namespace PrilaLio.Launcher.Tests
{
    public class ConfigTests
    {
        private const string Text = "manifest=https://h/m.json\nblobs=https://h/b\nsite=https://h/s.json\nlives=https://h/l.json\npin=AAA=\npin=BBB=\n";

        private static MemoryStream Stamped(string text, int? length = null, string marker = "PRILALIO-STAMP")
        {
            var ms = new MemoryStream();
            byte[] exe = Encoding.ASCII.GetBytes("MZ fake executable"), body = Encoding.UTF8.GetBytes(text);
            ms.Write(exe, 0, exe.Length);
            ms.Write(body, 0, body.Length);
            ms.Write(BitConverter.GetBytes(length ?? body.Length), 0, 4);
            byte[] m = Encoding.ASCII.GetBytes(marker);
            ms.Write(m, 0, m.Length);
            return ms;
        }

        [Fact]
        public void Stamp_wins_and_asks_to_delete_the_ini_which_is_not_even_read()
        {
            LauncherIni stamp = LauncherStamp.Read(Stamped(Text));
            LauncherConfigResult r = LauncherConfig.Choose(stamp, () => throw new InvalidOperationException("read"));
            Assert.Same(stamp, r.Ini);
            Assert.True(r.DeleteIniFile);
            Assert.Equal(LauncherConfigSource.Stamp, r.Source);
            Assert.Equal("https://h/b/", r.Ini.BlobUri.AbsoluteUri);
            Assert.Equal(new[] { "AAA=", "BBB=" }, r.Ini.Pins);
        }

        [Fact]
        public void Ini_alone_is_used_broken_gives_an_error_and_none_gives_nothing()
        {
            LauncherConfigResult ini = LauncherConfig.Choose(null, () => Text);
            Assert.Equal(LauncherConfigSource.IniFile, ini.Source);
            Assert.False(ini.DeleteIniFile);
            Assert.Equal("https://h/m.json", ini.Ini.ManifestUri.AbsoluteUri);

            LauncherConfigResult broken = LauncherConfig.Choose(null, () => "manifest=https://h/m.json\n");
            Assert.Null(broken.Ini);
            Assert.Contains("launcher.ini", broken.Error);

            LauncherConfigResult locked = LauncherConfig.Choose(null, () => throw new IOException("em uso"));
            Assert.Null(locked.Ini);
            Assert.Contains("em uso", locked.Error);

            LauncherConfigResult none = LauncherConfig.Choose(null, () => null);
            Assert.Null(none.Ini);
            Assert.Null(none.Error);
        }

        [Fact]
        public void Ini_needs_every_address_over_http_and_key_value_lines()
        {
            Assert.NotNull(LauncherIni.Parse("# comentário\r\n\r\n" + Text.Replace("\n", "\r\n")));
            Assert.Null(LauncherIni.Parse(Text.Replace("https://h/s.json", "ftp://h/s.json")));
            Assert.Null(LauncherIni.Parse(Text.Replace("lives=https://h/l.json", "lives=")));
            Assert.Null(LauncherIni.Parse(Text + "sem igual\n"));
        }

        [Fact]
        public void Stamp_reads_null_for_anything_but_a_whole_valid_stamp()
        {
            Assert.Null(LauncherStamp.Read(new MemoryStream(Encoding.ASCII.GetBytes("MZ plain executable without any stamp at all"))));
            Assert.Null(LauncherStamp.Read(Stamped(Text, marker: "PRILALIO-STAMQ")));
            Assert.Null(LauncherStamp.Read(Stamped(Text, length: 1 << 20)));
            Assert.Null(LauncherStamp.Read(Stamped(Text, length: 0)));
            Assert.Null(LauncherStamp.Read(Stamped("manifest=https://h/m.json\n")));
            Assert.Null(LauncherStamp.Read(new MemoryStream(new byte[3])));
        }
    }
}
