/*
 * Exercises the launcher's update rules against a local test server and temporary folders. It
 * covers the piece downloader retrying a transient error and stopping at a missing piece, and the
 * installer refusing an older release, a newer format or an escaping path. It also covers the hash
 * cache being distrusted after an interrupted install, the self-update's hash check and backup,
 * and how the settings file is parsed and rewritten. The installer tests share one helper that
 * installs 1.1.0 first, then hands the test a manifest fetcher and an install function bound to
 * the same server and folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Redux.Patch;
using Xunit;

namespace Redux.Launcher.Tests
{
    /// <summary>The rules the update jobs rest on, through the launcher's own classes.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Throws a WebException on the first Get only, then returns three zero bytes, counting
        /// every call; ranged reads are not supported.
        /// </summary>
        sealed class Flaky : IUpdateSource
        {
            public int Calls;
            public byte[] Get(string name) { if (Calls++ == 0) throw new WebException("connection reset"); return new byte[3]; }
            public byte[] GetRange(string name, long offset, int count) { throw new NotSupportedException(); }
        }

        [Fact]
        public void DownloaderRetriesATransientFailureAndStopsAtAHardOne()
        {
            // A near-zero retry delay keeps the test fast; the field is static, so the value stays
            // set for the rest of the process.
            PieceDownloader.RetryDelayMs = 1;
            var flaky = new Flaky();
            // One piece named p of size 3: the first call throws, the retry returns the 3 bytes,
            // so Calls ends at 2.
            Assert.Equal(3, PieceDownloader.Download(flaky, new[] { new KeyValuePair<string, long>("p", 3) }, null)["p"].Length);
            Assert.Equal(2, flaky.Calls);
            var log = new StringWriter();
            using (var server = Kit.Serve(Kit.Sample(), "1.0.0", log))
            {
                var missing = new[] { new KeyValuePair<string, long>("pieces/none", 10) };
                // A piece the server does not have is a hard failure, thrown to the caller.
                Assert.Throws<WebException>(() => PieceDownloader.Download(HttpSource.For(server.Url, "test"), missing, null));
                // Exactly one logged request for the missing piece shows it was not retried.
                Assert.Single(log.ToString().Split('\n'), l => l.Contains("/pieces/none"));
            }
        }

        /// <summary>Installs the sample's 1.1.0 in-process and hands on the installer's entry points.</summary>
        static void Installed(Action<string, string, Func<Manifest>, Func<Manifest, InstallResult>> test)
        {
            string sample = Kit.Sample(), game = Path.Combine(sample, "game"), redux = Path.Combine(sample, "redux");
            using (var server = Kit.Serve(sample, "1.1.0"))
            {
                IUpdateSource src = HttpSource.For(server.Url, "test");
                Func<Manifest> fetch = () => Installer.FetchManifest(src, Session.PublicKey());
                // Each call builds a new Installer on the same folders and source with the
                // manifest already set, so a test can alter a fetched manifest before running it.
                Func<Manifest, InstallResult> install = m => new Installer(game, redux, src, Session.PublicKey(), null) { Fetched = m }.Run();
                // The first install must succeed, so every test starts from an installed 1.1.0.
                Assert.True(install(fetch()).Ok);
                test(sample, redux, fetch, install);
            }
        }

        [Fact]
        public void InstallerRefusesOlderReleasesUnknownFormatsAndUnsafePaths()
        {
            Installed((sample, redux, fetch, install) =>
            {
                // Taken before the refused runs, to prove they leave the Redux folder as it was.
                string before = Kit.Snapshot(redux);
                // Three separate fetches give three independent manifests, each altered in one way
                // below.
                Manifest older = fetch(), format = fetch(), escape = fetch();
                older.ReduxVersion = "1.0.9";
                Assert.Contains("offered an older Redux (1.0.9)", install(older).Error);
                format.Format = 2;
                Assert.Contains("needs a newer launcher", install(format).Error);
                // A target path that climbs out of the Redux folder is reported as damage, and no
                // file may appear in the sample folder above it.
                escape.Targets[0].Path = "../escape.txt";
                Assert.Contains("damaged (bad path in release: ../escape.txt)", install(escape).Error);
                Assert.Equal(before, Kit.Snapshot(redux));
                Assert.False(File.Exists(Path.Combine(sample, "escape.txt")));
            });
        }

        [Fact]
        public void InterruptedInstallIsRedoneWithTheCacheDistrusted()
        {
            Installed((sample, redux, fetch, install) =>
            {
                string f = Path.Combine(redux, "Data", "redux.txt");
                // A time the file system keeps exactly, taken into the hash cache by a run.
                var written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(f, written);
                // Nothing is downloaded while the file is intact.
                Assert.Equal(0, install(fetch()).PiecesDownloaded);
                byte[] good = File.ReadAllBytes(f), bad = (byte[])good.Clone();
                bad[0] ^= 1;
                // One flipped bit corrupts the file without changing its size, and the old write
                // time is then put back.
                File.WriteAllBytes(f, bad);
                File.SetLastWriteTimeUtc(f, written);
                // The hash cache still vouches for the file, as size and time are unchanged ...
                Assert.Equal(0, install(fetch()).PiecesDownloaded);
                Assert.Equal(bad, File.ReadAllBytes(f));
                // ... until the pending marker of an interrupted install makes the installer look again.
                File.WriteAllText(Path.Combine(redux, Installer.PendingFile), "1.1.0");
                // The file is now checked again, found wrong and rebuilt from its one piece, and
                // the marker is removed once the install completes.
                Assert.Equal(1, install(fetch()).PiecesDownloaded);
                Assert.Equal(good, File.ReadAllBytes(f));
                Assert.False(File.Exists(Path.Combine(redux, Installer.PendingFile)));
            });
        }

        [Fact]
        public void SelfUpdateChecksTheHashAndKeepsTheOldExe()
        {
            string exe = Path.Combine(Kit.Temp(), "Redux.Launcher.exe");
            File.WriteAllText(exe, "old");
            byte[] fresh = Encoding.ASCII.GetBytes("new");
            // A hash that does not match the new bytes makes Install return false and leaves the
            // exe as it was.
            Assert.False(SelfUpdate.Install(fresh, Hashing.Sha256(new byte[1]), exe));
            Assert.Equal("old", File.ReadAllText(exe));
            Assert.True(SelfUpdate.Install(fresh, Hashing.Sha256(fresh), exe));
            Assert.Equal("new", File.ReadAllText(exe));
            // On success the previous exe is kept beside the new one, with .old appended to its
            // name.
            Assert.Equal("old", File.ReadAllText(exe + ".old"));
        }

        [Fact]
        public void SettingsLoadAndSaveRules()
        {
            string file = Path.Combine(Kit.Temp(), "launcher.cfg");
            Settings.FilePathOverride = file;
            // Only the first = splits key from value, so a path containing = survives; a line with
            // no = and one with an empty key are dropped, and " Off ", with spaces and a capital,
            // still turns statistics off.
            File.WriteAllLines(file, new[] { "vanilla=/games/a=b", "no separator", "=x", "anonymous-stats= Off " });
            Settings s = Settings.Load();
            Assert.Equal("/games/a=b", s.Vanilla);
            Assert.False(s.AnonymousStats);
            s.Save();
            // Save writes the known keys in a fixed order, redux empty when unset and the flag in
            // lower case, and the dropped lines do not come back.
            Assert.Equal(new[] { "vanilla=/games/a=b", "redux=", "anonymous-stats=off" }, File.ReadAllLines(file));
            // An empty redux line loads back as the empty string.
            Assert.Equal("", Settings.Load().Redux);
        }
    }
}
