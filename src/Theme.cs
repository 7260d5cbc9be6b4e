using System;
using System.Drawing;

// The dark palette every form and owner-drawn control paints with. Accent is the green of the
// badges and the primary buttons; OnAccent is the dark ink drawn on top of it.
static class Theme
{
    public static readonly Color Bg = Color.FromArgb(17, 19, 23);
    public static readonly Color Panel = Color.FromArgb(26, 29, 35);
    public static readonly Color Field = Color.FromArgb(34, 38, 46);
    public static readonly Color Line = Color.FromArgb(48, 53, 63);
    public static readonly Color Text = Color.FromArgb(232, 235, 240);
    public static readonly Color Muted = Color.FromArgb(142, 150, 164);
    public static readonly Color Accent = Color.FromArgb(118, 185, 0);
    public static readonly Color AccentHi = Color.FromArgb(138, 204, 28);
    public static readonly Color OnAccent = Color.FromArgb(14, 16, 12);
    public static readonly Color Amber = Color.FromArgb(240, 172, 48);
    public static readonly Color Red = Color.FromArgb(232, 84, 84);
    public static readonly Color Btn = Color.FromArgb(42, 46, 55);
    public static readonly Color BtnHi = Color.FromArgb(53, 58, 69);
    public static readonly Color BtnLo = Color.FromArgb(35, 39, 47);
    public static readonly Color BtnLine = Color.FromArgb(62, 68, 80);
    public static readonly Color Select = Color.FromArgb(40, 50, 34);

    /// <summary>
    /// Mixes t of a with (1 - t) of b, channel by channel; t = 1 gives a, t = 0 gives b.
    /// </summary>
    public static Color Blend(Color a, Color b, double t)
    {
        return Color.FromArgb(
            (int)Math.Round(a.R * t + b.R * (1 - t)),
            (int)Math.Round(a.G * t + b.G * (1 - t)),
            (int)Math.Round(a.B * t + b.B * (1 - t)));
    }
}
