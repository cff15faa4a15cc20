using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Redux.Patch;

namespace Redux.Launcher
{
    /// <summary>
    /// The launcher replacing itself, Windows-style: a running exe cannot delete
    /// itself but can be renamed, so the old file steps aside as .old.
    /// </summary>
    public static class SelfUpdate
    {
        public static Version Current
        {
            get { return typeof(SelfUpdate).Assembly.GetName().Version; }
        }

        /// <summary>
        /// Null, empty or unparseable versions never trigger an update.
        /// </summary>
        public static bool NeedsUpdate(Version current, string latest)
        {
            Version v;
            return !string.IsNullOrEmpty(latest) && Version.TryParse(latest, out v) && v > current;
        }

        /// <summary>Verifies the download, installs it over the running exe,
        /// keeping the old binary as .old. Returns false (file untouched) when
        /// the download does not match the signed manifest.</summary>
        public static bool Install(byte[] newExe, string expectedSha256, string exePath)
        {
            // The hash is checked before anything on disk is touched, so a bad download leaves the
            // running exe in place.
            if (newExe == null || !Hashing.Sha256(newExe).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string old = exePath + ".old";
            // File.Move fails if the target exists, so a leftover ".old" is removed first.
            if (File.Exists(old))
            {
                File.Delete(old);
            }
            // Renaming works while the exe is running; writing over it in place would not.
            File.Move(exePath, old);
            try
            {
                File.WriteAllBytes(exePath, newExe);
            }
            catch (Exception)
            {
                // Removes what was written and restores the original name, so a failed write
                // leaves neither a truncated launcher nor none; the write's own error is rethrown.
                File.Delete(exePath);
                File.Move(old, exePath); // put the old one back
                throw;
            }
            return true;
        }

        public static void Restart(string exePath, string[] args)
        {
            // Every argument is quoted and inner quotes are dropped, so paths with spaces survive;
            // an argument ending in a backslash can still break the quoting.
            string a = string.Join(" ", args.Select(x => "\"" + x.Replace("\"", "") + "\"").ToArray());
            Process.Start(new ProcessStartInfo(exePath, a) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exePath) });
        }

