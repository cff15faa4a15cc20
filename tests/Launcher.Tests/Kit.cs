using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Redux.Patch;
using Redux.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Redux.Launcher.Tests
{
    /// <summary>What the tests share: temp folders, the sample, the stand-in server, launcher runs and the window.</summary>
    static class Kit
    {
        public static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Exe = Path.Combine(Here, "Redux.Launcher.exe");
        public static string DevKey { get { return File.ReadAllText(Path.Combine(Here, "dev-release-private.xml")); } }

        public static string Temp()
        {
            // Each call gets its own folder: 10 of the 32 hex digits of a new Guid, so leftover
            // folders from earlier runs are not reused.
            string d = Path.Combine(Path.GetTempPath(), "redux-test-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void CopyDir(string from, string to)
        {
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The + 1 skips the separator after "from", so "from" must be given without a
                // trailing separator.
                string t = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(t));
                File.Copy(f, t, true);
            }
        }

        /// <summary>A new folder holding the sample "game" and "edition", each with the game stand-in's exe.</summary>
        public static string Sample()
        {
            string d = Temp();
            foreach (string n in new[] { "game", "edition" })
            {
                CopyDir(Path.Combine(Here, "sample", n), Path.Combine(d, n));
                File.Copy(Path.Combine(Here, "Interplanetary.exe"), Path.Combine(d, n, "Interplanetary.exe"));
            }
            return d;
        }

        public static UpdateServer Serve(string sample, string version, StringWriter log = null, string key = null,
                                         string launcher = null, string launcherVersion = null, string edition = "edition", bool notes = true)
        {
            // Port 0 lets the system pick a free port. The listener is stopped again only so that
            // HttpListener can bind the same port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return new UpdateServer(port, UpdateServer.BuildRelease(Path.Combine(sample, "game"), Path.Combine(sample, edition),
                version, key ?? DevKey, notes ? Notes() : null, launcher, launcherVersion), log ?? new StringWriter());
        }

        public static List<ReleaseNote> Notes() { return ReleaseNotes.FromJson(File.ReadAllBytes(Path.Combine(Here, "sample", "notes.json"))); }

        /// <summary>Runs a launcher exe headless under mono with HOME at <paramref name="home"/>; the exit code and the log.</summary>
        public static Tuple<int, string> Run(string exe, string home, params string[] args)
        {
            return Run(0, exe, home, args);
        }

        /// <summary>As above; with <paramref name="fileKb"/> over 0 no file can grow past that many KiB, as on a full disk.</summary>
        public static Tuple<int, string> Run(int fileKb, string exe, string home, params string[] args)
        {
            string log = Path.Combine(home, "run.log");
            var all = new[] { exe, "--headless", "--log", log }.Concat(args);
            // Every argument is wrapped in double quotes, so paths with spaces, such as
            // "Interplanetary Redux", stay one argument.
            string quoted = string.Join(" ", all.Select(a => "\"" + a + "\""));
            var psi = fileKb > 0
                ? new ProcessStartInfo("bash", "-c \"trap '' XFSZ; ulimit -f " + fileKb + "; exec mono \\\"$@\\\"\" bash " + quoted) { UseShellExecute = false }
                : new ProcessStartInfo("mono", quoted) { UseShellExecute = false };
            // HOME points the launcher's settings, data and Mono registry into the test folder.
            // Without XDG_DATA_HOME, data falls back to HOME/.local/share, which Config in
            // UpdateJobTests relies on.
            psi.EnvironmentVariables["HOME"] = home;
            // MONO_IOMAP=all lets Mono resolve paths with backslashes or the wrong letter case.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (Process p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(120000), "the launcher did not finish");
                // A launcher that fails before opening its log gives an empty string, not an
                // exception.
                return Tuple.Create(p.ExitCode, File.Exists(log) ? File.ReadAllText(log) : "");
            }
        }

        /// <summary>Every file below a folder with its hash, to tell whether anything changed.</summary>
        public static string Snapshot(string dir)
        {
            // Names keep their leading separator after the cut. Only equality of two snapshots of
            // one folder is tested, so the order just has to be the same each time.
            return string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f)
                .Select(f => f.Substring(dir.Length) + " " + Hashing.Sha256File(f)));
        }

        public static void Until(Func<bool> done, string what)
        {
            // Polls every 50 ms and fails the test after 60 seconds.
            for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(50))
                Assert.True(clock.Elapsed.TotalSeconds < 60, "timed out waiting for " + what);
        }

        /// <summary>Makes a form on a UI thread of its own and runs it there, as Main does; returns once it is shown.</summary>
        public static T Show<T>(Func<T> make, out Thread ui) where T : Form
        {
            T form = null;
            var shown = new ManualResetEventSlim();
            // Shown is hooked before Application.Run, so the event cannot fire before anyone
            // listens.
            ui = new Thread(() => { form = make(); form.Shown += delegate { shown.Set(); }; Application.Run(form); });
            // WinForms needs a single-threaded apartment on its UI thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.Wait(60000), "the window did not open");
            return form;
        }

        public static object Get(object o, string field)
        {
            // Only non-public instance members are found. A wrong name gives a null FieldInfo or
            // MethodInfo and so a NullReferenceException.
            return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }
    }
}
