/*
 * Draws a custom button in one of two styles: a menu bar with a gradient face and left-aligned
 * text, or a bare glyph drawn as a cross or a dash. The mouse, focus and enabled handlers only
 * update the hover and pressed flags and request a repaint, and `OnPaint` derives every colour
 * from those flags plus `Primary` and `Enabled`. The background is copied from the parent's
 * background image so the face appears to float over it. Click fires from the mouse as usual, and
 * also from the Space key and `PerformClick`, but only while the button is enabled.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Redux.Launcher
{
    /// <summary>
    /// A button drawn in the launcher's own language. Hover, pressed and focus
    /// states come from the control itself (MouseEnter/Down, PaintBackground,
    /// focus) rather than being baked into every draw call, so the artwork has
    /// exactly one place to change.
    /// </summary>
    internal sealed class SpaceButton : Control
    {
        /// <summary>
        /// `Menu` paints the tapered face with text, while `Glyph` skips the face and text and
        /// draws only `Glyph`.
        /// </summary>
        public enum Kind { Menu, Glyph }

        public Kind Style = Kind.Menu;
        public bool Primary;
        /// <summary>
        /// A false value passes a zero taper for that edge to `Theme.RoundRect`; a false
        /// `RoundBottom` also adds a dark line along the bottom.
        /// </summary>
        public bool RoundTop = true, RoundBottom = true;
        /// <summary>
        /// 'x' draws a cross with a red hover tint; any other character draws a horizontal dash.
        /// </summary>
        public char Glyph;

        /// <summary>
        /// `m_down` is set only by the left mouse button and is cleared on mouse up or leave, so
        /// dragging off the button does not leave it drawn as pressed.
        /// </summary>
        private bool m_hover, m_down;

        public SpaceButton()
        {
            // All drawing happens in the paint overrides with double buffering, so hover repaints
            // do not flicker. `Selectable` lets the button take focus, which the focus highlight
            // and Space key handling depend on.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
        }

        /// <summary>Fires Click only while Enabled, the way Button does.</summary>
        public new void PerformClick()
        {
            // A disabled button ignores this call, just as it ignores clicks from the Space key.
            if (Enabled) OnClick(EventArgs.Empty);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Disabled buttons use a grey text colour and drop their highlight, so the button must
            // repaint when this changes.
            Invalidate();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The text is drawn in `OnPaint`, so a change of text needs a repaint.
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) { m_hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { m_hover = false; m_down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { m_down = true; Invalidate(); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) { m_down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override bool IsInputKey(Keys keyData)
        {
            // Treating Space as an input key lets it reach `OnKeyUp` here instead of being
            // consumed by dialog key handling.
            return keyData == Keys.Space || base.IsInputKey(keyData);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Click fires on key release, not on key press.
            if (e.KeyCode == Keys.Space && Enabled) OnClick(EventArgs.Empty);
            base.OnKeyUp(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The source rectangle is this control's bounds in parent coordinates. It lines up
            // with the parent's image when that image is painted 1:1 from the parent's origin.
            var bg = Parent != null ? Parent.BackgroundImage : null;
            if (bg != null)
            {
                e.Graphics.DrawImage(bg, new Rectangle(0, 0, Width, Height),
                                     new Rectangle(Left, Top, Width, Height), GraphicsUnit.Pixel);
            }
            else
            {
                // With no parent image, the button fills with the theme's space colour.
                e.Graphics.Clear(Theme.Space);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Quality(g);

            if (Style == Kind.Glyph)
            {
                PaintGlyph(g);
                return;
            }

            // The button is highlighted on hover, or when it has focus and focus cues are showing,
            // as after keyboard navigation.
            bool hot = Enabled && (m_hover || (Focused && ShowFocusCues));
            // The taper is 42% of the height, capped at 18 px: a 30 px button tapers 12.6 px,
            // while a 50 px button would taper 21 px and is capped to 18.
            float taper = Math.Min(Height * 0.42f, 18f);
            // Starting at x = -2 pushes the left outline just outside the control. The half-pixel
            // offsets centre the 1 px strokes on pixel rows.
            RectangleF faceRect = new RectangleF(-2, .5f, Width - 1.5f, Height - 1);
            using (GraphicsPath faceP = Theme.RoundRect(faceRect, 0, RoundTop ? taper : 0, RoundBottom ? taper : 0, 0))
            {
                // Face gradient: base colour at the top, deepened to the bottom.
                Color top = hot ? Color.FromArgb(240, 52, 62, 80) : Color.FromArgb(235, 40, 45, 56);
                Color bottom = hot ? Color.FromArgb(240, 16, 22, 34) : Color.FromArgb(235, 11, 13, 18);
                // While pressed, the face is darker at the top than at the bottom, the reverse of
                // the normal gradient, so it reads as pushed in.
                if (m_down && Enabled)
                {
                    top = Color.FromArgb(240, 24, 28, 38);
                    bottom = Color.FromArgb(240, 34, 40, 54);
                }
                using (var face = new LinearGradientBrush(new RectangleF(0, 0, Width, Height), top, bottom, 90f))
                    g.FillPath(face, faceP);

                // Top inner highlight: a thin lit edge along the upper half.
                using (var gloss = new LinearGradientBrush(new RectangleF(0, 0, Width, Height / 2f + 1),
                                                           Color.FromArgb(hot ? 38 : 26, 255, 255, 255),
                                                           Color.FromArgb(0, 255, 255, 255), 90f))
                {
                    // Clipping limits the gloss to the upper half, whatever the shape of the face
                    // path.
                    g.SetClip(new RectangleF(0, 0, Width, Height / 2f));
                    g.FillPath(gloss, faceP);
                    g.ResetClip();
                }

                // Orange accent for Install/Play; cool steel for everything else.
                if (Primary && Enabled)
                {
                    // The accent fades from fully transparent at the top to `AccentDark` at the
                    // bottom, at 60 alpha normally and 90 when highlighted.
                    using (var accent = new LinearGradientBrush(new RectangleF(0, 0, Width, Height),
                                                                Color.FromArgb(0, Theme.AccentDark),
                                                                Color.FromArgb(hot ? 90 : 60, Theme.AccentDark), 90f))
                        g.FillPath(accent, faceP);
                }

                // The border colour is chosen in order: the accent for an enabled primary button,
                // then a steel blue when highlighted, then `Theme.Border`.
                using (var border = new Pen(Primary && Enabled
                                                ? Color.FromArgb(hot ? 255 : 200, Theme.AccentLight)
                                                : (hot ? Color.FromArgb(220, 150, 175, 220) : Color.FromArgb(200, Theme.Border)), 1f))
                    g.DrawPath(border, faceP);

                // With `RoundTop`, the rim line stops one taper short of the right edge, ending
                // where the top edge is cut.
                using (var rim = new Pen(Color.FromArgb(hot ? 90 : 55, 255, 255, 255), 1f))
                    g.DrawLine(rim, 2f, 1.5f, Width - (RoundTop ? taper : 2f), 1.5f);
            }

            // Squared bottom where it meets the boundary below.
            if (!RoundBottom)
            {
                // Draws a dark line along the bottom of a squared-off button.
                using (var shadow = new Pen(Color.FromArgb(220, 4, 5, 8), 2f))
                    g.DrawLine(shadow, 0, Height - 1, Width - 1, Height - 1);
            }

            // Disabled grey takes precedence over the primary text colour.
            Color fore = !Enabled ? Color.FromArgb(110, 116, 128)
                       : Primary ? Color.FromArgb(255, 248, 236) : Theme.Text;
            using (Brush shadowB = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
            using (Brush text = new SolidBrush(fore))
            using (var sf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center,
                                               Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                // Text starts 24 px in and keeps a 6 px right margin; long text is cut with an
                // ellipsis rather than wrapped.
                RectangleF tr = new RectangleF(24, 0, Width - 30, Height);
                // The shadow is drawn first, offset by (1, 1.5), so the text is painted over it.
                g.DrawString(Text, Font, shadowB, new RectangleF(tr.X + 1, tr.Y + 1.5f, tr.Width, tr.Height), sf);
                g.DrawString(Text, Font, text, tr, sf);
            }
        }

        private void PaintGlyph(Graphics g)
        {
            // A bare glyph; on hover a tinted square lights up behind it.
            if (m_hover)
            {
                // Hovering over the cross fills the button with a translucent red; any other glyph
                // gets a faint white fill.
                using (Brush b = new SolidBrush(Glyph == 'x'
                    ? Color.FromArgb(150, 170, 40, 30)
                    : Color.FromArgb(60, 255, 255, 255)))
                    g.FillRectangle(b, 0, 0, Width, Height);
            }
            // With s = 6, the cross spans 12 px in each direction around the centre.
            float cx = Width / 2f, cy = Height / 2f, s = 6;
            using (var pen = new Pen(m_hover ? Color.White : Color.FromArgb(215, 220, 228), 1.8f))
            {
                if (Glyph == 'x')
                {
                    g.DrawLine(pen, cx - s, cy - s, cx + s, cy + s);
                    g.DrawLine(pen, cx - s, cy + s, cx + s, cy - s);
                }
                else
                {
                    // The dash sits half a pixel below the centre line.
                    g.DrawLine(pen, cx - s, cy + .5f, cx + s, cy + .5f);
                }
            }
        }
    }
}
