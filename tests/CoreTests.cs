/*
 * Planning against the hash cache, for a full install and a full verify, and the rules the update
 * rests on: manifest validation, path safety, hashes, the hash cache file, pins and bounded reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Text;
using System.Threading;
using PrilaLio.Launcher.Core;
using Xunit;

namespace PrilaLio.Launcher.Tests
{
    /// <summary>
    /// Each test builds its fixtures through Entry and Release and checks the core rules directly,
    /// without a window or a server, except for the certificate from TestServer.
    /// </summary>
    public class CoreTests
    {
        private static ManifestFile Entry(string path, string content, UpdateMode mode = UpdateMode.Always)
        {
            // The hash is taken over the UTF-8 bytes, but Size is the character count; the two
            // agree only because every content string used here is ASCII.
            return new ManifestFile { Path = path, Sha256 = Game.Sha(Encoding.UTF8.GetBytes(content)), Size = content.Length, Mode = mode };
        }

        private static Manifest Release(params ManifestFile[] files)
        {
            // The launcher hash is 64 lowercase hex characters, the form Hashing.IsSha accepts, so
            // a release built here passes Parse unless a file entry breaks a rule.
            return new Manifest { Launcher = new LauncherInfo { Sha256 = new string('a', 64) }, Files = new List<ManifestFile>(files) };
        }

        [Fact]
        public void Full_install_plans_every_file_of_an_empty_folder()
        {
            using (var game = new Game())
            {
                Manifest m = Release(Entry("Main.exe", "main"), Entry("Data/a.dat", "a"), Entry("Data/opt.ini", "x", UpdateMode.IfMissing));
                // The folder is empty, so all three entries are planned, including the IfMissing
                // one.
                Assert.Equal(3, UpdatePlanner.Plan(m, game.Root, HashCache.Load(game.Root), false).Count);

                // Existindo, o IfMissing fica como está, mesmo diferente.
                Directory.CreateDirectory(Path.Combine(game.Root, "Data"));
                File.WriteAllText(Path.Combine(game.Root, "Data", "opt.ini"), "local");
                File.WriteAllText(Path.Combine(game.Root, "Main.exe"), "main");
                List<ManifestFile> plan = UpdatePlanner.Plan(m, game.Root, HashCache.Load(game.Root), false);
                // Main.exe now matches its manifest hash and opt.ini exists, so only Data/a.dat is
                // left to fetch, even though opt.ini's content differs.
                Assert.Equal("Data/a.dat", Assert.Single(plan).Path);
            }
        }

        [Fact]
        public void Verify_rehashes_a_file_the_cache_still_trusts()
        {
            using (var game = new Game())
            {
                string file = Path.Combine(game.Root, "a.dat");
                File.WriteAllText(file, "good");
                // A fixed write time lets the rewritten file below carry the same time as the
                // cached entry.
                var when = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(file, when);
                Manifest m = Release(Entry("a.dat", "good"));
                HashCache cache = HashCache.Load(game.Root);
                // The hash matches, so nothing is planned; Save then writes the cache entry that
                // the second Load reads back.
                Assert.Empty(UpdatePlanner.Plan(m, game.Root, cache, false));
                cache.Save();

                // Mesmo tamanho e mesma data: só a verificação completa percebe.
                File.WriteAllText(file, "evil");
                File.SetLastWriteTimeUtc(file, when);
                cache = HashCache.Load(game.Root);
                // A normal plan trusts the cached hash because size and time match; only full
                // verification (true) rehashes and finds the change.
                Assert.Empty(UpdatePlanner.Plan(m, game.Root, cache, false));
                Assert.Single(UpdatePlanner.Plan(m, game.Root, cache, true));
            }
        }

        [Fact]
        public void Hash_cache_file_skips_bad_lines_and_misses_on_changed_size()
        {
            using (var game = new Game())
            {
                File.WriteAllText(Path.Combine(game.Root, "a.dat"), "abc");
                // Each line holds a path, a size, a ticks value and a hash, separated by tabs; the
                // first line has "x" where ticks belong and must be skipped, and the second uses
                // "A.DAT" with the real size and write time.
                File.WriteAllText(Path.Combine(game.Root, HashCache.FileName),
                    "a.dat\t3\tx\t" + new string('b', 64) + "\nA.DAT\t3\t" + File.GetLastWriteTimeUtc(Path.Combine(game.Root, "a.dat")).Ticks + "\t" + new string('c', 64) + "\n");
                HashCache cache = HashCache.Load(game.Root);
                // The cached 'c' hash comes back without reading the file, so the upper-case
                // "A.DAT" line matched "a.dat".
                Assert.Equal(new string('c', 64), cache.HashOf(game.Root, "a.dat", false));
                File.WriteAllText(Path.Combine(game.Root, "a.dat"), "abcd");
                // The file grew from 3 to 4 bytes, so the cache entry misses and the real hash of
                // "abcd" is computed.
                Assert.Equal(Game.Sha(Encoding.UTF8.GetBytes("abcd")), cache.HashOf(game.Root, "a.dat", false));
                // A file that does not exist gives null instead of throwing.
                Assert.Null(cache.HashOf(game.Root, "gone.dat", false));
            }
        }

        [Fact]
        public void Manifest_round_trips_and_rejects_bad_entries()
        {
            Manifest m = Release(Entry("b.dat", "b"), Entry("A/a.dat", "a", UpdateMode.IfMissing));
            m.PublishedUtc = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
            Manifest back = Manifest.Parse(m.ToJson());
            // Files come back ordered by path, A/a.dat before b.dat, not in the order they were
            // added.
            Assert.Equal(new[] { "A/a.dat", "b.dat" }, back.Files.ConvertAll(f => f.Path));
            Assert.Equal(UpdateMode.IfMissing, back.Files[0].Mode);
            Assert.Equal(m.PublishedUtc, back.PublishedUtc);

            Assert.Throws<InvalidDataException>(() => Manifest.Parse(Release(Entry("../x", "a")).ToJson()));
            // "a" and "A" differ only in case, which Parse treats as a duplicate.
            Assert.Throws<InvalidDataException>(() => Manifest.Parse(Release(Entry("a", "a"), Entry("A", "b")).ToJson()));
            ManifestFile upper = Entry("a", "a");
            upper.Sha256 = upper.Sha256.ToUpperInvariant();
            // The same hash in upper case is refused, so entry hashes must be lowercase hex.
            Assert.Throws<InvalidDataException>(() => Manifest.Parse(Release(upper).ToJson()));
            // Truncated JSON and null input both surface as InvalidDataException rather than a
            // parser exception.
            Assert.Throws<InvalidDataException>(() => Manifest.Parse(Encoding.UTF8.GetBytes("{\"version\":")));
            Assert.Throws<InvalidDataException>(() => Manifest.Parse(null));
        }

        [Fact]
        public void Paths_are_safe_only_as_plain_relative_segments()
        {
            Assert.True(ManifestPath.IsSafe("Data/Player/a.bmd"));
            Assert.True(ManifestPath.IsSafe("COM0.txt"));
            // Refused: empty, leading slash, empty segment, "..", backslash, colon, tab, reserved
            // device names in any case with extensions or a trailing space, a trailing dot and a
            // leading space; COM0 above passes.
            foreach (string bad in new[] { "", "/a", "a//b", "a/../b", "a\\b", "c:x", "a\tb", "nul .txt", "Com3.tar.gz", "a.", " a" })
                Assert.False(ManifestPath.IsSafe(bad), bad);
        }

        [Fact]
        public void Sha_is_64_lowercase_hex_as_the_hash_is_written()
        {
            string sha;
            using (var ms = new MemoryStream(Encoding.ASCII.GetBytes("abc"))) sha = Hashing.Sha256Hex(ms);
            // Expected SHA-256 of the three bytes "abc".
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", sha);
            Assert.True(Hashing.IsSha(sha));
            // Upper case, 63 characters and null are all refused, so IsSha accepts exactly 64
            // lowercase hex characters.
            Assert.False(Hashing.IsSha(sha.ToUpperInvariant()));
            Assert.False(Hashing.IsSha(sha.Substring(1)));
            Assert.False(Hashing.IsSha(null));
        }

        [Fact]
        public void Pins_only_matter_for_a_certificate_that_fails_validation()
        {
            var cert = TestServer.Certificate;
            // With no policy errors the certificate is accepted even with an empty pin list.
            Assert.True(CertificatePins.Accept(cert, SslPolicyErrors.None, new string[0]));
            // With a chain error, one matching pin anywhere in the list is enough; the
            // non-matching "x" is ignored.
            Assert.True(CertificatePins.Accept(cert, SslPolicyErrors.RemoteCertificateChainErrors, new[] { "x", TestServer.Pin }));
            // The lower-cased pin no longer matches, so pins are compared case-sensitively.
            Assert.False(CertificatePins.Accept(cert, SslPolicyErrors.RemoteCertificateChainErrors, new[] { TestServer.Pin.ToLowerInvariant() }));
        }

        [Fact]
        public void Bounded_read_limit_is_inclusive()
        {
            var none = CancellationToken.None;
            // Exactly 100 bytes with a limit of 100 are returned whole, while 101 bytes give null
            // instead of a truncated array.
            Assert.Equal(100, BoundedRead.ReadAsync(new MemoryStream(new byte[100]), 100, none).Result.Length);
            Assert.Null(BoundedRead.ReadAsync(new MemoryStream(new byte[101]), 100, none).Result);
            // An empty stream with a limit of 0 gives an empty array, not null.
            Assert.Empty(BoundedRead.ReadAsync(new MemoryStream(), 0, none).Result);
        }
    }
}
