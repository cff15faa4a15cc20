/*
 * Installs or updates a separate Redux copy of the game by rebuilding each file in a signed
 * manifest from downloaded patch pieces applied to the vanilla game files. Run wraps RunCore,
 * which checks the folders and fetches and verifies the manifest. It then finds stale targets by
 * size and SHA-256, downloads only the pieces those targets need, checks the referenced vanilla
 * files, builds into a staging folder and moves the results in. A pending marker exists from just
 * before the moves until after the state and hash cache are saved. While it exists, IsInstalled is
 * false and the next run rehashes everything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Redux.Patch;

namespace Redux.Launcher
{
    public sealed class Installer
    {
        public const string StateFile = "redux-version.json";
        /// <summary>
        /// Holds the Redux version being committed; a leftover copy means the last commit never
        /// reached its final step.
        /// </summary>
        public const string PendingFile = ".install-pending";
        /// <summary>
        /// Maps lowercased full paths to size, modify time and hash, covering both Redux and
        /// vanilla files.
        /// </summary>
        public const string CacheFile = ".hashcache.json";
        public const string StagingDir = ".staging";
        public const string VerifyMessage = "Your Interplanetary game files are modified or outdated. In Steam, right-click the game > Properties > Installed Files > Verify integrity of game files, then retry.";

        private readonly string m_vanilla, m_redux;
        private readonly IUpdateSource m_src;
        private readonly string m_publicKey;
        private readonly Action<string, double> m_status; // (text, 0..1)
        /// <summary>
        /// Stays null until RunCore calls LoadCache, so CachedHash and Remember only work after
        /// that step.
        /// </summary>
        private Dictionary<string, HashCacheEntry> m_cache;

        /// <summary>
        /// RunCore uses a manifest set here as is, with no signature check of its own;
        /// FetchManifest is where that check happens.
        /// </summary>
        public Manifest Fetched; // when set, reused so the manifest is not downloaded twice

        public Installer(string vanillaDir, string reduxDir, IUpdateSource src, string publicKeyXml, Action<string, double> status)
        {
            // Both paths are made absolute so CheckFolders and every later Path.Combine work from
            // the same full paths.
            m_vanilla = Path.GetFullPath(vanillaDir);
            m_redux = Path.GetFullPath(reduxDir);
            m_src = src;
            m_publicKey = publicKeyXml;
            // A null callback becomes a no-op, so the many m_status calls need no null checks.
            m_status = status ?? delegate { };
        }

        public static Manifest FetchManifest(IUpdateSource src, string publicKeyXml)
        {
            byte[] m = src.Get("manifest.json");
            byte[] s = src.Get("manifest.json.sig");
            // The signature is checked over the raw bytes before parsing, so bytes that fail it
            // are never deserialized.
            if (!Signing.Verify(m, s, publicKeyXml)) throw new SignatureException();
            return Manifest.FromBytes(m);
        }

        public static InstalledState ReadState(string reduxDir)
        {
            // A missing or unreadable state file yields null, which callers treat as no previous
            // install.
            string f = Path.Combine(reduxDir, StateFile);
            if (!File.Exists(f)) return null;
            try
            {
                using (var fs = File.OpenRead(f))
                    return (InstalledState)new DataContractJsonSerializer(typeof(InstalledState)).ReadObject(fs);
            }
            catch (Exception) { return null; }
        }

        public static bool IsInstalled(string reduxDir)
        {
            // All three conditions must hold: readable state, no pending marker and the Redux
            // executable present.
            InstalledState s = ReadState(reduxDir);
            return s != null
                && !File.Exists(Path.Combine(reduxDir, PendingFile))
                && File.Exists(Path.Combine(reduxDir, "Interplanetary.exe"));
        }

        // Returns an error message if either folder contains the other; null if the folders are disjoint.
        public static string CheckFolders(string vanilla, string redux)
        {
            // A trailing backslash is appended so that "C:\Game" does not count as containing
            // "C:\Game2". Separators are made backslashes first, as Mono gives full paths with '/'.
            string v = Path.GetFullPath(vanilla).Replace('/', '\\').TrimEnd('\\') + "\\";
            string r = Path.GetFullPath(redux).Replace('/', '\\').TrimEnd('\\') + "\\";
            // Example: vanilla C:\Games\IP\ and Redux C:\Games\IP\Redux\ fail because r starts
            // with v; the reverse nesting fails through the second test.
            if (r.StartsWith(v, StringComparison.OrdinalIgnoreCase)
                || v.StartsWith(r, StringComparison.OrdinalIgnoreCase))
                return "The Redux folder must be separate from the Steam game folder (not inside it, and not containing it).";
            return null;
        }

        public InstallResult Run()
        {
            var res = new InstallResult();
            // Ok is true only when RunCore returns without setting Error; exceptions of the types
            // caught below become messages, and any other type propagates to the caller.
            try { RunCore(res); res.Ok = res.Error == null; }
            catch (IOException e)
            {
                res.Error = "A file could not be read or written: " + e.Message
                          + " Close the game (vanilla and Redux) and retry.";
            }
            catch (UnauthorizedAccessException e)
            {
                res.Error = "Access denied: " + e.Message
                          + " Choose a Redux folder you can write to.";
            }
            catch (SignatureException) { res.Error = SignatureException.Text; }
            catch (System.Net.WebException e) { res.Error = "Download failed: " + e.Message; }
            catch (SerializationException e)
            {
                res.Error = "The downloaded update is damaged (" + e.Message + "). Retry later.";
            }
            catch (InvalidDataException e)
            {
                res.Error = "The downloaded update is damaged (" + e.Message + "). Retry later.";
            }
            return res;
        }

        private void RunCore(InstallResult res)
        {
            // The folder checks run before any download or disk write.
            res.Error = CheckFolders(m_vanilla, m_redux);
            if (res.Error != null) return;
            if (!File.Exists(Path.Combine(m_vanilla, "Interplanetary.exe")))
            {
                res.Error = "Interplanetary: Enhanced Edition was not found in " + m_vanilla + ".";
                return;
            }

            m_status("Checking for updates...", 0);
            Manifest man = Fetched ?? FetchManifest(m_src, m_publicKey);
            res.Manifest = man;
            // Only format 1 is understood; on any other value the method returns before anything
            // is written.
            if (man.Format != 1)
            {
                res.Error = "This Redux update needs a newer launcher. Download the latest launcher and retry.";
                return; // installed state remains as before
            }
            res.Version = man.ReduxVersion;

            // path safety: reject any ".." or absolute paths in the release before touching the disk
            foreach (var t in man.Targets) SafeRel(t.Path);
            foreach (var s in man.Sources) SafeRel(s.Path);

            // Created only after every manifest path has passed SafeRel.
            Directory.CreateDirectory(m_redux);

            InstalledState state = ReadState(m_redux);
            // The pending marker means the previous commit may have left some files moved and
            // others not.
            bool interrupted = File.Exists(Path.Combine(m_redux, PendingFile));

            // downgrade guard: never silently replace a NEWER installed redux with an older one
            if (state != null && !interrupted && Manifest.CompareVersions(man.ReduxVersion, state.ReduxVersion) < 0)
            {
                // The guard is skipped after an interrupted run so that install can still be
                // completed. Example: installed 1.2 and offered 1.1 gives a negative comparison
                // and this error.
                res.Error = "The update server offered an older Redux (" + man.ReduxVersion
                          + ") than the installed one (" + state.ReduxVersion + "); ignored.";
                return;
            }

            // After an interruption the cache starts empty, so every size match is confirmed by a
            // fresh hash.
            LoadCache(interrupted);

            // ---- pass 1: determine what is stale ----
            var stale = new List<TargetFile>();
            for (int i = 0; i < man.Targets.Count; i++)
            {
                TargetFile t = man.Targets[i];
                // Spreads this pass over 0 to 0.05; with 20 targets, i = 10 reports 0.025.
                m_status("Checking installed files...", 0.05 * i / man.Targets.Count);
                string p = Path.Combine(m_redux, t.Path);
                // The size test comes first, so a file of the wrong length is never hashed.
                if (!File.Exists(p) || new FileInfo(p).Length != t.Size || CachedHash(p) != t.Sha256)
                    stale.Add(t);
            }

            string staging = Path.Combine(m_redux, StagingDir);
            if (Directory.Exists(staging)) Directory.Delete(staging, true); // crash debris
            if (stale.Count > 0)
            {
                Directory.CreateDirectory(staging);
                // Parsed operations are keyed per target, so targets sharing a piece each get
                // their own parsed list.
                var byPiece = new Dictionary<TargetFile, IList<Op>>();
                // pieces needed by the stale targets, with their sizes ...
                var wanted = stale.Select(t => new KeyValuePair<string, long>(t.Piece, t.PieceSize)).ToList();
                // ... a piece listed with different sizes is refused rather than guessed
                foreach (var g in wanted.GroupBy(w => w.Key))
                    if (g.Select(w => w.Value).Distinct().Count() > 1)
                        throw new InvalidDataException("size of " + g.Key);
                // ---- pass 2: fetch + parse exactly the pieces we need ----
                m_status("Downloading...", 0.05);
                // Download progress spans 0.05 to 0.65; 30 of 60 MB reports 0.05 + 0.6 * 0.5 =
                // 0.35.
                var blobs = PieceDownloader.Download(m_src, wanted, (got, all) =>
                    m_status(string.Format(CultureInfo.InvariantCulture, "Downloading... {0:0.0} / {1:0.0} MB", got / 1048576.0, all / 1048576.0),
                             0.05 + 0.6 * got / all));
                res.PiecesDownloaded = blobs.Count;
                foreach (var t in stale)
                    byPiece[t] = PieceFormat.Read(new MemoryStream(blobs[t.Piece]));
                // The dictionary of downloaded blobs is dropped once every target has been parsed.
                blobs = null;

                // ---- pass 3: verify the vanilla source file once per referenced copy ----
                var srcIdx = new HashSet<int>(byPiece.Values.SelectMany(o => o.OfType<CopyOp>()).Select(c => c.Source));
                // Indices from all copy operations are gathered into a set, so each vanilla file
                // is checked once however many copies use it. Out-of-range indices are refused
                // before indexing.
                if (srcIdx.Any(s => s < 0 || s >= man.Sources.Count)) throw new InvalidDataException("bad source index");
                int k = 0;
                foreach (int si in srcIdx)
                {
                    SourceFile s = man.Sources[si];
                    // This pass covers progress 0.65 to 0.75.
                    m_status("Checking game file " + s.Path, 0.65 + 0.1 * (k++) / srcIdx.Count);
                    string sp = Path.Combine(m_vanilla, s.Path);
                    // On a mismatch the run stops before building; nothing outside the staging
                    // folder has changed yet.
                    if (!File.Exists(sp) || new FileInfo(sp).Length != s.Size || CachedHash(sp) != s.Sha256)
                    {
                        res.Error = VerifyMessage + " (" + s.Path + ")";
                        return;
                    }
                }
                // Position in this list matches the source index that copy operations carry.
                var srcPaths = man.Sources.Select(s => Path.Combine(m_vanilla, s.Path)).ToList();

                // ---- pass 4: build into staging ----
                k = 0;
                foreach (TargetFile t in stale)
                {
                    // Building covers progress 0.75 to 0.95.
                    m_status("Building " + t.Path, 0.75 + 0.2 * (k++) / stale.Count);
                    string op = Path.Combine(staging, t.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(op));
                    // FileMode.Create truncates any earlier output; the 1 MiB buffer suits large
                    // sequential writes.
                    using (var fo = new FileStream(op, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                        PieceFormat.Apply(byPiece[t], srcPaths, fo);
                    // The rebuilt file is hashed directly, not through the cache, so a bad build
                    // throws before anything is committed.
                    if (new FileInfo(op).Length != t.Size || Hashing.Sha256File(op) != t.Sha256)
                        throw new InvalidDataException("rebuilt " + t.Path + " does not match the release");
                }
            }

            // ---- pass 5: commit (per file; the pending marker makes the next run distrust the cache) ----
            m_status("Installing...", 0.95);
            // Written before any move, so a failure from here on leaves the marker for the next
            // run to see.
            File.WriteAllText(Path.Combine(m_redux, PendingFile), man.ReduxVersion);
            foreach (TargetFile t in stale)
            {
                string op = Path.Combine(m_redux, t.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(op));
                // File.Move fails when the destination exists, so the old file is deleted first.
                if (File.Exists(op)) File.Delete(op);
                File.Move(Path.Combine(staging, t.Path), op);
                // The known hash is recorded with the moved file's current size and time, so the
                // next run skips rehashing it.
                Remember(op, t.Sha256);
            }

            // Comparison ignores case, so a file that only changed case in the new release is not
            // deleted.
            var keep = new HashSet<string>(man.Targets.Select(t => t.Path), StringComparer.OrdinalIgnoreCase);
            if (state != null)
                foreach (string f in state.Files.Where(f => !keep.Contains(f)))
                {
                    // Paths from the old state file also go through SafeRel, so an edited state
                    // file cannot reach outside the Redux folder.
                    string p = Path.Combine(m_redux, SafeRel(f));
                    if (File.Exists(p)) File.Delete(p);
                }

            // The new state lists every target, including those that were already current.
            var newState = new InstalledState { ReduxVersion = man.ReduxVersion, Files = man.Targets.Select(t => t.Path).ToList() };
            using (var fs = File.Create(Path.Combine(m_redux, StateFile)))
                new DataContractJsonSerializer(typeof(InstalledState)).WriteObject(fs, newState);
            SaveCache();
            // Removing the marker is the last commit step, after the state and cache are on disk.
            File.Delete(Path.Combine(m_redux, PendingFile));
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            m_status(stale.Count == 0 ? "Redux " + man.ReduxVersion + " is up to date." : "Redux " + man.ReduxVersion + " installed.", 1);
        }

        private static string SafeRel(string rel)
        {
            // Rejects empty, rooted and drive-relative paths. "a/../b" fails on "..", "a//b" on
            // its empty segment, and "C:x" on its colon.
            if (string.IsNullOrEmpty(rel) || Path.IsPathRooted(rel)
                || rel.Split('/', '\\').Any(p => p == ".." || p == "") || rel.IndexOf(':') >= 0)
                throw new InvalidDataException("bad path in release: " + rel);
            // Forward slashes become backslashes, matching the form stored in the state file.
            return rel.Replace('/', '\\');
        }

        // ---- hash cache (rehash only when (path,size,mtime) changes) ----
        private string CachedHash(string path)
        {
            var fi = new FileInfo(path);
            // Keys are lowercased full paths, so differing case reaches the same entry.
            string k = fi.FullName.ToLowerInvariant();
            HashCacheEntry e;
            // An entry is reused only while both length and last-write ticks still match; any
            // change forces a rehash.
            if (m_cache.TryGetValue(k, out e) && e.Size == fi.Length && e.MTime == fi.LastWriteTimeUtc.Ticks)
                return e.Sha256;
            string h = Hashing.Sha256File(path);
            // A fresh hash replaces the stale entry, which SaveCache writes back at the end of a
            // successful run.
            m_cache[k] = new HashCacheEntry { Path = k, Size = fi.Length, MTime = fi.LastWriteTimeUtc.Ticks, Sha256 = h };
            return h;
        }

        private void Remember(string path, string sha)
        {
            var fi = new FileInfo(path);
            string k = fi.FullName.ToLowerInvariant();
            // Size and time are read after the move, so they describe the file as it now lies in
            // the Redux folder.
            m_cache[k] = new HashCacheEntry { Path = k, Size = fi.Length, MTime = fi.LastWriteTimeUtc.Ticks, Sha256 = sha };
        }

        private void LoadCache(bool distrust)
        {
            // The cache is always replaced with a new empty map, so a second Run starts clean.
            m_cache = new Dictionary<string, HashCacheEntry>();
            string f = Path.Combine(m_redux, CacheFile);
            if (distrust || !File.Exists(f)) return; // after a crash, rehash everything once
            try
            {
                using (var fs = File.OpenRead(f))
                    foreach (HashCacheEntry e in (List<HashCacheEntry>)
                             new DataContractJsonSerializer(typeof(List<HashCacheEntry>)).ReadObject(fs))
                        m_cache[e.Path] = e;
            }
            catch (Exception) { m_cache.Clear(); }
        }

        private void SaveCache()
        {
            // All entries are written, so vanilla file hashes also carry over to the next run.
            using (var fs = File.Create(Path.Combine(m_redux, CacheFile)))
                new DataContractJsonSerializer(typeof(List<HashCacheEntry>)).WriteObject(fs, m_cache.Values.ToList());
        }
    }
}
