/*
 * Draws an owner-painted on/off switch with its caption to the right and animates the knob between
 * states. Checked sets _on at once, while a 15 ms timer eases _pos towards 0 or 1 and repaints
 * each tick; OnPaint reads _pos to blend colours and place the knob, so the picture briefly lags
 * the logical state. Sizes scale with device DPI through K, and the control refits itself to its
 * text whenever text or font changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PstSearch.Core
{
    /// <summary>Przełącznik w kształcie pigułki z animowaną kulką; przełącza się kliknięciem lub spacją.
    /// Kolory bierze z aktywnego motywu.</summary>
    public sealed class ToggleSwitch : Control
    {
        private readonly Timer _timer = new Timer { Interval = 15 };
        private bool _on, _hover;
        private float _pos; // 0=wyłączony, 1=włączony

        public event EventHandler CheckedChanged;

        public ToggleSwitch()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 9f);
            _timer.Tick += (s, e) =>
            {
                float target = _on ? 1f : 0f;
                // Each tick closes 45% of the remaining gap, e.g. from 0 the position goes 0.45,
                // 0.6975, 0.834, and it snaps to the target once within 0.02, which stops the
                // timer.
                _pos += (target - _pos) * 0.45f;
                if (Math.Abs(target - _pos) < 0.02f) { _pos = target; _timer.Stop(); }
                Invalidate();
            };
            Size = GetPreferredSize(Size.Empty);
        }

        public bool Checked
        {
            get { return _on; }
            set
            {
                if (_on == value) return;
                _on = value;
                // Without a window handle the knob jumps straight to its end position; otherwise
                // restarting the timer animates from wherever _pos is, so a quick second toggle
                // reverses the slide midway.
                if (!IsHandleCreated) { _pos = value ? 1 : 0; Invalidate(); }
                else { _timer.Stop(); _timer.Start(); }
                // Raised on every real change, whether from code, a click or the space key;
                // assigning the current value returns early and raises nothing.
                EventHandler h = CheckedChanged; if (h != null) h(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Scale relative to 96 DPI and never below 1, so at 144 DPI K is 1.5 and the 40 by 20
        /// track becomes 60 by 30.
        /// </summary>
        float K { get { try { return Math.Max(1f, Dpi() / 96f); } catch (MissingMethodException) { return 1f; } } }

        // Mono's Windows Forms has no DeviceDpi; the JIT fails on this method alone, so K can catch it.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        int Dpi() { return DeviceDpi; }
        int TrackW { get { return (int)Math.Round(40 * K); } }
        int TrackH { get { return (int)Math.Round(20 * K); } }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // Width is track plus a scaled 10 px gap plus the single-line text width plus 2;
            // height is the larger of the track with 4 px margin and the text height.
            Size t = TextRenderer.MeasureText(Text ?? "", Font, new Size(10000, 100), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return new Size(TrackW + (int)Math.Round(10 * K) + t.Width + 2, Math.Max(TrackH + (int)Math.Round(4 * K), t.Height));
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Size = GetPreferredSize(Size.Empty); Invalidate(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Size = GetPreferredSize(Size.Empty); Invalidate(); }
        protected override void OnClick(EventArgs e) { base.OnClick(e); Checked = !Checked; }
        protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) { Checked = !Checked; e.Handled = true; } base.OnKeyDown(e); }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void Dispose(bool disposing) { if (disposing) _timer.Dispose(); base.Dispose(disposing); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's colour lets the rounded track corners blend in; Theme.W is
            // used only when there is no parent.
            Color bg = Parent != null ? Parent.BackColor : Theme.W;
            g.Clear(bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int w = TrackW, h = TrackH;
            int y = (Height - h) / 2;
            Rectangle track = new Rectangle(1, y, w - 2, h - 1);
            Color offFill = Theme.C(120, 120, 120), offLine = offFill;
            // As _pos goes from 0 to 1 the fill fades from the background to the accent and the
            // outline from grey to the accent, so the off state shows just a grey outline.
            Color onFill = Theme.Mix(bg, _hover ? Theme.AccentHover : Theme.Accent, _pos);
            Color onLine = Theme.Mix(offLine, _hover ? Theme.AccentHover : Theme.Accent, _pos);
            using (GraphicsPath p = Pill(track))
            using (SolidBrush fb = new SolidBrush(onFill))
            using (Pen lp = new Pen(onLine, Math.Max(1f, K)))
            {
                g.FillPath(fb, p);
                g.DrawPath(lp, p);
            }
            // The knob grows from half the track height when off to 62% when on; at h=20, d goes
            // from 10 to 12 and pad from 5 to 4.
            int d = (int)Math.Round(h * (0.5f + 0.12f * _pos));
            int pad = (h - d) / 2;
            int startX = 1 + pad, endX = w - 1 - pad - d;
            int knobX = (int)Math.Round(startX + (endX - startX) * _pos);
            using (SolidBrush knob = new SolidBrush(Theme.Mix(Theme.C(90, 90, 90), Color.White, _pos)))
                g.FillEllipse(knob, knobX, y + (h - d) / 2, d, d);

            Rectangle tr = new Rectangle(w + (int)Math.Round(10 * K), 0, Math.Max(1, Width - w - (int)Math.Round(10 * K)), Height);
            TextRenderer.DrawText(g, Text ?? "", Font, tr, ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, new Rectangle(0, 0, Width, Height));
        }

        private static GraphicsPath Pill(Rectangle r)
        {
            GraphicsPath p = new GraphicsPath();
            int d = r.Height;
            p.AddArc(r.X, r.Y, d, d, 90, 180);
            p.AddArc(r.Right - d, r.Y, d, d, 270, 180);
            p.CloseFigure();
            return p;
        }
    }
}
