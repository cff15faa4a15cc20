/*
 * Checks how the launcher finds the game through Steam. It parses the library list in both its
 * newer nested form and its older flat form, and reads the install folder from an app manifest. A
 * full headless run then finds the game only through a Steam folder tree and a Mono registry value
 * built under a temporary home. The run fails when the app manifest names a folder that is
 * missing.
 */
using System.IO;
using Xunit;

namespace Redux.Launcher.Tests
{
    /// <summary>Finding the game through Steam.</summary>
    public class SteamTests
    {
        [Fact]
        public void LibraryFoldersAndInstallDirAreParsed()
        {
            // The newer form nests each library under a numbered block with a path key;
            // backslashes are doubled in the file, so the parsed paths come out with single ones,
            // the network share included.
            string newer = "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"C:\\\\Program Files (x86)\\\\Steam\"\n\t\t\"apps\"\n\t\t{\n\t\t\t\"650220\"\t\t\"4321\"\n\t\t}\n\t}\n"
                         + "\t\"1\"\n\t{\n\t\t\"path\"\t\t\"\\\\\\\\nas\\\\Steam\"\n\t}\n}";
            Assert.Equal(new[] { @"C:\Program Files (x86)\Steam", @"\\nas\Steam" }, SteamLocator.ParseLibraryFolders(newer));
            // The older form lists libraries as numbered keys whose value is the path, so the
            // non-numeric keys beside them are left out.
            string older = "\"LibraryFolders\"\n{\n\t\"TimeNextStatsReport\"\t\t\"1234567890\"\n\t\"ContentStatsID\"\t\t\"-4321\"\n\t\"1\"\t\t\"E:\\\\Games\\\\Steam\"\n}";
            Assert.Equal(new[] { @"E:\Games\Steam" }, SteamLocator.ParseLibraryFolders(older));
            Assert.Equal("Interplanetary", SteamLocator.ParseInstallDir("\"AppState\"\n{\n\t\"appid\"\t\t\"650220\"\n\t\"installdir\"\t\t\"Interplanetary\"\n}"));
        }

        [Fact]
        public void HeadlessRunFindsTheGameThroughSteam()
        {
            string home = Kit.Temp(), sample = Kit.Sample(), steam = Path.Combine(home, "Steam"), apps = Path.Combine(steam, "steamapps");
            Kit.CopyDir(Path.Combine(sample, "game"), Path.Combine(apps, "common", "Interplanetary"));
            // The library path points back at the Steam folder built here, whose steamapps/common
            // holds the copied game.
            File.WriteAllText(Path.Combine(apps, "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n}");
            string acf = Path.Combine(apps, "appmanifest_650220.acf");
            File.WriteAllText(acf, "\"AppState\"\n{\n\t\"installdir\"\t\t\"Interplanetary\"\n}");
            // SteamPath under HKCU\Software\Valve\Steam, in Mono's registry below HOME.
            string key = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "valve", "steam");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"SteamPath\" type=\"string\">" + steam + "</value>\n</values>");
            using (var server = Kit.Serve(sample, "1.0.0"))
            {
                // --no-launch keeps the game from starting, and the update URL points at the local
                // server.
                var r = Kit.Run(Kit.Exe, home, "--no-launch", "--update-url", server.Url);
                Assert.Contains("canplay=True restarting=False installed=1.0.0", r.Item2);
                // The Redux folder is created beside the game, in the same common folder.
                Assert.True(Installer.IsInstalled(Path.Combine(apps, "common", "Interplanetary Redux")));
                // Pointing the app manifest at a folder that does not exist makes the next run
                // exit with code 1.
                File.WriteAllText(acf, "\"AppState\"\n{\n\t\"installdir\"\t\t\"Missing\"\n}");
                r = Kit.Run(Kit.Exe, home, "--no-launch", "--update-url", server.Url);
                Assert.Equal(1, r.Item1);
                Assert.Contains("ERROR: Interplanetary: Enhanced Edition was not found.", r.Item2);
            }
        }
    }
}
