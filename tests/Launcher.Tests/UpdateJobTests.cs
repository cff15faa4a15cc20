/*
 * Runs the launcher executable as a separate process under a temporary home, pointed at the sample
 * game and a local test server. Each update job is checked by the exit code, the printed output,
 * the server's request log and the files left in the Redux and config folders. The tests cover a
 * first install with a large piece fetched in ranges, an update that downloads only changed files
 * and then stays idle, and offline play. They also cover refusing a manifest signed with another
 * key and a changed game file, the launcher replacing itself, and the user agent's id following
 * the statistics setting.
 */
using System;
using System.IO;
using System.Linq;
using Redux.Patch;
using Xunit;

namespace Redux.Launcher.Tests
{
    /// <summary>The update jobs, each run the way a player runs the launcher, against the stand-in server.</summary>
    public class UpdateJobTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so these initialisers give every test fresh
        /// values from Kit.Temp and Kit.Sample.
        /// </summary>
        readonly string m_home = Kit.Temp(), m_sample = Kit.Sample();
        string Game { get { return Path.Combine(m_sample, "game"); } }
        /// <summary>
        /// The folder the launcher installs into, beside the game in the sample folder.
        /// </summary>
        string Redux { get { return Path.Combine(m_sample, "Interplanetary Redux"); } }
        /// <summary>
        /// Where the launcher keeps its settings and cached notes under the temporary home.
        /// </summary>
        string Config(string name) { return Path.Combine(m_home, ".local", "share", "InterplanetaryRedux", name); }

        Tuple<int, string> Run(string url, params string[] more)
        {
            // Every run names the game folder and the server explicitly, then appends any extra
            // flags.
            return Kit.Run(Kit.Exe, m_home, new[] { "--vanilla", Game, "--update-url", url }.Concat(more).ToArray());
        }

        static int Requests(StringWriter log, string what)
        {
            // Counts the lines of the server log that contain the text, one line per request.
            return log.ToString().Split('\n').Count(l => l.Contains(what));
        }

        /// <summary>Installs the sample's 1.0.0; a copy of its edition, to change for the next release.</summary>
        string InstallThenCopyEdition()
        {
            // A 1.0.0 install that exits with code 0 is the starting point.
            using (var server = Kit.Serve(m_sample, "1.0.0"))
                Assert.Equal(0, Run(server.Url, "--no-launch").Item1);
            string edition2 = Path.Combine(m_sample, "edition2");
            Kit.CopyDir(Path.Combine(m_sample, "edition"), edition2);
            return edition2;
        }

        [Fact]
        public void FirstInstallBuildsTheEditionAndStartsTheGame()
        {
            // 5 << 20 is 5,242,880 bytes of random data, with a fixed seed so the content is the
            // same on every run.
            var big = new byte[5 << 20];
            new Random(1).NextBytes(big);
            string edition = Path.Combine(m_sample, "edition");
            File.WriteAllBytes(Path.Combine(edition, "Data", "music.bin"), big);
            var log = new StringWriter();
            using (var server = Kit.Serve(m_sample, "1.0.0", log))
            {
                var r = Run(server.Url);
                Assert.Equal(0, r.Item1);
                // The leading newline pins the OK message to the start of a line, with the status
                // summary on the next line.
                Assert.Contains("\nOK: Redux 1.0.0 is installed (6 file(s) downloaded).\ncanplay=True restarting=False installed=1.0.0", r.Item2);
            }
            // A piece over 2 MiB comes in ranges.
            Assert.Equal(3, Requests(log, "range=bytes="));
            // The relative paths of every edition file, sorted, compared byte for byte with the
            // Redux folder and against the installer's recorded file list.
            var files = Directory.GetFiles(edition, "*", SearchOption.AllDirectories).Select(f => f.Substring(edition.Length + 1)).OrderBy(f => f).ToList();
            foreach (string f in files)
                Assert.Equal(File.ReadAllBytes(Path.Combine(edition, f)), File.ReadAllBytes(Path.Combine(Redux, f)));
            // The installer's state lists exactly the edition's files.
            Assert.Equal(files, Installer.ReadState(Redux).Files.OrderBy(f => f));
            // The notes of the installed release are cached in the config folder.
            Assert.Equal(new[] { "1.0.0" }, ReleaseNotes.FromJson(File.ReadAllBytes(Config("release-notes.json"))).Select(n => n.Version));
            // Without --no-launch the game is started, and the test waits for the file it writes
            // when it starts.
            Kit.Until(() => File.Exists(Path.Combine(Redux, "started.txt")), "the game to start");
        }

        [Fact]
        public void UpdateDownloadsOnlyWhatChangedThenIsUpToDate()
        {
            string edition2 = InstallThenCopyEdition();
            // The next release changes one file and drops another.
            File.AppendAllText(Path.Combine(edition2, "readme.txt"), "Updated for 1.1.0.\n");
            File.Delete(Path.Combine(edition2, "Data", "redux.txt"));
            var log = new StringWriter();
            using (var server = Kit.Serve(m_sample, "1.1.0", log, edition: "edition2"))
            {
                // Only the changed readme is downloaded, and the dropped file is deleted from the
                // Redux folder.
                Assert.Contains("OK: Redux 1.1.0 is installed (1 file(s) downloaded).", Run(server.Url, "--no-launch").Item2);
                Assert.Equal(File.ReadAllText(Path.Combine(edition2, "readme.txt")), File.ReadAllText(Path.Combine(Redux, "readme.txt")));
                Assert.False(File.Exists(Path.Combine(Redux, "Data", "redux.txt")));
                int pieces = Requests(log, "/pieces/");
                // A second run against the same release requests no further pieces.
                Assert.Contains("OK: Redux 1.1.0 is up to date.", Run(server.Url, "--no-launch").Item2);
                Assert.Equal(pieces, Requests(log, "/pieces/"));
            }
        }

