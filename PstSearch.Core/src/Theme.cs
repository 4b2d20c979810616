/*
 * Holds the light colour palette for the windows and two helpers that build opaque colours.
 */
using System;
using System.Drawing;

namespace PstSearch.Core
{
    /// <summary>Jasna paleta okien.</summary>
    public static class Theme
    {
        public static readonly Color W = Color.White;
        public static readonly Color Text = Color.FromArgb(32, 32, 32);
        public static readonly Color Accent = Color.FromArgb(0, 120, 212);
        public static readonly Color AccentHover = Color.FromArgb(16, 110, 190);

        public static Color C(int r, int g, int b) { return Color.FromArgb(r, g, b); }

        public static Color Mix(Color a, Color b, float t)
        {
            // Clamps t to 0..1, then interpolates each channel linearly and rounds it, dropping
            // alpha. Mix(White, Accent, 0.5) gives (128, 188, 234).
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb((int)Math.Round(a.R + (b.R - a.R) * t), (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t));
        }
    }
}
