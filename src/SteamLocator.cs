/*
 * Finds the game folder without asking the player. It reads the Steam install path from the
 * current user's registry, adds any extra library folders listed in `libraryfolders.vdf`, and
 * scans the libraries in order. In each library it reads the game's app manifest to get
 * `installdir`. The first library whose `common\<installdir>` folder contains `Interplanetary.exe`
 * is returned; if none does, the result is null. The parsers are regex functions over text,
 * separate from the registry and file access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Redux.Launcher
{
    /// <summary>
    /// Finding Interplanetary: Enhanced Edition without asking. Real registry on
    /// Windows; the parsers are plain functions so the tests can run anywhere.
    /// </summary>
    public static class SteamLocator
    {
        /// <summary>
        /// The id selects the manifest file `appmanifest_&lt;id&gt;.acf` in each library.
        /// </summary>
        public const string AppId = "650220";

        public static string FindVanilla()
        {
            string steam = null;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                    steam = key == null ? null : key.GetValue("SteamPath") as string;
            }
            catch (Exception) { }
            if (string.IsNullOrEmpty(steam)) return null;

            // Forward slashes in the registry value are turned into backslashes before any paths
            // are combined.
            steam = steam.Replace('/', '\\');
            var libraries = new List<string> { steam };
            string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                foreach (string lib in ParseLibraryFolders(File.ReadAllText(vdf)))
                {
                    // Duplicates are compared ignoring case and trailing backslashes, so a library
                    // that repeats the main Steam folder is not scanned twice.
                    if (!libraries.Exists(x => string.Equals(x.TrimEnd('\\'), lib.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                        libraries.Add(lib);
                }
            }
            foreach (string lib in libraries)
            {
                string manifest = Path.Combine(lib, "steamapps", "appmanifest_" + AppId + ".acf");
                if (!File.Exists(manifest)) continue;
                string installDir = ParseInstallDir(File.ReadAllText(manifest));
                if (installDir == null) continue;
                string vanilla = Path.Combine(lib, "steamapps", "common", installDir);
                if (File.Exists(Path.Combine(vanilla, "Interplanetary.exe"))) return vanilla;
            }
            return null;
        }

        /// <summary>Every library path named in a libraryfolders.vdf.</summary>
        public static List<string> ParseLibraryFolders(string vdfText)
        {
            var found = new List<string>();
            // The pattern matches both "path" keys and numeric keys; for example, "1"  "D:\\Games"
            // yields D:\Games.
            foreach (Match m in Regex.Matches(vdfText, "\"(?:path|\\d+)\"\\s+\"([^\"]+)\""))
            {
                string p = Unescape(m.Groups[1].Value);
                // Only drive paths (containing ':') or UNC paths are kept; any other matched
                // values are dropped.
                if (p.Contains(":") || p.StartsWith(@"\\")) found.Add(p);
            }
            return found;
        }

        public static string ParseInstallDir(string acfText)
        {
            Match m = Regex.Match(acfText, "\"installdir\"\\s+\"([^\"]+)\"");
            return m.Success ? Unescape(m.Groups[1].Value) : null;
        }

        private static string Unescape(string s)
        {
            // Only doubled backslashes are collapsed; other escape sequences are left unchanged.
            return s.Replace(@"\\", @"\");
        }
    }
}
