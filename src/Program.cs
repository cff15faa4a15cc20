/*
 * Works out the launcher's settings, then runs one update session either without a window or
 * inside the main form. Command-line options and flags are parsed first, and any `.old` launcher
 * left by a previous self-update is deleted. Saved settings are loaded, and an install id is
 * created if anonymous stats are on and the saved id is invalid. A `Session` is built in which
 * command-line values win over saved ones. In headless mode the session runs once, can log to a
 * file and can launch the game, and its outcome becomes the exit code. Otherwise the session is
 * handed to `MainForm`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Redux.Patch;

namespace Redux.Launcher
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var flags = new HashSet<string>();
            // An argument "--key" followed by a non-"--" argument becomes an option with that
            // value; otherwise "--key" is a flag. For example, ["--vanilla", "D:\G", "--headless"]
            // gives vanilla=D:\G and the flag headless. Bare arguments that are not used as a
            // value are skipped, and a repeated option keeps its last value.
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) continue;
                var key = args[i].Substring(2);
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                {
                    options[key] = args[++i];
                }
                else
                {
                    flags.Add(key);
                }
            }

            // The same path is used to find the `.old` file here and to self-install and restart
            // later in `Session.Run`.
            string exePath = typeof(Program).Assembly.Location;
            // Runs before anything else so a new launcher removes the binary it replaced; any
            // failure is ignored.
            SelfUpdate.CleanupOld(exePath);

            var cfg = Settings.Load();
            // A new id is only generated and saved when stats are enabled; with stats off, the
            // session gets a null id instead.
            if (cfg.AnonymousStats && !UsageInfo.IsValidId(cfg.InstallId))
            {
                cfg.InstallId = UsageInfo.NewId();
                cfg.Save();
            }

            // `--headless` also sets `Confirmed`, so a headless run never stops at the
            // first-install confirmation.
            var session = new Session
            {
                Vanilla = Get(options, "vanilla") ?? cfg.Vanilla,
                Redux = Get(options, "redux") ?? cfg.Redux,
                UpdateUrl = Get(options, "update-url") ?? Session.DefaultUpdateUrl,
                ExePath = exePath,
                Args = args,
                Confirmed = flags.Contains("install") || flags.Contains("headless"),
                InstallId = cfg.AnonymousStats ? cfg.InstallId : null,
                Headless = flags.Contains("headless"),
            };

            if (flags.Contains("headless"))
            {
                // Diagnostic/scripting mode: no window, result to a console-free
                // exit code and an optional log file.
                string logPath = Get(options, "log");
                // The log file is overwritten, not appended to.
                StreamWriter log = logPath == null ? null : new StreamWriter(logPath, false);
                var clock = System.Diagnostics.Stopwatch.StartNew();
                session.Status = delegate(string msg, double p)
                {
                    if (log != null)
                    {
                        // Every status line is written under the writer's lock and flushed at
                        // once, so the log holds everything reported up to the point the process
                        // stops.
                        lock (log)
                        {
                            // `p` is a fraction; for example, p = 0.5 after 3.21 s gives "[ 50%]
                            // 3.2s" followed by the message.
                            log.WriteLine("[{0,3:0}%] {1,6:0.0}s {2}", p * 100, clock.Elapsed.TotalSeconds, msg);
                            log.Flush();
                        }
                    }
                };
                SessionResult r = session.Run();
                if (log != null)
                {
                    log.WriteLine((r.IsError ? "ERROR: " : "OK: ") + r.Message);
                    log.WriteLine("canplay=" + r.CanPlay + " restarting=" + r.Restarting +
                                  " installed=" + session.InstalledVersion());
                    log.Close();
                }
                // `Offline` clears `IsError` when an installed Redux exists, so an unreachable
                // server still ends in a launch unless "--no-launch" is given.
                if (!r.IsError && r.CanPlay && !flags.Contains("no-launch")) session.Launch();
                // The exit code is 1 for any error result and 0 otherwise, including a self-update
                // restart.
                return r.IsError ? 1 : 0;
            }

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the form closes; the windowed path always returns 0.
            System.Windows.Forms.Application.Run(
                new MainForm(session, cfg, flags.Contains("no-launch")));
            return 0;
        }

        /// <summary>
        /// Returns null for a missing key so callers can fall back with `??`.
        /// </summary>
        private static string Get(Dictionary<string, string> o, string k)
        {
            string v; return o.TryGetValue(k, out v) ? v : null;
        }
    }
}
