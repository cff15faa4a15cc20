/*
 * Draws a scrollable list of release notes inside a custom WinForms control. A fixed header band
 * holds a title, a current-version label and two step arrows. Below it, each release appears as a
 * heading line followed by wrapped item lines. SetNotes stores the data and marks the layout
 * stale; OnPaint then calls DoLayout, which measures every line into m_lines and records heading
 * offsets in m_headingY, and stepping, the thumb and the header label all read those offsets.
 * Scrolling keeps two values: m_target is where input wants to go, m_scroll is what is drawn, and
 * a 15 ms timer eases one toward the other. The header arrow rectangles are computed while
 * painting and then reused to hit-test mouse input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Redux.Patch;

namespace Redux.Launcher
{
    /// Full "What's new" changelog. Each release (newest first) is a heading with its date and items.
    /// The text scrolls on the wheel with an ease; ‹ › in the header step a whole release at a time.
    /// Releases newer than the version the player last saw are tagged NEW.
    internal sealed class ChangelogView : Control
    {
        /// <summary>
        /// Height of the header band; the content viewport starts one pixel below it.
        /// </summary>
        public const int HeaderH = 36;     // band with the label + step buttons
        private const int PadX = 16;
        private const int BarW = 6;
        private const int ReleaseGap = 16;
        private const int ItemGap = 5;
        /// <summary>
        /// Pixels scrolled per wheel notch, meaning a mouse Delta of 120.
        /// </summary>
        public const int WheelStep = 54;
        private const int StepMargin = 8;   // auto-step stops this far above a heading

        private readonly Font m_titleFont = Theme.Serif(19f);
        private readonly Font m_versionFont = Theme.Serif(17f, FontStyle.Bold);
        private readonly Font m_itemFont = Theme.Sans(13f);
        private readonly Font m_smallFont = Theme.Sans(11f);
        private readonly Font m_navFont = Theme.Sans(11.5f);
        private readonly Font m_tagFont = Theme.Sans(9.5f, FontStyle.Bold);

        /// <summary>
        /// Releases in display order; SetNotes swaps a null list for an empty one, so this is never
        /// null.
        /// </summary>
        private List<ReleaseNote> m_notes = new List<ReleaseNote>();
        /// <summary>
        /// Null means no release is tagged NEW.
        /// </summary>
        private string m_seenVersion;
        private string m_empty = "Release notes appear here once the launcher has reached the update server.";

        /// <summary>
        /// Laid-out heading and item lines, rebuilt by DoLayout; their positions are in content
        /// coordinates, before scrolling is applied.
        /// </summary>
        private readonly List<Line> m_lines = new List<Line>();
        private readonly List<float> m_headingY = new List<float>();   // content y of each release heading
        /// <summary>
        /// Total laid-out height including the trailing room added in DoLayout; MaxScroll and the
        /// thumb size are derived from it.
        /// </summary>
        private float m_contentH;
        /// <summary>
        /// Width the layout was built for; -1 forces DoLayout to rebuild on the next paint.
        /// </summary>
        private int m_layoutWidth = -1;
        /// <summary>
        /// m_target is the clamped destination set by input; m_scroll is the offset actually drawn,
        /// which Animate moves toward m_target.
        /// </summary>
        private float m_scroll, m_target;
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread and can touch fields and call Invalidate
        /// directly.
        /// </summary>
        private readonly Timer m_anim = new Timer { Interval = 15 };
        /// <summary>
        /// Header arrow hit areas, assigned by PaintHeader on each paint and emptied when there are
        /// no notes.
        /// </summary>
        private Rectangle m_newer, m_older;
        private int m_hover;               // 0 none, -1 newer, 1 older, 2 scrollbar
        private bool m_dragging;
        /// <summary>
        /// Distance from the thumb's top to the press point, so during a drag the thumb stays under
        /// the same spot of the cursor.
        /// </summary>
        private float m_dragOffset;

        private sealed class Line
        {
            /// <summary>
            /// Index into m_notes of the release this line belongs to.
            /// </summary>
            public int Release;
            public bool IsHeading;
            public string Text;
            /// <summary>
            /// Top and height in content coordinates; OnPaint subtracts the scroll offset to place
            /// them on screen.
            /// </summary>
            public float Y, H;
        }

        public ChangelogView()
        {
            // Double buffering with all painting in WM_PAINT keeps the timer-driven repaints from
            // flickering; Selectable lets the control take focus so keyboard scrolling works.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            TabStop = false;
            // Each tick eases the scroll one step; ScrollTo starts the timer and Animate stops it
            // once the target is reached.
            m_anim.Tick += delegate { Animate(); };
        }

        public void SetNotes(List<ReleaseNote> notes, string seenVersion)
        {
            m_notes = notes ?? new List<ReleaseNote>();
            m_seenVersion = seenVersion;
            // Forces DoLayout to rebuild for the new notes even when the width is unchanged.
            m_layoutWidth = -1;
            // Jumps straight to the top without animating.
            m_scroll = m_target = 0f;
            Invalidate();
        }

        public bool HasNotes { get { return m_notes.Count > 0; } }

        public void SetEmptyText(string text) { m_empty = text; Invalidate(); }

        /// Version of the release at the top of the view.
        public string TopVersion
        {
            // Null when CurrentRelease finds no heading (-1), or when its index is past the end of
            // m_notes, as can happen between SetNotes and the next layout.
            get { int r = CurrentRelease(); return r < 0 || r >= m_notes.Count ? null : m_notes[r].Version; }
        }

        /// <summary>
        /// The viewport under the header: it starts one pixel below HeaderH, leaves one pixel at
        /// the bottom, and its height never goes negative.
        /// </summary>
        private Rectangle ContentRect { get { return new Rectangle(0, HeaderH + 1, Width, Math.Max(0, Height - HeaderH - 2)); } }
        /// <summary>
        /// Zero when the content fits, so every scroll request then clamps to 0.
        /// </summary>
        private float MaxScroll { get { return Math.Max(0f, m_contentH - ContentRect.Height); } }

        /// Newer than the version the player last saw.
        private bool IsNew(ReleaseNote n)
        {
            // A null seen version tags nothing; otherwise this defers to Manifest.IsNewer with the
            // seen version and this release's version.
            return m_seenVersion != null && Manifest.IsNewer(m_seenVersion, n.Version);
        }

        /// <summary>
        /// Rebuilds m_lines and m_headingY only when the width differs from m_layoutWidth, so
        /// repaints at the same width reuse the cached measurements.
        /// </summary>
        private void DoLayout(Graphics g)
        {
            int w = Width;
            if (w == m_layoutWidth) return;
            m_layoutWidth = w;
            m_lines.Clear();
            m_headingY.Clear();
            // For a width of 400 this gives 400 - 16 - 26 - 14 = 344 pixels of wrapping width, the
            // same value OnPaint draws items with.
            float textW = w - PadX - 26 - 14;   // item indent, then scrollbar clearance
            float y = 12f;
            using (StringFormat f = new StringFormat(StringFormatFlags.LineLimit))
            {
                for (int r = 0; r < m_notes.Count; r++)
                {
                    // The gap goes only between releases, so the first heading starts at 12.
                    if (r > 0) y += ReleaseGap;
                    m_headingY.Add(y);
                    // A heading row is 26 tall but advances y by 30, leaving 4 pixels before its
                    // first item.
                    m_lines.Add(new Line { Release = r, IsHeading = true, Text = m_notes[r].Version, Y = y, H = 26f });
                    y += 30f;
                    foreach (string item in m_notes[r].Items)
                    {
                        // Measured with the same width and LineLimit flag OnPaint draws with,
                        // rounded up plus one pixel; the 10000 height only bounds the measurement.
                        float ih = (float)Math.Ceiling(g.MeasureString(item, m_itemFont, new SizeF(textW, 10000f), f).Height) + 1f;
                        m_lines.Add(new Line { Release = r, Text = item, Y = y, H = ih });
                        y += ih + ItemGap;
                    }
                }
            }
            // Leave a viewport's worth of room after the last heading so the last release can
            // scroll up to the top instead of being held back by the content height.
            m_contentH = Math.Max(y + 10f, m_headingY.Count > 1
                ? m_headingY[m_headingY.Count - 1] - StepMargin + ContentRect.Height : 0f);
            // Clamps the destination to the new MaxScroll and snaps the drawn offset to it, so a
            // relayout never leaves the view past the end or still animating. With two or more
            // releases, a last heading at 800 and a 300-pixel viewport give a content height of at
            // least 800 - 8 + 300 = 1092. That makes MaxScroll at least 792, which is exactly that
            // release's TopOf. With one release only y + 10 counts.
            m_scroll = m_target = Math.Min(m_target, MaxScroll);
        }

        /// Scroll position that puts release i at the top of the view; the first release starts at 0.
        private float TopOf(int i)
        {
            // The first release maps to 0 rather than 12 - 8 = 4, so the unscrolled view already
            // counts as showing it.
            return i == 0 ? 0f : m_headingY[i] - StepMargin;
        }

        /// The release shown at the top of the view: the last whose group top is at or above the viewport.
        private int CurrentRelease()
        {
            // Headings grow in y, so the last index that passes is the lowest heading already
            // reached; the one-pixel slack counts a release as current when the scroll sits a
            // fraction short of its top.
            int r = 0;
            for (int i = 0; i < m_headingY.Count; i++)
                if (TopOf(i) <= m_scroll + 1f) r = i;
            return m_headingY.Count == 0 ? -1 : r;
        }

        /// <summary>
        /// Adds to the target rather than the drawn offset, so several wheel notches during one
        /// animation accumulate.
        /// </summary>
        public void ScrollBy(float dy) { ScrollTo(m_target + dy, true); }

        /// A thumb drag must follow the mouse immediately, so it can turn animation off.
        private void ScrollTo(float y, bool animate = true)
        {
            // Clamped to the range 0 to MaxScroll before either path.
            m_target = Math.Max(0f, Math.Min(MaxScroll, y));
            if (!animate) { m_scroll = m_target; Invalidate(); return; }
            m_anim.Start();
        }

        private void Animate()
        {
            float d = m_target - m_scroll;
            // Snaps once less than half a pixel remains so the timer stops instead of approaching
            // the target forever.
            if (Math.Abs(d) < 0.5f)
            {
                m_scroll = m_target; m_anim.Stop();
            }
            else
            {
                // Moves 30% of the remaining distance per tick: a 100-pixel gap shrinks to 70, 49,
                // 34.3 and so on, a fast start easing into the end.
                m_scroll += d * 0.3f;
            }
            Invalidate();
        }

        /// <summary>
        /// A positive dir goes to the next release's top and does nothing on the last one.
        /// Otherwise, when the target sits more than a pixel below the current release's top, it
        /// first returns to that top, and only then goes to the previous release.
        /// </summary>
        private void Step(int dir)
        {
            if (m_headingY.Count == 0) return;
            int r = CurrentRelease();
            if (dir > 0 && r + 1 < m_headingY.Count) ScrollTo(TopOf(r + 1));
            else if (dir <= 0)
            {
                if (TopOf(r) < m_target - 1f) ScrollTo(TopOf(r));   // back up to this release's top
                else if (r > 0) ScrollTo(TopOf(r - 1));
            }
        }

        private bool CanStep(int dir)
        {
            if (m_headingY.Count == 0) return false;
            // The newer arrow stays enabled while any scroll remains, matching Step's return to
            // the current release's top; the older arrow needs a later heading to exist.
            return dir > 0 ? CurrentRelease() + 1 < m_headingY.Count : m_scroll > 0.5f;
        }

        private RectangleF ThumbRect(out RectangleF track)
        {
            Rectangle vp = ContentRect;
            // The track sits near the right edge, inset 8 pixels from the viewport's top and
            // bottom; it is filled in even when the thumb comes back empty.
            track = new RectangleF(Width - PadX + 4 - BarW, vp.Y + 8, BarW, vp.Height - 16);
            if (m_contentH <= vp.Height) return RectangleF.Empty;
            // Thumb length is the viewport's share of the content, applied to the track, with a
            // 26-pixel floor: a 284 track, 300 viewport and 1200 content give 71.
            float h = Math.Max(26f, track.Height * vp.Height / m_contentH);
            // The thumb top moves across the track's free length in proportion to m_scroll /
            // MaxScroll.
            float y = track.Y + (track.Height - h) * (MaxScroll <= 0f ? 0f : m_scroll / MaxScroll);
            return new RectangleF(track.X, y, BarW, h);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One notch of 120 scrolls 54 pixels; a positive delta, wheel turned away from the
            // user, scrolls toward the top.
            ScrollBy(-e.Delta / 120f * WheelStep);
            base.OnMouseWheel(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Claiming these keys keeps WinForms from using them for focus navigation, so they
            // reach OnKeyDown.
            switch (keyData)
            {
                case Keys.PageUp: case Keys.PageDown: case Keys.End: case Keys.Home:
                case Keys.Up: case Keys.Down:
                    return true;
                default: return base.IsInputKey(keyData);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // A page is the viewport height less 40 pixels of overlap, but at least 40.
            float page = Math.Max(40, ContentRect.Height - 40);
            switch (e.KeyCode)
            {
                case Keys.Up: ScrollBy(-36f); break;
                case Keys.Down: ScrollBy(36f); break;
                case Keys.PageUp: ScrollBy(-page); break;
                case Keys.PageDown: ScrollBy(page); break;
                case Keys.Home: ScrollTo(0f); break;
                case Keys.End: ScrollTo(MaxScroll); break;
                // Other keys go to the base handler and are not marked handled.
                default: base.OnKeyDown(e); return;
            }
            e.Handled = true;
        }

        private int HitTest(Point p)
        {
            if (m_newer.Contains(p)) return -1;
            if (m_older.Contains(p)) return 1;
            RectangleF track, thumb = ThumbRect(out track);
            // The scrollbar zone is 6 pixels wider than the track on each side and exists only
            // when a thumb is shown.
            if (!thumb.IsEmpty && new RectangleF(track.X - 6f, track.Y, track.Width + 12f, track.Height).Contains(p)) return 2;
            return 0;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (m_dragging)
            {
                RectangleF track, thumb = ThumbRect(out track);
                float span = track.Height - thumb.Height;
                // Inverts ThumbRect's placement: the thumb top (cursor minus grab offset),
                // relative to the track and divided by the free span, is scaled to MaxScroll and
                // applied without animation. Span is 0 when the thumb fills the track, so nothing
                // moves.
                if (span > 0f) ScrollTo((e.Y - m_dragOffset - track.Y) / span * MaxScroll, false);
                // While dragging, base.OnMouseMove is skipped, so MouseMove subscribers see no
                // events during a drag.
                return;
            }
            else
            {
                int h = HitTest(e.Location);
                if (h != m_hover)
                {
                    m_hover = h;
                    Cursor = (h == -1 || h == 1) ? Cursors.Hand : Cursors.Default;
                    // Only the header and the right-hand scrollbar strip repaint, because those
                    // are the only parts whose look depends on hover.
                    Invalidate(new Rectangle(0, 0, Width, HeaderH));
                    Invalidate(new Rectangle(Width - PadX - 12, HeaderH, PadX + 12, Height - HeaderH));
                }
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            m_hover = 0;
            Cursor = Cursors.Default;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) { base.OnMouseDown(e); return; }
            // Takes focus so the keys in OnKeyDown work after a click.
            Focus();
            int target = HitTest(e.Location);
            // A press on a disabled arrow does nothing.
            if (target == -1 && CanStep(-1)) Step(-1);
            else if (target == 1 && CanStep(1)) Step(1);
            else if (target == 2)
            {
                RectangleF track, thumb = ThumbRect(out track);
                if (thumb.Contains(e.Location)) { m_dragging = true; m_dragOffset = e.Y - thumb.Y; Capture = true; }
                else ScrollBy(e.Y < thumb.Y ? -ContentRect.Height + 40 : ContentRect.Height - 40);
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Ends any drag and releases the capture taken in OnMouseDown.
            m_dragging = false;
            Capture = false;
            base.OnMouseUp(e);
        }

        protected override void OnResize(EventArgs e)
        {
            // The width may have changed, so the next paint relayouts; ResizeRedraw ensures that
            // paint happens.
            m_layoutWidth = -1;
            base.OnResize(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The control owns these fonts and the timer, so it frees them with itself.
            if (disposing) { m_anim.Dispose(); m_titleFont.Dispose(); m_versionFont.Dispose(); m_itemFont.Dispose();
                m_smallFont.Dispose(); m_navFont.Dispose(); m_tagFont.Dispose(); }
            base.Dispose(disposing);
        }

        private static string FormatDate(string iso)
        {
            DateTime d;
            // Only yyyy-MM-dd parses; null or any other form gives an empty string, so no date is
            // drawn.
            if (iso == null || !DateTime.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out d))
                return "";
            // Day without a leading zero, full month name from the invariant culture, then the
            // four-digit year.
            return d.ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Layout must run before the header, since PaintHeader reads CurrentRelease and
            // CanStep, which depend on m_headingY.
            DoLayout(g);
            PaintHeader(g);

            Rectangle vp = ContentRect;
            // Saving the state lets the viewport clip be undone, including on the early return
            // when there are no notes.
            GraphicsState state = g.Save();
            g.SetClip(vp);

            if (m_notes.Count == 0)
            {
                using (Font f = Theme.Sans(12.5f, FontStyle.Italic))
                using (Brush brush = new SolidBrush(Theme.TextDim))
                    g.DrawString(m_empty, f, brush, new RectangleF(PadX, vp.Y + 14, Width - PadX * 2, vp.Height - 20));
                g.Restore(state);
                return;
            }

            // Screen y of content position 0.
            float top = vp.Y - m_scroll;
            float x = PadX;
            float textW = Width - PadX - 26 - 14;

            using (Brush title = new SolidBrush(Theme.Text))
            using (Brush dim = new SolidBrush(Theme.TextDim))
            using (Brush accent = new SolidBrush(Theme.AccentLight))
            using (Pen barPen = new Pen(Color.FromArgb(54, 59, 70), 1f))
            using (StringFormat wrap = new StringFormat(StringFormatFlags.LineLimit))
            using (StringFormat far = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            using (StringFormat center = new StringFormat { LineAlignment = StringAlignment.Center })
            {
                foreach (Line line in m_lines)
                {
                    float sy = top + line.Y;
                    if (sy > vp.Bottom || sy + line.H < vp.Top) continue;   // cull off-screen lines

                    if (line.IsHeading)
                    {
                        ReleaseNote note = m_notes[line.Release];
                        if (line.Release > 0)
                            g.DrawLine(barPen, x, sy - StepMargin - 1f, Width - PadX - BarW - BarW, sy - StepMargin - 1f);
                        RectangleF headRect = new RectangleF(x, sy, textW + 14f, line.H);
                        g.DrawString(note.Version, m_versionFont, title, headRect, center);
                        // The version's drawn width places the NEW tag 6 pixels after the text.
                        float vw = g.MeasureString(note.Version, m_versionFont).Width;
                        if (IsNew(note)) PaintTag(g, "NEW", headRect.X + vw + 6f, sy + line.H / 2f);
                        // The date is right-aligned in the same row and is left blank when
                        // FormatDate cannot parse it.
                        g.DrawString(FormatDate(note.Date), m_smallFont, dim, headRect, far);
                    }
                    else
                    {
                        // A 6-pixel diamond bullet centred 7.5 pixels below the item's top.
                        float mid = sy + 7.5f;
                        using (GraphicsPath dia = new GraphicsPath())
                        {
                            dia.AddPolygon(new[] { new PointF(x + 4f, mid - 3f), new PointF(x + 7f, mid), new PointF(x + 4f, mid + 3f), new PointF(x + 1f, mid) });
                            g.FillPath(accent, dia);
                        }
                        g.DrawString(line.Text, m_itemFont, title, new RectangleF(x + 14f, sy, textW, line.H + 2f), wrap);
                    }
                }
            }

            // thin fades where content is cut by the viewport
            Color shade = Color.FromArgb(255, 10, 13, 18);
            // The top fade shows only once scrolled down, the bottom fade only while more content
            // lies below; both stop short of the scrollbar strip.
            if (m_scroll > 0.5f)
                using (LinearGradientBrush fade = new LinearGradientBrush(new RectangleF(0, vp.Y - 1, Width, 14), Color.FromArgb(210, shade), Color.FromArgb(0, shade), 90f))
                    g.FillRectangle(fade, 0, vp.Y, Width - PadX, 13);
            if (m_scroll < MaxScroll - 0.5f)
                using (LinearGradientBrush fade = new LinearGradientBrush(new RectangleF(0, vp.Bottom - 15, Width, 16), Color.FromArgb(0, shade), Color.FromArgb(220, shade), 90f))
                    g.FillRectangle(fade, 0, vp.Bottom - 14, Width - PadX, 14);

            RectangleF trackRect, thumbRect = ThumbRect(out trackRect);
            // An empty thumb means the content fits, so no scrollbar is drawn.
            if (!thumbRect.IsEmpty)
            {
                using (GraphicsPath track = Theme.RoundRect(trackRect, 3f, 3f, 3f, 3f))
                using (Brush tb = new SolidBrush(Color.FromArgb(255, 7, 9, 13))) g.FillPath(tb, track);
                using (GraphicsPath thumb = Theme.RoundRect(thumbRect, 3f, 3f, 3f, 3f))
                using (Brush tb = new SolidBrush(m_dragging || m_hover == 2 ? Theme.BorderLight : Theme.Border)) g.FillPath(tb, thumb);
            }
            g.Restore(state);
        }

        private void PaintTag(Graphics g, string tag, float x, float cy)
        {
            SizeF size = g.MeasureString(tag, m_tagFont);
            // A pill 16 pixels tall centred on cy and 6 pixels wider than the text.
            RectangleF r = new RectangleF(x, cy - 8f, size.Width + 6f, 16f);
            using (GraphicsPath path = Theme.RoundRect(r, 3f, 3f, 3f, 3f))
            using (Brush fill = new SolidBrush(Color.FromArgb(60, Theme.AccentDark)))
            using (Pen pen = new Pen(Theme.AccentLight))
            using (Brush tb = new SolidBrush(Theme.AccentLight))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
                g.DrawString(tag, m_tagFont, tb, new RectangleF(r.X, r.Y + 0.5f, r.Width, r.Height), center);
            }
        }

        private void PaintHeader(Graphics g)
        {
            using (Brush sh = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
            using (Brush tb = new SolidBrush(Theme.Text))
            using (StringFormat text = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
            {
                // The title is drawn twice: a dark shadow offset 1 right and 1.5 down, then the
                // text over it.
                RectangleF lr = new RectangleF(PadX - 1, 0, Width / 2f, HeaderH);
                g.DrawString("What's new", m_titleFont, sh, new RectangleF(lr.X + 1f, lr.Y + 1.5f, lr.Width, lr.Height), text);
                g.DrawString("What's new", m_titleFont, tb, lr, text);
            }
            // With no notes the arrows are cleared, so HitTest finds no button.
            if (m_notes.Count == 0) { m_newer = m_older = Rectangle.Empty; return; }
            string cur = TopVersion ?? "";
            int w = (int)Math.Ceiling(g.MeasureString(cur, m_navFont).Width) + 8;
            int btn = 26, h = 24, y = (HeaderH - h) / 2;
            // Laid out right to left: the older arrow at the right edge, the version label to its
            // left, the newer arrow left of that. HitTest uses these rectangles until the next
            // paint.
            m_older = new Rectangle(Width - PadX + 6 - btn, y, btn, h);
            Rectangle counter = new Rectangle(m_older.X - w, y, w, h);
            m_newer = new Rectangle(counter.X - btn, y, btn, h);
            PaintArrow(g, m_newer, false, CanStep(-1), m_hover == -1);
            PaintArrow(g, m_older, true, CanStep(1), m_hover == 1);
            using (Brush tb = new SolidBrush(Theme.TextDim))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(cur, m_navFont, tb, counter, center);
        }

        private static void PaintArrow(Graphics g, Rectangle r, bool right, bool enabled, bool hover)
        {
            // Only an enabled, hovered arrow gets the raised background.
            if (enabled && hover)
                using (GraphicsPath b = Theme.RoundRect(new RectangleF(r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2), 4f, 4f, 4f, 4f))
                using (LinearGradientBrush fill = new LinearGradientBrush(r, Color.FromArgb(58, 66, 82), Color.FromArgb(24, 28, 36), 90f))
                using (Pen pen = new Pen(Theme.Border))
                {
                    g.FillPath(fill, b);
                    g.DrawPath(pen, b);
                }
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, s = 4.5f;
            using (Pen pen = new Pen(enabled ? Theme.AccentLight : Color.FromArgb(90, Theme.TextDim), 2f))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // With right set the two ends sit left of the tip, so the chevron points right
                // toward older releases; otherwise it points left.
                float off = right ? -s / 2f : s / 2f;
                g.DrawLines(pen, new[] { new PointF(cx + off, cy - s), new PointF(cx - off, cy), new PointF(cx + off, cy + s) });
            }
        }
    }
}
