/*
 * Keeps the launcher's folders, install id and stats choice in a key=value text file under local
 * application data, or in `FilePathOverride` when that is set. `Load` starts from defaults,
 * applies the keys it knows and ignores everything else, including read errors. `Save` always
 * writes both folders, but writes the id only when it is non-empty and the stats line only when
 * stats are off.
 */
using System;
using System.IO;

namespace Redux.Launcher
{
    public sealed class Settings
    {
        public string Vanilla;
        public string Redux;
        public string InstallId;       // anonymous statistics id; null until first run
        public bool AnonymousStats = true;
        public static string FilePathOverride; // tests point settings at a throwaway file

        private static string FilePath
        {
            get
            {
                return FilePathOverride ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "InterplanetaryRedux", "launcher.cfg");
            }
        }

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        // Lines with no '=', or with '=' first, are skipped; the value is
                        // everything after the first '=', so values may themselves contain '='.
                        if (eq <= 0) continue;
                        string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                        if (k == "vanilla") s.Vanilla = v;
                        if (k == "redux") s.Redux = v;
                        if (k == "id") s.InstallId = v;
                        // Any value other than "off" (ignoring case and surrounding spaces) leaves
                        // stats on.
                        if (k == "anonymous-stats") s.AnonymousStats = !v.Trim().Equals("off", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch (Exception) { /* settings are best effort */ }
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // A null folder is saved as "vanilla=", which `Load` reads back as an empty string
                // rather than null.
                var lines = new System.Collections.Generic.List<string> { "vanilla=" + Vanilla, "redux=" + Redux };
                if (!string.IsNullOrEmpty(InstallId)) lines.Add("id=" + InstallId);
                if (!AnonymousStats) lines.Add("anonymous-stats=off");
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception) { }
        }
    }
}
