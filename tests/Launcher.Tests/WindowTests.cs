using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Redux.Launcher.Tests
{
    public class WindowTests
    {
        static MainForm Open(Session s, string home, out Thread ui)
        {
            Settings.FilePathOverride = Path.Combine(home, "launcher.cfg");
            s.NotesCachePath = Path.Combine(home, "release-notes.json");
            return Kit.Show(() => new MainForm(s, Settings.Load(), true), out ui);
        }

        static string Status(MainForm f) { return (string)Kit.Ui(f, () => Kit.Get(f, "m_status")); }

        [Fact]
        public void WithoutTheGameTheWindowSaysItWasNotFound()
        {
            string home = Kit.Temp();
            Thread ui;
            MainForm f = Open(new Session { Vanilla = Path.Combine(home, "nothing"), UpdateUrl = "http://127.0.0.1:9/" }, home, out ui);
            Kit.Until(() => Status(f) == "Problem", "the check");
            Assert.Contains("was not found", (string)Kit.Ui(f, () => Kit.Get(f, "m_message")));
            // The folder picker is open now; closing the window ends it.
            Kit.Ui(f, () => { foreach (Form o in Application.OpenForms.Cast<Form>().ToArray()) if (o != f) o.Close(); return null; });
            Kit.Until(() => (int)Kit.Ui(f, () => Application.OpenForms.Count) == 1, "the folder picker to close");
            Kit.Ui(f, () => { f.Close(); return null; });
            Assert.True(ui.Join(30000));
        }

        [Fact]
        public void InstallThenPlayInTheWindow()
        {
            string home = Kit.Temp(), sample = Kit.Sample();
            using (var server = Kit.Serve(sample, "1.0.0"))
            {
                Thread ui;
                MainForm f = Open(new Session { Vanilla = Path.Combine(sample, "game"), UpdateUrl = server.Url }, home, out ui);
                Kit.Until(() => Status(f) == "Ready to install", "the first check");
                var play = (Control)Kit.Ui(f, () => Kit.Get(f, "m_play"));
                Assert.Equal("Install", Kit.Ui(f, () => play.Text));
                Kit.Ui(f, () => { ((SpaceButton)play).PerformClick(); return null; });
                Kit.Until(() => Status(f) == "Ready to play", "the install");
                Assert.Equal("Play", Kit.Ui(f, () => play.Text));
                Kit.Ui(f, () => Kit.Call(f, "ProcessCmdKey", new Message(), Keys.Return));
                Assert.True(ui.Join(30000), "Play with no-launch closes the window");
            }
        }
    }
}