        [Fact]
        public void OfflinePlaysTheInstalledEditionElseFails()
        {
            string url;
            using (var server = Kit.Serve(m_sample, "1.0.0"))
            {
                url = server.Url;
                Assert.Equal(0, Run(url, "--no-launch").Item1);
            }
            // The server is disposed, so this run cannot reach it and falls back to the installed
            // 1.0.0 with exit code 0.
            var r = Run(url, "--no-launch");
            Assert.Equal(0, r.Item1);
            Assert.Contains(" Playing the installed Redux 1.0.0.", r.Item2);
            Directory.Delete(Redux, true);
            // With nothing installed and no server, the run exits with code 1.
            r = Run(url, "--no-launch");
            Assert.Equal(1, r.Item1);
            Assert.Contains(" Redux is not installed yet.", r.Item2);
        }

        [Fact]
        public void ManifestSignedWithAnotherKeyChangesNothing()
        {
            string other;
            using (var rsa = System.Security.Cryptography.RSA.Create()) other = rsa.ToXmlString(true);
            // The server signs with a freshly generated key the launcher does not know.
            using (var server = Kit.Serve(m_sample, "1.0.0", key: other))
            {
                var r = Run(server.Url, "--no-launch");
                Assert.Equal(1, r.Item1);
                Assert.Contains("ERROR: " + SignatureException.Text, r.Item2);
            }
            // The refusal comes before anything is written: no Redux folder and no cached notes.
            Assert.False(Directory.Exists(Redux));
            Assert.False(File.Exists(Config("release-notes.json")));
        }

        [Fact]
        public void ChangedGameFileAsksToVerifyIntegrity()
        {
            string edition2 = InstallThenCopyEdition();
            // The new release changes ships.txt.
            File.AppendAllText(Path.Combine(edition2, "Data", "ships.txt"), "Tug, 60, 5, 0\n");
            using (var server = Kit.Serve(m_sample, "1.1.0", edition: "edition2"))
            {
                // The player's copy of the same game file is changed after the install, so the run
                // stops with the verify message naming that file and leaves Redux untouched.
                File.AppendAllText(Path.Combine(Game, "Data", "ships.txt"), "Modded, 1, 1, 1\n");
                string before = Kit.Snapshot(Redux);
                var r = Run(server.Url, "--no-launch");
                Assert.Equal(1, r.Item1);
                Assert.Contains(Installer.VerifyMessage + " (Data/ships.txt)", r.Item2);
                Assert.Equal(before, Kit.Snapshot(Redux));
            }
        }

        [Fact]
        public void LauncherReplacesItselfAndTheNewOneInstalls()
        {
            string exe = Path.Combine(Kit.Temp(), "Redux.Launcher.exe");
            // A copy of the launcher in a temporary folder, so it can be replaced without touching
            // the built one.
            File.Copy(Kit.Exe, exe);
            string newer = Path.Combine(Kit.Here, "newer", "Redux.Launcher.exe");
            // The server offers a newer launcher build at version 9.0.0.
            using (var server = Kit.Serve(m_sample, "1.0.0", launcher: newer, launcherVersion: "9.0.0"))
            {
                // A disk that fills up while the new launcher is written leaves the old one in place.
                Assert.NotEqual(0, Kit.Run(40, exe, m_home, "--no-launch", "--vanilla", Game, "--update-url", server.Url).Item1);
                // After the failed write the exe is byte for byte the old one, and no .old backup
                // is left behind.
                Assert.Equal(File.ReadAllBytes(Kit.Exe), File.ReadAllBytes(exe));
                Assert.False(File.Exists(exe + ".old"));
                // A normal run then replaces the exe with the newer build and exits with code 0.
                Assert.Equal(0, Kit.Run(exe, m_home, "--no-launch", "--vanilla", Game, "--update-url", server.Url).Item1);
                Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes(exe));
                // The restarted launcher, started with "--install", finishes the job and removes the .old.
                Kit.Until(() => Installer.IsInstalled(Redux) && !File.Exists(exe + ".old"), "the restarted launcher");
                // The restarted launcher's output is checked in run.log under the home folder.
                Kit.Until(() => File.ReadAllText(Path.Combine(m_home, "run.log")).Contains("canplay=True restarting=False installed=1.0.0"), "its log");
            }
        }

        [Fact]
        public void UserAgentCarriesTheIdOnlyWithStatisticsOn()
        {
            // The config holds only an id, so statistics are at their default, and the id is sent.
            string id = UsageInfo.NewId();
            Directory.CreateDirectory(Path.GetDirectoryName(Config("launcher.cfg")));
            File.WriteAllText(Config("launcher.cfg"), "id=" + id + "\n");
            var log = new StringWriter();
            using (var server = Kit.Serve(m_sample, "1.0.0", log))
            {
                Run(server.Url, "--no-launch");
                // The user agent carries the launcher version, the id, redux=none while nothing is
                // installed, and headless.
                Assert.Contains(" ua=InterplanetaryRedux-Launcher/1.0.0 (id=" + id + "; redux=none; headless)", log.ToString());
                File.WriteAllText(Config("launcher.cfg"), "anonymous-stats=off\n");
                Run(server.Url, "--no-launch");
                // With statistics off, the user agent is the bare product name and the stored id
                // is dropped from the config.
                Assert.EndsWith(" ua=InterplanetaryRedux-Launcher", log.ToString().Trim());
                Assert.DoesNotContain("id=", File.ReadAllText(Config("launcher.cfg")));
            }
        }
    }
}
