/*
 * A ComboBox subclass that lists language names, paints a small flag before each one and reports
 * the chosen language code through LanguageChosen. Codes and Names are parallel arrays, so an
 * item's index in the list is also the index of its code, and both OnDrawItem and
 * OnSelectedIndexChanged map an index back to Codes. The constructor measures screen DPI before
 * anything else, and all pixel offsets then go through Sc. DrawFlag picks a drawing by code, using
 * Bands, Cross or inline shapes, and then outlines the rectangle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PstSearch.Core
{
    /// <summary>
    /// Language selector with a painted flag next to each name — for the dropdown AND the
    /// closed control. Standard ComboBox OwnerDrawFixed dropdown (list opens downward and is
    /// scrollable), colored via Theme.W/Text.
    /// Flags are Graphics-only (no image resources), so this stays runtime-agnostic.
    /// </summary>
    public sealed class LangPicker : ComboBox
    {
        /// <summary>
        /// Stays false until the constructor has set the initial SelectedIndex, so that first
        /// selection does not raise LanguageChosen.
        /// </summary>
        bool _init;
        // High-DPI scale (1.0 at 96 dpi). ItemHeight and flag/text offsets are in device
        // pixels, so a fixed 22/36/5 px lands on the wrong rows once Windows runs at 125 %/
        // 150 % — the list selector then drifts off "its" level. Scale everything once.
        readonly float _k = 1f;
        int Sc(int v)
        {
            // Scales a 96-dpi pixel value; at 144 dpi _k is 1.5, so Sc(22) gives 33 and Sc(36)
            // gives 54.
            return (int)Math.Round(v * _k);
        }
        /// <summary>
        /// Codes and Names must keep the same length and order: index i of each array and combo
        /// item i all describe the same language.
        /// </summary>
        static readonly string[] Codes = new[] { "pl", "en", "cs", "da", "de", "es", "fr", "it", "ko", "hu", "nl", "no", "ro", "ru", "sl", "sk", "sv", "uk", "zh" };
        static readonly string[] Names = new[] { "Polski", "English (US)", "Čeština", "Dansk", "Deutsch", "Español", "Français", "Italiano", "한국어", "Magyar", "Nederlands", "Norsk", "Română", "Русский", "Slovenščina", "Slovenčina", "Svenska", "Українська", "简体中文" };

        /// <summary>
        /// Raised with the code of the newly selected item, and only after construction has
        /// finished.
        /// </summary>
        public event Action<string> LanguageChosen;

        public LangPicker(string current)
        {
            // The screen's device context (window handle zero) supplies DpiX. Math.Max keeps the
            // scale at 1 or above, so nothing shrinks below 96 dpi, and any exception falls back
            // to 1.
            try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) _k = Math.Max(1f, g.DpiX / 96f); } catch { _k = 1f; }
            DropDownStyle = ComboBoxStyle.DropDownList;
            // OwnerDrawFixed sends painting of every list item and of the closed face through
            // OnDrawItem, at the fixed ItemHeight.
            DrawMode = DrawMode.OwnerDrawFixed;
            BackColor = Theme.W; ForeColor = Theme.Text;
            ItemHeight = Sc(22);
            MaxDropDownItems = 12;
            Items.AddRange(Names);
            // A null code is treated as empty and matching ignores case, so "DE" finds index 4. An
            // unknown code gives -1, which selects index 1, "en".
            int ix = Array.IndexOf(Codes, (current ?? "").ToLowerInvariant());
            SelectedIndex = ix >= 0 ? ix : 1;
            // Set only after the SelectedIndex assignment above, so that assignment does not fire
            // LanguageChosen.
            _init = true;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            // e.Index is -1 when nothing is selected; then only the background and focus rectangle
            // are drawn.
            if (e.Index >= 0 && e.Index < Codes.Length)
            {
                // The flag is 24x16 scaled and centered vertically; at 96 dpi with a 22 px row,
                // its top sits (22-16)/2 = 3 px down.
                DrawFlag(e.Graphics, Codes[e.Index],
                    new Rectangle(e.Bounds.X + Sc(5), e.Bounds.Y + (e.Bounds.Height - Sc(16)) / 2, Sc(24), Sc(16)));
                // Text starts 36 scaled pixels in, 7 px past the flag's right edge at 29. The
                // width is floored at 10 so a narrow control never gets a negative width.
                TextRenderer.DrawText(e.Graphics, Names[e.Index], e.Font,
                    new Rectangle(e.Bounds.X + Sc(36), e.Bounds.Y, Math.Max(10, e.Bounds.Width - Sc(36)), e.Bounds.Height),
                    e.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            e.DrawFocusRectangle();
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            // The SelectedIndex >= 0 check keeps -1 from indexing Codes when the selection is
            // cleared.
            if (_init && SelectedIndex >= 0 && LanguageChosen != null) LanguageChosen(Codes[SelectedIndex]);
        }

        // ---------------- flag drawing (flat bands, no images) ----------------

        static void Bands(Graphics g, Rectangle r, bool horizontal, params Color[] cols)
        {
            // Each band edge is (i*size)/n in integer math, and each band's size is the difference
            // of consecutive edges, so bands tile with no gaps. For a height of 16 and three
            // colors the edges are 0, 5, 10, 16, giving heights 5, 5, 6.
            for (int i = 0; i < cols.Length; i++)
            {
                using (var b = new SolidBrush(cols[i]))
                {
                    if (horizontal) g.FillRectangle(b, r.X, r.Y + (i * r.Height) / cols.Length, r.Width, ((i + 1) * r.Height) / cols.Length - (i * r.Height) / cols.Length);
                    else g.FillRectangle(b, r.X + (i * r.Width) / cols.Length, r.Y, ((i + 1) * r.Width) / cols.Length - (i * r.Width) / cols.Length, r.Height);
                }
            }
        }

        static void Cross(Graphics g, Rectangle r, Color bg, Color cross, Color inner)
        {
            using (var b = new SolidBrush(bg)) g.FillRectangle(b, r);
            // The vertical bar is centered at 3/8 of the width and the horizontal bar at
            // mid-height, with thickness a quarter of the height (at least 2). For 24x16: vx=9,
            // t=4, hy=6, so the vertical bar covers x 7 to 10.
            int vx = r.X + (r.Width * 3) / 8, t = Math.Max(2, r.Height / 4), hy = r.Y + (r.Height - t) / 2;
            using (var b = new SolidBrush(cross))
            {
                g.FillRectangle(b, vx - t / 2, r.Y, t, r.Height);
                g.FillRectangle(b, r.X, hy, r.Width, t);
            }
            // Color.Empty means no inner cross; otherwise a bar half as thick is drawn over the
            // first one along the same centers.
            if (inner != Color.Empty)
            {
                int t2 = Math.Max(1, t / 2);
                using (var b = new SolidBrush(inner))
                {
                    g.FillRectangle(b, vx - t2 / 2, r.Y, t2, r.Height);
                    g.FillRectangle(b, r.X, r.Y + (r.Height - t2) / 2, r.Width, t2);
                }
            }
        }

        public static void DrawFlag(Graphics g, string code, Rectangle r)
        {
            // Any code not listed here, including "en", falls to the default striped drawing.
            switch (code)
            {
                case "de": Bands(g, r, true, Color.Black, Color.FromArgb(221, 0, 0), Color.FromArgb(255, 206, 0)); break;
                case "uk": Bands(g, r, true, Color.FromArgb(0, 87, 183), Color.FromArgb(255, 215, 0)); break;
                case "fr": Bands(g, r, false, Color.FromArgb(0, 85, 164), Color.White, Color.FromArgb(239, 65, 53)); break;
                case "es": // Spain = two red halves + yellow middle strip
                    using (var b = new SolidBrush(Color.FromArgb(170, 21, 27))) g.FillRectangle(b, r);
                    // The middle strip starts a quarter of the way down and is half the height
                    // tall.
                    using (var b = new SolidBrush(Color.FromArgb(241, 191, 0))) g.FillRectangle(b, r.X, r.Y + r.Height / 4, r.Width, r.Height / 2);
                    break;
                case "it": Bands(g, r, false, Color.FromArgb(0, 146, 70), Color.White, Color.FromArgb(206, 43, 55)); break;
                case "hu": Bands(g, r, true, Color.FromArgb(205, 42, 62), Color.White, Color.FromArgb(67, 111, 77)); break;
                case "nl": Bands(g, r, true, Color.FromArgb(174, 28, 40), Color.White, Color.FromArgb(33, 70, 139)); break;
                case "ro": Bands(g, r, false, Color.FromArgb(0, 43, 127), Color.FromArgb(252, 209, 22), Color.FromArgb(206, 17, 38)); break;
                case "ru": Bands(g, r, true, Color.White, Color.FromArgb(0, 57, 166), Color.FromArgb(213, 43, 30)); break;
                case "sl":
                    Bands(g, r, true, Color.White, Color.FromArgb(0, 0, 153), Color.FromArgb(237, 28, 36));
                    // The Math.Max floors keep the emblem visible when the rectangle is very
                    // small.
                    int sq = Math.Max(4, r.Width / 5), sh = Math.Max(5, r.Height * 5 / 12);
                    using (var b = new SolidBrush(Color.FromArgb(0, 0, 153))) g.FillRectangle(b, r.X + r.Width / 12, r.Y + r.Height / 8, sq, sh);
                    g.FillRectangle(Brushes.White, r.X + r.Width / 12 + sq / 2, r.Y + r.Height / 8 + 1, 1, sh - 2);
                    g.DrawRectangle(Pens.White, r.X + r.Width / 12, r.Y + r.Height / 8, sq, sh);
                    break;
                case "sk":
                    Bands(g, r, true, Color.White, Color.FromArgb(11, 78, 160), Color.FromArgb(238, 28, 37));
                    int cw = Math.Max(5, r.Width / 4), ch = Math.Max(6, r.Height * 7 / 12);
                    int ox = r.X + r.Width / 8, oy = r.Y + (r.Height - ch) / 2;
                    using (var b = new SolidBrush(Color.FromArgb(238, 28, 37))) g.FillRectangle(b, ox, oy, cw, ch);
                    g.DrawRectangle(Pens.White, ox, oy, cw, ch);
                    g.FillRectangle(Brushes.White, ox + cw / 2, oy + 1, 1, ch - 2);
                    g.FillRectangle(Brushes.White, ox + 1, oy + ch / 3, cw - 2, 1);
                    break;
                case "cs":
                    Bands(g, r, true, Color.White, Color.FromArgb(215, 20, 26));
                    using (var b = new SolidBrush(Color.FromArgb(17, 69, 126)))
                        g.FillPolygon(b, new[] { new Point(r.X, r.Y), new Point(r.X + r.Width / 2, r.Y + r.Height / 2), new Point(r.X, r.Y + r.Height) });
                    break;
                case "da": Cross(g, r, Color.FromArgb(198, 12, 48), Color.White, Color.Empty); break;
                case "no": Cross(g, r, Color.FromArgb(186, 12, 47), Color.White, Color.FromArgb(0, 32, 91)); break;
                case "sv": Cross(g, r, Color.FromArgb(0, 106, 167), Color.FromArgb(254, 204, 0), Color.Empty); break;
                case "ko":
                    g.FillRectangle(Brushes.White, r);
                    int tg = Math.Max(4, r.Height / 2);
                    Rectangle tgk = new Rectangle(r.X + (r.Width - tg) / 2, r.Y + (r.Height - tg) / 2, tg, tg);
                    // FillPie angles run clockwise from the positive x-axis, so 180 to 360 degrees
                    // fills the upper half and 0 to 180 the lower half.
                    using (var b = new SolidBrush(Color.FromArgb(205, 46, 58))) g.FillPie(b, tgk, 180, 180);
                    using (var b = new SolidBrush(Color.FromArgb(0, 71, 160))) g.FillPie(b, tgk, 0, 180);
                    break;
                case "zh":
                    using (var b = new SolidBrush(Color.FromArgb(222, 41, 16))) g.FillRectangle(b, r);
                    using (var b = new SolidBrush(Color.FromArgb(255, 222, 0))) g.FillEllipse(b, r.X + r.Width / 6, r.Y + r.Height / 5, Math.Max(3, r.Height / 3), Math.Max(3, r.Height / 3));
                    break;
                case "pl":
                    g.FillRectangle(Brushes.White, r.X, r.Y, r.Width, r.Height / 2);
                    // Height minus half height covers the leftover row when the height is odd.
                    using (var b = new SolidBrush(Color.FromArgb(220, 20, 60))) g.FillRectangle(b, r.X, r.Y + r.Height / 2, r.Width, r.Height - r.Height / 2);
                    break;
                default: // en (US)
                    // Seven alternating stripes, red on even indices, with edges computed as in
                    // Bands.
                    for (int i = 0; i < 7; i++)
                    {
                        int y0 = r.Y + (i * r.Height) / 7, y1 = r.Y + ((i + 1) * r.Height) / 7;
                        using (var b = new SolidBrush(i % 2 == 0 ? Color.FromArgb(178, 34, 52) : Color.White)) g.FillRectangle(b, r.X, y0, r.Width, y1 - y0);
                    }
                    // The corner block is 42% of the width and 4/7 of the height; for 24x16 that
                    // is uw=10, uh=9.
                    int uw = (r.Width * 42) / 100, uh = (r.Height * 4) / 7;
                    using (var b = new SolidBrush(Color.FromArgb(60, 59, 110))) g.FillRectangle(b, r.X, r.Y, uw, uh);
                    // A 3x3 grid of 1-px dots, spaced (size-4)/3 apart with a floor of 1 so the
                    // dots never overlap at zero spacing.
                    for (int c = 0; c < 3; c++)
                        for (int r2 = 0; r2 < 3; r2++)
                            g.FillRectangle(Brushes.White, r.X + 2 + (c * Math.Max(1, (uw - 4) / 3)), r.Y + 2 + (r2 * Math.Max(1, (uh - 4) / 3)), 1, 1);
                    break;
            }
            // Drawn for every code. The Width-1/Height-1 size keeps the outline inside r.
            using (var p = new Pen(Color.FromArgb(150, 150, 150))) g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
        }
    }
}
