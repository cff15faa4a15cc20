// MainForm.cs -- the launcher window: themed drawing, buttons, log, events.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Redux.Launcher {

// Layout: the painted title at the top; a status panel with the status text, a progress bar, the
// message and the folder paths; a scrollable release-notes panel that fills the rest below it.
// Buttons stack at x=0 in the left gap under the title: Play, the primary action, on its own,
// then Check again, Game folder and Redux folder. Drawn, not native, so the dark theme is real.
public sealed class MainForm : Form, IMessageFilter {
    const int W = 940, H = 704, HeaderH = 36;     // HeaderH is the height of a panel's header band
    static readonly Rectangle Panel = new Rectangle(252, 172, 664, 168);
    static readonly Rectangle NotesPanel = new Rectangle(252, Panel.Bottom + 14, 664, 666 - (Panel.Bottom + 14));

    readonly Session m_session;
    readonly Settings m_settings;
    readonly bool m_noLaunch;
    float m_progress = 0;
    bool m_messageError = false, m_needConfirm = false;
    readonly SpaceButton m_play = new SpaceButton();
    readonly SpaceButton m_retry = new SpaceButton(), m_gameFolder = new SpaceButton(), m_reduxFolder = new SpaceButton();
    readonly SpaceButton m_close = new SpaceButton(), m_minimize = new SpaceButton();
    readonly ChangelogView m_notes = new ChangelogView();
    readonly Font m_headerFont = Theme.Serif(21, FontStyle.Regular);
    readonly Font m_messageFont = Theme.Sans(13.5f, FontStyle.Regular);
    readonly Font m_smallFont = Theme.Sans(11.5f, FontStyle.Regular);
    string m_status = "Starting", m_message = "", m_folders = "";
    public MainForm(Session session, Settings settings, bool noLaunch) {
        m_session = session; m_settings = settings; m_noLaunch = noLaunch;
        Text = "Interplanetary Redux";
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(W, H); BackColor = Theme.Space; ForeColor = Theme.Text;
        DoubleBuffered = true; KeyPreview = true;
        BackgroundImage = BuildBackdrop(); BackgroundImageLayout = ImageLayout.None;
        try { Icon = BuildIcon(); } catch (Exception) { }
        Font bigFont = Theme.Serif(27, FontStyle.Regular), midFont = Theme.Serif(19, FontStyle.Regular);

        // Play is the primary action and stands on its own.
        m_play.Text = "Play"; m_play.Font = bigFont; m_play.Primary = true; m_play.Enabled = false;
        m_play.SetBounds(0, 176, 214, 54);
        m_play.Click += (s, e) => Play();
        m_retry.Text = "Check again";
        m_gameFolder.Text = "Game folder...";
        m_reduxFolder.Text = "Redux folder...";
        SpaceButton[] client = { m_retry, m_gameFolder, m_reduxFolder };
        for (int i = 0; i < client.Length; i++) { client[i].Font = midFont; client[i].RoundTop = i == 0; client[i].RoundBottom = i == client.Length - 1; client[i].SetBounds(0, 254 + i * 41, 200, 41); }
        m_retry.Click += (s, e) => Start();
        m_gameFolder.Click += (s, e) => ChooseFolder(true);
        m_reduxFolder.Click += (s, e) => ChooseFolder(false);
        m_close.Style = SpaceButton.Kind.Glyph; m_close.Glyph = 'x'; m_close.TabStop = false; m_close.SetBounds(W - 42, 0, 42, 30);
        m_close.Click += (s, e) => Close();
        m_minimize.Style = SpaceButton.Kind.Glyph; m_minimize.Glyph = '-'; m_minimize.TabStop = false; m_minimize.SetBounds(W - 84, 0, 42, 30);
        m_minimize.Click += (s, e) => WindowState = FormWindowState.Minimized;
        ContextMenuStrip cm = new ContextMenuStrip();
        cm.Items.Add("Copy message", null, (s, e) => { string t = (m_status + "\r\n" + m_message + "\r\n" + m_folders.Replace("\n", "\r\n")).Trim(); try { Clipboard.SetText(t); } catch (Exception) { } });
        ContextMenuStrip = cm;
        m_notes.SetBounds(NotesPanel.X + 1, NotesPanel.Y + 1, NotesPanel.Width - 2, NotesPanel.Height - 2);
        m_notes.SetNotes(Session.CachedNotes(m_session.NotesCachePath), null);
        Controls.AddRange(new Control[] { m_play, m_retry, m_gameFolder, m_reduxFolder, m_minimize, m_close, m_notes });
        ActiveControl = m_play;
        Shown += (s, e) => Start();
        // The notes scroll where the cursor hovers, whether or not they own keyboard focus.
        Application.AddMessageFilter(this);
        FormClosed += (s, e) => Application.RemoveMessageFilter(this);
    }
    // Route the mouse wheel straight to the notes panel while the cursor is over it.
    public bool PreFilterMessage(ref Message m) {
        // Returning true swallows the wheel message, so the focused control never also scrolls;
        // returning false lets it go on as usual.
        if (m.Msg != 0x20A || !Visible) return false;             // WM_MOUSEWHEEL
        // The cursor's screen position is read directly: Mono gives this message's LParam relative to
        // the window under the cursor, not in screen coordinates as Windows does.
        Point at = m_notes.PointToClient(Control.MousePosition);
        if (!m_notes.ClientRectangle.Contains(at)) return false;
        int delta = (short)(((long)m.WParam >> 16) & 0xFFFF);     // 120 per wheel notch
        // Each 120-unit notch scrolls 54 pixels; a wheel turned toward the user gives a negative
        // delta and so scrolls the notes down. A precision touchpad sending 40 scrolls 18 pixels.
        m_notes.ScrollBy(-delta / 120f * ChangelogView.WheelStep);
        return true;
    }
    // A drop shadow for the borderless window, and a minimize box so the taskbar can minimize it.
    protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; cp.Style |= 0x00020000; return cp; } }
    protected override void WndProc(ref Message m) {
        base.WndProc(ref m);
        // Only plain client hits are rewritten; border, button and child-control results from the
        // base handler are left alone.
        if (m.Msg == 0x0084 && (int)m.Result == 1) {              // WM_NCHITTEST -> HTCLIENT
            Point cp = PointToClient(new Point((short)((long)m.LParam & 0xFFFF), (short)(((long)m.LParam >> 16) & 0xFFFF)));
            // Returning HTCAPTION lets Windows drag the borderless window; inside the status panel
            // the text keeps client behavior, so the right-click copy menu stays reachable there.
            if (!Panel.Contains(cp)) m.Result = (IntPtr)2;        // drag the window from anywhere outside the status panel
        }
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        if (keyData == Keys.Escape) { Close(); return true; }
        // Enter clicks a focused enabled side button; on Play, or when a disabled button has
        // focus, it falls back to Play if Play is enabled. The key is always consumed.
        if (keyData == Keys.Return) { if (ActiveControl is SpaceButton && ((SpaceButton)ActiveControl).Enabled && ActiveControl != m_play) ((SpaceButton)ActiveControl).PerformClick(); else if (m_play.Enabled) Play(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // -- actions ------------------------------------------------------------
    void Start() {
        SetBusy(true);
        m_message = ""; m_messageError = false;
        // The session reports from its worker thread, so every update is marshalled with
        // BeginInvoke; progress is clamped to 0..1 so the bar fill never runs past its track or
        // goes negative. Once the window is closed BeginInvoke throws, and the report is dropped.
        m_session.Status = (msg, p) => { try { BeginInvoke(new Action(() => { m_status = msg; m_progress = (float)Math.Max(0, Math.Min(1, p)); Invalidate(Panel); })); } catch (InvalidOperationException) { } };
        Invalidate(Panel);
        // Any exception from Run becomes an error result, so Done always runs while the window is
        // open and the buttons are re-enabled rather than left busy.
        new Thread(() => { SessionResult r; try { r = m_session.Run(); } catch (Exception e) { r = new SessionResult { IsError = true, Message = "Unexpected error: " + e.Message }; } try { BeginInvoke(new Action(() => Done(r))); } catch (InvalidOperationException) { } }) { IsBackground = true }.Start();
    }
    void Done(SessionResult r) {
        // Returning before SetBusy(false) leaves the buttons disabled while the window closes.
        if (r.Restarting) { Close(); return; }         // the launcher updated itself; the new build takes over
        SetBusy(false);
        m_needConfirm = r.NeedConfirm;
        m_play.Text = r.NeedConfirm ? "Install" : "Play"; m_play.Invalidate();
        m_status = r.NeedConfirm ? "Ready to install" : (r.IsError ? "Problem" : "Ready to play");
        m_progress = (r.IsError || r.NeedConfirm) ? 0 : 1;
        m_message = r.Message ?? ""; m_messageError = r.IsError;
        // Play is enabled to install when confirmation is needed, even if the game cannot yet be
        // played.
        m_play.Enabled = r.CanPlay || r.NeedConfirm;
        m_folders = "Game:  " + (m_session.Vanilla ?? "not found") + "\nRedux:  " + (m_session.Redux ?? "-");
        if (r.Notes != null) m_notes.SetNotes(r.Notes, m_session.VersionBeforeUpdate);
        else if (!m_notes.HasNotes) m_notes.SetEmptyText(r.ManifestRead ? "This release has no release notes." : "Release notes could not be loaded: the update server was not reached.");
        Invalidate(Panel);
        if (r.CanPlay || r.NeedConfirm) m_play.Focus();
        // Folders are remembered only after success, or after an error that still allows play, so
        // a failed lookup does not overwrite the saved paths.
        if (!r.IsError || r.CanPlay) { m_settings.Vanilla = m_session.Vanilla; m_settings.Redux = m_session.Redux; m_settings.Save(); }
        // Called last, after the state above is shown; choosing a folder starts a fresh check,
        // while cancelling leaves this result in place.
        if (r.NeedVanilla) ChooseFolder(true);
    }
    /// <summary>
    /// Play is only ever disabled here, never enabled; Done decides when it comes back.
    /// </summary>
    void SetBusy(bool busy) { m_play.Enabled = !busy && m_play.Enabled; m_retry.Enabled = !busy; m_gameFolder.Enabled = !busy; m_reduxFolder.Enabled = !busy; UseWaitCursor = busy; }
    void ChooseFolder(bool vanilla) {
        using (FolderBrowserDialog d = new FolderBrowserDialog()) {
            d.Description = vanilla ? "Choose the Steam folder of Interplanetary: Enhanced Edition (the one with Interplanetary.exe)." : "Choose where Interplanetary Redux is installed (a separate folder, about 700 MB).";
            // With no known folder the dialog opens at its default location.
            d.SelectedPath = (vanilla ? m_session.Vanilla : m_session.Redux) ?? "";
            if (d.ShowDialog(this) != DialogResult.OK) return;
            if (vanilla) m_session.Vanilla = d.SelectedPath; else m_session.Redux = d.SelectedPath;
        }
        Start();
    }
    void Play() {
        // The first press of Install only records consent and reruns the session; the play button
        // then waits for the new result.
        if (m_needConfirm) { m_needConfirm = false; m_session.Confirmed = true; m_play.Enabled = false; Start(); return; }
        // With the no-launch flag the window simply closes. A failed launch keeps the window open
        // and shows the error.
        if (!m_noLaunch) { try { m_session.Launch(); } catch (Exception e) { m_message = "Could not start the game: " + e.Message; m_messageError = true; Invalidate(Panel); return; } }
        Close();
    }

    // -- drawing ------------------------------------------------------------
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics; Theme.Quality(g);
        Rectangle p = Panel;
        // Title band
        using (Brush shadow = new SolidBrush(Color.FromArgb(170, 0, 0, 0)), text = new SolidBrush(Theme.Text)) {
            using (StringFormat center = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap }) {
                RectangleF titleArea = new RectangleF(p.X + 16, p.Y + 1, p.Width - 32, HeaderH);
                g.DrawString(m_status, m_headerFont, shadow, new RectangleF(titleArea.X + 1, titleArea.Y + 1.5f, titleArea.Width, titleArea.Height), center);
                g.DrawString(m_status, m_headerFont, text, titleArea, center);
            }
        }
        // Progress bar
        RectangleF bar = new RectangleF(p.X + 16, p.Y + HeaderH + 16, p.Width - 32, 12f);
        using (Brush track = new SolidBrush(Color.FromArgb(255, 7, 9, 13))) g.FillRectangle(track, bar);
        // At zero progress only the empty track and border are drawn.
        if (m_progress > 0) {
            RectangleF fill = new RectangleF(bar.X + 1, bar.Y + 1, (bar.Width - 2) * m_progress, bar.Height - 2);
            // Below one pixel of fill the gradient brush would get a degenerate rectangle, so
            // nothing is drawn.
            if (fill.Width >= 1) {
                // The brush rectangle is half a pixel larger than the fill so the gradient ends
                // land outside it and leave no seam line at the edges.
                using (LinearGradientBrush lg = new LinearGradientBrush(new RectangleF(fill.X, fill.Y - 0.5f, fill.Width + 1, fill.Height + 1), Theme.AccentLight, Theme.AccentDark, 90f))
                    g.FillRectangle(lg, fill);
                using (Pen hi = new Pen(Color.FromArgb(150, 255, 225, 180))) g.DrawLine(hi, fill.X, fill.Y + 0.5f, fill.Right, fill.Y + 0.5f);
                using (GraphicsPath gp = new GraphicsPath()) {
                    RectangleF gb = new RectangleF(fill.Right - 14, fill.Y - 6, 28, fill.Height + 12);
                    gp.AddEllipse(gb);
                    // The glow at the leading edge shows only while the bar is still moving; at
                    // full progress its center alpha is zero.
                    using (PathGradientBrush pgb = new PathGradientBrush(gp)) { pgb.CenterColor = Color.FromArgb(m_progress < 1 ? 110 : 0, 255, 200, 140); pgb.SurroundColors = new[] { Color.FromArgb(0, 255, 160, 80) }; g.FillPath(pgb, gp); }
                }
            }
        }
        using (Pen border = new Pen(Color.FromArgb(200, Theme.Border))) g.DrawRectangle(border, bar.X, bar.Y, bar.Width, bar.Height);
        // Message
        using (Brush mb = new SolidBrush(m_messageError ? Theme.Error : Theme.Text))
        using (StringFormat wrap = new StringFormat { Trimming = StringTrimming.EllipsisWord }) {
            // The message area ends 54 pixels above the panel bottom, clear of the separator at 50
            // and the folder lines below it.
            RectangleF mr = new RectangleF(p.X + 16, bar.Bottom + 12, p.Width - 32, p.Bottom - 54 - (bar.Bottom + 12));
            g.DrawString(m_message, m_messageFont, mb, mr, wrap);
        }
        // Folder paths (at the bottom of the status panel)
        using (Brush folderBrush = new SolidBrush(Theme.TextDim))
        using (StringFormat folderFmt = new StringFormat { Trimming = StringTrimming.EllipsisPath }) {
            string[] lines = m_folders.Split('\n');
            // At most two folder lines are drawn, Game then Redux, each 17 pixels apart in the
            // band under the separator.
            for (int i = 0; i < lines.Length && i < 2; i++) g.DrawString(lines[i], m_smallFont, folderBrush, new RectangleF(p.X + 16, p.Bottom - 42 + i * 17, p.Width - 32, 16), folderFmt);
        }
    }
    static Bitmap BuildBackdrop() {
        // The static backdrop: the rendered background, the painted title, both panel frames,
        // the window border and the footer text. The changing panel contents are drawn in OnPaint.
        PointF focus = new PointF(92f, 132f);
        // Everything painted here is fixed for the window's life and becomes the background image,
        // so OnPaint redraws only the changing panel contents.
        Bitmap bmp = Theme.RenderBackdrop(W, H, focus, new PointF(1150f, H * 0.66f), 450f);
        using (Graphics g = Graphics.FromImage(bmp)) {
            Theme.Quality(g);
            PaintTitle(g);
            PaintPanelFrame(g, Panel, true);
            PaintPanelFrame(g, NotesPanel, false);
            using (Pen b = new Pen(Color.FromArgb(255, 48, 53, 64))) g.DrawRectangle(b, 0, 0, W - 1, H - 1);
            using (Font f = Theme.Sans(11.5f, FontStyle.Regular)) {
                using (Brush d = new SolidBrush(Theme.TextDim)) {
                    // The footer shows the first three parts of the launcher version.
                    g.DrawString("Launcher " + SelfUpdate.Current.ToString(3), f, d, 14, 678);
                    using (StringFormat right = new StringFormat { Alignment = StringAlignment.Far })
                        g.DrawString("Unofficial Redux edition of Interplanetary: Enhanced Edition", f, d, new RectangleF(0, 678, W - 16, 16), right);
                }
            }
        }
        return bmp;
    }
    // The title: a faint horizontal haze band with feathered lines above and below it, then
    // "INTERPLANETARY" with a pale arc and a warm glow behind it, a rule under it, and
    // "REDUX" in bold between two marks below.
    static void PaintTitle(Graphics g) {
        float cx = W / 2f;       // horizontal center of the window
        RectangleF hr = new RectangleF(0, 60, W, 44);
        ColorBlend hzb = new ColorBlend { Positions = new[] { 0f, 0.25f, 0.75f, 1f }, Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(14, 200, 210, 230), Color.FromArgb(14, 200, 210, 230), Color.FromArgb(0, 255, 255, 255) } };
        using (LinearGradientBrush hb = new LinearGradientBrush(hr, Color.Black, Color.Black, 0f) { InterpolationColors = hzb }) g.FillRectangle(hb, hr);
        ColorBlend lnb = new ColorBlend { Positions = new[] { 0f, 0.3f, 0.7f, 1f }, Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(70, 210, 220, 240), Color.FromArgb(70, 210, 220, 240), Color.FromArgb(0, 255, 255, 255) } };
        using (LinearGradientBrush ln = new LinearGradientBrush(hr, Color.Black, Color.Black, 0f) { InterpolationColors = lnb })
        using (Pen lp = new Pen(ln, 1f)) {
            g.DrawLine(lp, 0, hr.Top, W, hr.Top);
            g.DrawLine(lp, 0, hr.Bottom, W, hr.Bottom);
        }
        FontFamily serif = Theme.SerifFamily;
        using (GraphicsPath box = Theme.SpacedText("INTERPLANETARY", serif, FontStyle.Regular, 50, cx, 52, 3.5f)) {
            RectangleF r = box.GetBounds();
            // A pale arc: the part of an ellipse ring around the word that lies above its baseline.
            RectangleF eb = new RectangleF(r.Left - 54, r.Top - 20, r.Width + 108, (r.Height + 20) * 2.1f);
            RectangleF down = new RectangleF(eb.X, eb.Y, eb.Width, r.Bottom - 4 - eb.Y);
            // The inner ellipse is inset 10 at the sides and 8 at the top but taller, so the
            // excluded ring is thickest at the top and fades toward the sides.
            RectangleF band = new RectangleF(eb.X + 10, eb.Y + 8, eb.Width - 20, eb.Height + 10);
            using (Region egg = new Region(down)) {
                using (GraphicsPath outer = new GraphicsPath(), inner = new GraphicsPath()) {
                    outer.AddEllipse(eb); inner.AddEllipse(band);
                    egg.Intersect(outer); egg.Exclude(inner);
                    using (LinearGradientBrush ew = new LinearGradientBrush(eb, Color.FromArgb(235, 238, 244), Color.FromArgb(120, 126, 138), 0f))
                    { ew.InterpolationColors = new ColorBlend { Positions = new[] { 0f, 0.5f, 1f }, Colors = new[] { Color.FromArgb(150, 156, 168), Color.FromArgb(235, 238, 244), Color.FromArgb(150, 156, 168) } }; g.FillRegion(ew, egg); }
                }
            }
            // Warm glow: the upper part of a smaller ellipse ring behind the word.
            RectangleF gr = new RectangleF(cx - 150, eb.Y - 15, 330, 70);
            RectangleF gi = new RectangleF(gr.X + 26, gr.Y + 9, gr.Width - 10, gr.Height + 6);
            // Only the top 48 percent of the glow ellipse is kept, so it reads as an arc behind
            // the word rather than a full ring.
            using (Region glow = new Region(new RectangleF(gr.X, gr.Y, gr.Width, gr.Height * 0.48f))) {
                using (GraphicsPath o = new GraphicsPath(), i = new GraphicsPath()) {
                    o.AddEllipse(gr); i.AddEllipse(gi);
                    glow.Intersect(o); glow.Exclude(i);
                    using (LinearGradientBrush gb = new LinearGradientBrush(gr, Color.Black, Color.Black, 0f))
                    { gb.InterpolationColors = new ColorBlend { Positions = new[] { 0f, 0.25f, 0.6f, 0.82f, 1f }, Colors = new[] { Color.FromArgb(0, Theme.AccentDark), Color.FromArgb(120, Theme.AccentDark), Color.FromArgb(240, Theme.AccentLight), Color.FromArgb(255, 252, 196, 120), Color.FromArgb(255, Theme.AccentLight) } }; g.FillRegion(gb, glow); }
                }
            }
            // The offset shadow is filled first, then the dark outline, then the gradient fill on
            // top, so the face covers the inner half of the stroke.
            using (GraphicsPath shadow = (GraphicsPath)box.Clone()) {
                using (Matrix m = new Matrix()) { m.Translate(1.5f, 2.5f); shadow.Transform(m); using (Brush sb = new SolidBrush(Color.FromArgb(170, 0, 0, 0))) g.FillPath(sb, shadow); }
            }
            using (Pen pen = new Pen(Color.FromArgb(200, 10, 12, 16), 2.5f) { LineJoin = LineJoin.Round }) g.DrawPath(pen, box);
            using (LinearGradientBrush lb = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), Color.White, Color.Gray, 90f))
            { lb.InterpolationColors = new ColorBlend { Positions = new[] { 0f, 0.45f, 0.55f, 1f }, Colors = new[] { Color.FromArgb(250, 251, 253), Color.FromArgb(205, 209, 216), Color.FromArgb(176, 181, 190), Color.FromArgb(222, 225, 231) } }; g.FillPath(lb, box); }
            // A rule under the title, then "REDUX" between two marks.
            float ruleY = r.Bottom + 9;
            using (Pen rp = new Pen(Color.FromArgb(200, 190, 195, 205), 2f)) g.DrawLine(rp, r.Left + 10, ruleY, r.Right - 10, ruleY);
            using (GraphicsPath box2 = Theme.SpacedText("REDUX", serif, FontStyle.Bold, 22, cx, ruleY + 6, 9)) {
                RectangleF r2 = box2.GetBounds();
                using (Brush s2 = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
                using (GraphicsPath sp2 = (GraphicsPath)box2.Clone()) {
                    using (Matrix m = new Matrix()) { m.Translate(1, 1.5f); sp2.Transform(m); g.FillPath(s2, sp2); }
                }
                using (LinearGradientBrush lb2 = new LinearGradientBrush(new RectangleF(r2.X, r2.Y - 1, r2.Width, r2.Height + 2), Color.FromArgb(245, 247, 250), Color.FromArgb(175, 180, 190), 90f)) g.FillPath(lb2, box2);
                float ly = r2.Top + r2.Height / 2;
                // Each mark is 50 pixels long, set 16 pixels out from the word at its vertical
                // middle.
                using (Pen mark = new Pen(Color.FromArgb(190, 190, 195, 205), 1.5f)) { g.DrawLine(mark, r2.Left - 66, ly, r2.Left - 16, ly); g.DrawLine(mark, r2.Right + 16, ly, r2.Right + 66, ly); }
            }
        }
    }
    static void PaintPanelFrame(Graphics g, Rectangle p, bool folderSeparator) {
        using (Brush body = new SolidBrush(Color.FromArgb(222, 10, 13, 18))) g.FillRectangle(body, p);
        Rectangle header = new Rectangle(p.X, p.Y, p.Width, HeaderH);
        using (LinearGradientBrush hb = new LinearGradientBrush(header, Color.FromArgb(240, 54, 60, 72), Color.FromArgb(240, 30, 34, 42), 90f)) g.FillRectangle(hb, header);
        using (Pen hi = new Pen(Color.FromArgb(70, 255, 255, 255))) g.DrawLine(hi, p.X + 1, p.Y + 1, p.Right - 1, p.Y + 1);
        // The separator sits 50 pixels above the panel bottom, the same line the message area
        // stops above in OnPaint.
        using (Pen lit = new Pen(Color.FromArgb(255, 70, 76, 90))) { g.DrawLine(lit, p.X, p.Y + HeaderH, p.Right, p.Y + HeaderH); if (folderSeparator) g.DrawLine(lit, p.X + 16, p.Bottom - 50, p.Right - 16, p.Bottom - 50); }
        // Width and height minus one keep the one-pixel border inside the panel rectangle.
        using (Pen border = new Pen(Theme.Border)) g.DrawRectangle(border, p.X, p.Y, p.Width - 1, p.Height - 1);
    }
    // The Redux app icon, embedded as a resource.
    static Icon BuildIcon() {
        using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("redux.ico")) {
            // With no embedded icon this returns null, and the form keeps its default icon.
            return s == null ? null : new Icon(s);
        }
    }
}
}