        public static void CleanupOld(string exePath)
        {
            // Failures are ignored because the ".old" can stay locked briefly; a later run tries
            // again.
            try
            {
                string old = exePath + ".old";
                if (File.Exists(old)) File.Delete(old);
            }
            catch (Exception) { }
        }
    }

    /// <summary>What one pass of the launcher accomplished. Headless runs (used
    /// by scripted tests) return this and exit; the main form wraps it.</summary>
    public sealed class SessionResult
    {
        public bool CanPlay;          // an installed Redux can be started
        public bool Restarting;       // the launcher is being replaced by a newer build
        /// <summary>Settings pointed at a non-Redux Steam game; the folder
        /// picker can name the real one.</summary>
        public bool NeedVanilla;
        public bool NeedConfirm;      // a first install needs the player's say-so
        public long DownloadBytes;    // for the confirmation message
        public long DiskBytes;
        public string Message;
        public bool IsError;
        public bool ManifestRead;     // the update server answered: the notes are current
        public System.Collections.Generic.List<ReleaseNote> Notes; // newest first; null when unavailable
    }

    public sealed class Session
    {
        public const string DefaultUpdateUrl = "https://updates.example:10000/";

        public string Vanilla;
        public string Redux;
        public string UpdateUrl;
        public string ExePath;
        public bool Confirmed;
        public string PublicKeyXml;
        public string InstallId;
        public bool Headless;

        /// <summary>The Redux version already on disk when this launcher instance first
        /// looked — lets the first screen name the pending update ("1.4.1 → 1.4.2")
        /// instead of only announcing "checking" and then having to be told a version it
        /// was about to overwrite. MainForm reads it once.</summary>
        public string VersionBeforeUpdate;

        /// <summary>
        /// Set on the first Run so that VersionBeforeUpdate keeps the pre-update version across
        /// repeated Run calls.
        /// </summary>
        private bool m_versionSeen;

        /// <summary>Where the notes the server sends get remembered, so
        /// "what's new" can show them when the server is unreachable.</summary>
        public string NotesCachePath = DefaultNotesCachePath;

        public static string DefaultNotesCachePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "InterplanetaryRedux", "release-notes.json");
            }
        }

        /// <summary>The last patch notes the server delivered.</summary>
        public static System.Collections.Generic.List<ReleaseNote> CachedNotes(string path)
        {
            // A missing or unreadable cache gives null, the same as "no notes".
            try
            {
                return File.Exists(path) ? ReleaseNotes.FromJson(File.ReadAllBytes(path)) : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Best effort: a failure to write the cache never affects the update.
        /// </summary>
        private void CacheNotes(System.Collections.Generic.List<ReleaseNote> notes)
        {
            if (notes == null || NotesCachePath == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(NotesCachePath));
                File.WriteAllBytes(NotesCachePath, ReleaseNotes.ToJson(notes));
            }
            catch (Exception) { }
        }

        public static string PublicKey()
        {
            using (Stream s = typeof(Session).Assembly.GetManifestResourceStream("redux-release-public.xml"))
            using (StreamReader r = new StreamReader(s))
            {
                return r.ReadToEnd();
            }
        }

        public static string DefaultReduxFolder(string vanilla)
        {
            // The Redux folder sits beside the Steam game folder; TrimEnd keeps a trailing
            // backslash from making GetDirectoryName return the game folder itself. For example,
            // "...\common\Interplanetary\" gives "...\common\Interplanetary Redux".
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(vanilla).TrimEnd('\\')),
                                "Interplanetary Redux");
        }

        public string[] Args = new string[0];

        /// <summary>The actual session, reusable by the main form and by headless runs.
        /// Find Interplanetary: Enhanced Edition and check for updates.</summary>
        public SessionResult Run()
        {
            var r = new SessionResult();

            if (string.IsNullOrEmpty(Vanilla))
            {
                Status("Looking for Interplanetary: Enhanced Edition in Steam...", 0);
                Vanilla = SteamLocator.FindVanilla();
            }
            // An explicit Vanilla path is checked too, so a folder that does not contain
            // Interplanetary.exe is reported the same as one that was not found.
            if (string.IsNullOrEmpty(Vanilla) || !File.Exists(Path.Combine(Vanilla, "Interplanetary.exe")))
            {
                r.NeedVanilla = true;
                r.IsError = true;
                r.Message = "Interplanetary: Enhanced Edition was not found. Install it with Steam, or choose its folder.";
                return r;
            }
            if (string.IsNullOrEmpty(Redux))
            {
                Redux = DefaultReduxFolder(Vanilla);
            }
            string folderProblem = Installer.CheckFolders(Vanilla, Redux);
            if (folderProblem != null) return Fail(r, folderProblem);

            // Read before any download so the final message can tell "up to date" from a real
            // update.
            string beforeUpdate = InstalledVersion();
            if (!m_versionSeen)
            {
                m_versionSeen = true;
                VersionBeforeUpdate = beforeUpdate;
            }

            if (string.IsNullOrEmpty(UpdateUrl))
            {
                return Offline(r, "No update server is configured.");
            }

            IUpdateSource source = HttpSource.For(UpdateUrl,
                UsageInfo.UserAgent(SelfUpdate.Current, InstallId, beforeUpdate, Headless));
            // A key set on the session takes precedence over the key embedded in the assembly.
            string keyXml = PublicKeyXml ?? PublicKey();

            Manifest manifest;
            try
            {
                Status("Checking for updates...", 0);
                manifest = Installer.FetchManifest(source, keyXml);
            }
            catch (System.Net.WebException e)
            {
                return Offline(r, "Could not reach the update server (" + e.Message + ").");
            }
            catch (IOException e)
            {
                return Offline(r, "Could not read the update source (" + e.Message + ").");
            }
            catch (SignatureException)
            {
                // A signature failure is handled like being offline: the installed Redux may still
                // be played, but nothing from the server is used.
                return Offline(r, SignatureException.Text);
            }
            catch (Exception e)
            {
                return Offline(r, "The update information is damaged (" + e.Message + ").");
            }
            r.ManifestRead = true;
            r.Notes = manifest.Changelog;
            // Notes are cached only after the signature check has passed.
            CacheNotes(manifest.Changelog);

            // A first install stops here for consent; updates to an existing install do not ask.
            if (!Confirmed && !Installer.IsInstalled(Redux))
            {
                r.NeedConfirm = true;
                // Pieces are counted once each, since several targets can share a piece. 1 MiB is
                // added as a rough size for a pending launcher download.
                r.DownloadBytes = manifest.Targets.GroupBy(t => t.Piece)
                    .Sum(g => g.First().PieceSize) +
                    (SelfUpdate.NeedsUpdate(SelfUpdate.Current, manifest.LauncherVersion) ? 1L << 20 : 0);
                r.DiskBytes = manifest.Targets.Sum(t => t.Size);
                r.Message = "Redux " + manifest.ReduxVersion + " will be installed into the Redux folder below: " +
                            Mb(r.DownloadBytes) + " to download, " + Mb(r.DiskBytes) +
                            " on disk. Your Steam game stays as it is. Press Install to start.";
                return r;
            }

            // The launcher updates itself first, then restarts as the new one.
            if (SelfUpdate.NeedsUpdate(SelfUpdate.Current, manifest.LauncherVersion) &&
                !string.IsNullOrEmpty(manifest.LauncherFile) && ExePath != null)
            {
                Status("Updating the launcher to " + manifest.LauncherVersion + "...", 0);
                byte[] fresh;
                try
                {
                    fresh = source.Get(manifest.LauncherFile);
                }
                catch (Exception e)
                {
                    return Fail(r, "Could not download the new launcher (" + e.Message + ").");
                }
                if (!SelfUpdate.Install(fresh, manifest.LauncherSha256, ExePath))
                {
                    return Fail(r, "The downloaded launcher does not match the signed release; it was rejected.");
                }
                // Adds "--install" when this run was confirmed, so the restarted launcher does not
                // ask again.
                SelfUpdate.Restart(ExePath, Confirmed && !Args.Contains("--install")
                    ? Args.Concat(new[] { "--install" }).ToArray() : Args);
                r.Restarting = true;
                return r;
            }

            // The manifest already fetched and verified is passed in so the Installer does not
            // fetch it again.
            InstallResult result = new Installer(Vanilla, Redux, source, keyXml, Status) { Fetched = manifest }.Run();
            r.CanPlay = Installer.IsInstalled(Redux);
            if (!result.Ok)
            {
                r.IsError = true;
                r.Message = result.Error + (r.CanPlay ? "\nYou can still play the installed Redux " + InstalledVersion() + "." : "");
                return r;
            }
            // A message of "up to date" needs both no downloads and an unchanged version.
            r.Message = result.PiecesDownloaded == 0 && beforeUpdate == result.Version
                ? "Redux " + result.Version + " is up to date."
                : "Redux " + result.Version + " is installed (" + result.PiecesDownloaded + " file(s) downloaded).";
            return r;
        }

        public string InstalledVersion()
        {
            InstalledState s = Redux == null ? null : Installer.ReadState(Redux);
            return s == null ? null : s.ReduxVersion;
        }

        public void Launch()
        {
            Process.Start(new ProcessStartInfo(Path.Combine(Redux, "Interplanetary.exe")) { WorkingDirectory = Redux, UseShellExecute = false });
        }

        public static string Mb(long bytes)
        {
            double mb = bytes / 1048576.0;
            // Below 10 MiB one decimal is shown: 5,767,168 bytes gives "5.5 MB", 52,428,800 gives
            // "50 MB".
            return mb.ToString(bytes < 10L << 20 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        }

        private SessionResult Offline(SessionResult r, string why)
        {
            r.CanPlay = Installer.IsInstalled(Redux);
            // Offline counts as an error only when there is nothing installed to play.
            r.IsError = !r.CanPlay;
            r.Message = why + (r.CanPlay
                ? " Playing the installed Redux " + InstalledVersion() + "."
                : " Redux is not installed yet.");
            return r;
        }

        private SessionResult Fail(SessionResult r, string msg)
        {
            // Play is offered only if the folders still pass the check and an install exists.
            r.CanPlay = Redux != null && Installer.CheckFolders(Vanilla, Redux) == null && Installer.IsInstalled(Redux);
            r.IsError = true;
            r.Message = msg;
            return r;
        }

        public Action<string, double> Status = delegate { };
    }
}
