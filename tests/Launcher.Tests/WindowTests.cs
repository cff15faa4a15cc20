/*
 * Drives the real launcher window on its own UI thread. Each test opens a MainForm on a Session
 * pointed at the sample game, waits for its status text, and reads private fields or calls private
 * methods through Kit. Calls into the form go through Invoke, so they run on the thread that owns
 * the controls. The tests cover cached notes and the folder picker when the game is missing,
 * installing then playing, and refusing a Redux folder inside the game folder. They also cover the
 * offline window's copy menu and failed start, and the release-notes view's new tags and stepping.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Redux.Patch;
using Xunit;

namespace Redux.Launcher.Tests
{
    /// <summary>The window jobs, on a real Session, under Xvfb.</summary>
    public class WindowTests
    {
        readonly string m_home = Kit.Temp(), m_sample = Kit.Sample();
        /// <summary>
        /// The thread the window runs on, set by Open and joined by Closed.
        /// </summary>
        Thread m_ui;

        MainForm Open(Session s, bool noLaunch = true)
        {
            // Settings and cached notes are placed under this test's temporary home.
            Settings.FilePathOverride = Path.Combine(m_home, "launcher.cfg");
            s.NotesCachePath = Path.Combine(m_home, "release-notes.json");
            // Kit.Show builds the form and hands back its UI thread through m_ui.
            return Kit.Show(() => new MainForm(s, Settings.Load(), noLaunch), out m_ui);
        }

        /// <summary>Runs <paramref name="a"/> on the window's UI thread.</summary>
        static object Ui(MainForm f, Func<object> a) { return f.Invoke(a); }
        static object Field(MainForm f, string name) { return Ui(f, () => Kit.Get(f, name)); }
        /// <summary>
        /// Polls the private m_status field until it equals the given text.
        /// </summary>
        static void Await(MainForm f, string status) { Kit.Until(() => (string)Field(f, "m_status") == status, "\"" + status + "\""); }
        static string Message(MainForm f) { return (string)Field(f, "m_message"); }
        /// <summary>
        /// The placeholder text the notes view shows in place of notes.
        /// </summary>
        static string EmptyText(MainForm f) { return (string)Ui(f, () => Kit.Get(Kit.Get(f, "m_notes"), "m_empty")); }
        /// <summary>
        /// Joining the UI thread for up to 30 seconds proves the window closed and its loop ended.
        /// </summary>
        void Closed() { Assert.True(m_ui.Join(30000), "the window did not close"); }

        /// <summary>A session on the sample game whose update server has gone away.</summary>
        Session Offline()
        {
            string url;
            // The server is disposed at once, so its URL no longer answers.
            using (var server = Kit.Serve(m_sample, "1.0.0")) url = server.Url;
            return new Session { Vanilla = Path.Combine(m_sample, "game"), UpdateUrl = url };
        }

        [Fact]
        public void WindowOpensWithCachedNotesAndAsksForTheGameWhenNoneIsFound()
        {
            File.WriteAllBytes(Path.Combine(m_home, "release-notes.json"), ReleaseNotes.ToJson(Kit.Notes()));
            MainForm f = Open(new Session { Vanilla = Path.Combine(m_home, "nothing"), UpdateUrl = "http://127.0.0.1:1/" });
            // The notes cached on disk above are shown in the window.
            Assert.True((bool)Ui(f, () => ((ChangelogView)Kit.Get(f, "m_notes")).HasNotes));
            Await(f, "Problem");
            Assert.Contains("was not found", Message(f));
            // With the game missing, the window opens a folder picker, so two forms are open.
            Kit.Until(() => (int)Ui(f, () => Application.OpenForms.Count) == 2, "the folder picker");
            // Cancelling the picker closes it, leaving only the main window.
            Ui(f, () => { Application.OpenForms.Cast<Form>().Single(o => o != f).DialogResult = DialogResult.Cancel; return null; });
            Kit.Until(() => (int)Ui(f, () => Application.OpenForms.Count) == 1, "the folder picker to close");
            // The wheel over the notes scrolls them, whichever control has the focus.
            var notes = (ChangelogView)Field(f, "m_notes");
            // The cursor is placed over the notes, so the wheel is routed to them.
            Ui(f, () => Cursor.Position = notes.PointToScreen(new Point(100, 100)));
            // WM_MOUSEWHEEL (0x20A) carries a delta of -120 in the high word of wParam, one notch
            // toward the user; true means the form's filter took the message itself.
            Assert.True((bool)Ui(f, () => { var wheel = System.Windows.Forms.Message.Create(f.Handle, 0x20A, (IntPtr)(-120 << 16), IntPtr.Zero); return f.PreFilterMessage(ref wheel); }));
            // After that one notch, the scroll target of the notes is 54.
            Assert.Equal(54f, Ui(f, () => Kit.Get(notes, "m_target")));
            Ui(f, () => { f.Close(); return null; });
            Closed();
        }

        [Fact]
        public void InstallThenPlayInTheWindow()
        {
            // This server offers no release notes.
            using (var server = Kit.Serve(m_sample, "1.0.0", notes: false))
            {
                MainForm f = Open(new Session { Vanilla = Path.Combine(m_sample, "game"), UpdateUrl = server.Url });
                Await(f, "Ready to install");
                var play = (SpaceButton)Field(f, "m_play");
                Assert.Equal("Install", Ui(f, () => play.Text));
                Assert.Contains("to download", Message(f));
                Assert.Equal("This release has no release notes.", EmptyText(f));
                // Clicking Install runs the install, and the window then reaches Ready to play.
                Ui(f, () => { play.PerformClick(); return null; });
                Await(f, "Ready to play");
                Assert.Equal("Play", Ui(f, () => play.Text));
                // The game folder in use is saved to the settings file.
                Assert.Contains("vanilla=" + Path.Combine(m_sample, "game"), File.ReadAllText(Path.Combine(m_home, "launcher.cfg")));
                // With noLaunch set, Return acts on Play and the window closes.
                Ui(f, () => Kit.Call(f, "ProcessCmdKey", new Message(), Keys.Return));
                Closed();
            }
        }

        [Fact]
        public void ReduxFolderInsideTheGameFolderIsRefused()
        {
            Session s = Offline();
            MainForm f = Open(s);
            Await(f, "Problem");
            // On the UI thread, a Redux folder inside the game folder is set and Start is called
            // again.
            Ui(f, () => { s.Redux = Path.Combine(s.Vanilla, "Redux"); Kit.Call(f, "Start"); return null; });
            Kit.Until(() => Message(f).Contains("must be separate from the Steam game folder"), "the refusal");
            // The close button ends the window.
            Ui(f, () => { ((SpaceButton)Kit.Get(f, "m_close")).PerformClick(); return null; });
            Closed();
        }

        [Fact]
        public void OfflineWindowCopiesTheMessageReportsAFailedStartAndClosesOnEscape()
        {
            // noLaunch is false, so Play really tries to start the game.
            MainForm f = Open(Offline(), noLaunch: false);
            Await(f, "Problem");
            Assert.Equal("Release notes could not be loaded: the update server was not reached.", EmptyText(f));
            // The first item of the form's context menu copies the status and message to the
            // clipboard, with lines joined by CRLF.
            string copied = (string)Ui(f, () => { f.ContextMenuStrip.Items[0].PerformClick(); return Clipboard.GetText(); });
            Assert.StartsWith("Problem\r\nCould not reach the update server", copied);
            // The copied text includes the game folder after "Game:" and two spaces.
            Assert.Contains("\r\nGame:  " + Path.Combine(m_sample, "game"), copied);
            // Play fails here, and the window reports it in its message.
            Ui(f, () => Kit.Call(f, "Play"));
            Assert.StartsWith("Could not start the game", Message(f));
            // Escape closes the window.
            Ui(f, () => Kit.Call(f, "ProcessCmdKey", new Message(), Keys.Escape));
            Closed();
        }

        [Fact]
        public void ReleaseNotesTagNewReleasesAndStepOneAtATime()
        {
            var notes = Kit.Notes();
            // A 1.2.0 note goes first, so the list runs newest to oldest: 1.2.0, 1.1.0, 1.0.0.
            notes.Insert(0, new ReleaseNote { Version = "1.2.0", Date = "2026-12-01", Items = { "More." } });
            using (var view = new ChangelogView { Size = new Size(660, 300) })
            using (var bmp = new Bitmap(660, 300))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // 1.0.0 is given as the installed version, so notes above it count as new.
                view.SetNotes(notes, "1.0.0");
                Action settle = () =>
                {
                    // A hundred animation steps let any scroll finish before painting, so the
                    // layout and button rectangles are current.
                    for (int i = 0; i < 100; i++) Kit.Call(view, "Animate");
                    Kit.Call(view, "OnPaint", new PaintEventArgs(g, view.ClientRectangle));
                };
                Action<string> click = rect =>
                {
                    var r = (Rectangle)Kit.Get(view, rect);
                    // A left click at the centre of the rectangle kept in the named field.
                    Kit.Call(view, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0));
                    settle();
                };
                settle();
                // 1.2.0 and 1.1.0 are above the installed 1.0.0 and so are tagged new, while 1.0.0
                // is not.
                Assert.Equal(new[] { true, true, false }, notes.Select(n => (bool)Kit.Call(view, "IsNew", n)));
                Assert.Equal("1.2.0", view.TopVersion);
                // Each click on older moves the top note by exactly one release.
                click("m_older");
                Assert.Equal("1.1.0", view.TopVersion);
                click("m_older");
                Assert.Equal("1.0.0", view.TopVersion);
                click("m_newer");
                Assert.Equal("1.1.0", view.TopVersion);
                // Home jumps straight back to the newest release.
                Kit.Call(view, "OnKeyDown", new KeyEventArgs(Keys.Home));
                settle();
                Assert.Equal("1.2.0", view.TopVersion);
            }
        }
    }
}
