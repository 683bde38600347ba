/*
 * Builds a fixed 256-entry color table once in the static constructor, then looks colors up by
 * index or finds the closest index for an RGB color. Entries 0–9 are set directly, 10–249 are
 * generated through an HSV conversion, and 250–255 are grays.
 */
using System;
using System.Drawing;

namespace CadView
{
    /// <summary>AutoCAD Color Index (1..255) → цвет.</summary>
    public static class Aci
    {
        private static readonly Color[] pal;

        static Aci()
        {
            pal = new Color[256];
            pal[0] = Color.Black;
            pal[1] = Color.FromArgb(255, 0, 0);
            pal[2] = Color.FromArgb(255, 255, 0);
            pal[3] = Color.FromArgb(0, 255, 0);
            pal[4] = Color.FromArgb(0, 255, 255);
            pal[5] = Color.FromArgb(0, 0, 255);
            pal[6] = Color.FromArgb(255, 0, 255);
            pal[7] = Color.FromArgb(255, 255, 255);
            pal[8] = Color.FromArgb(128, 128, 128);
            pal[9] = Color.FromArgb(192, 192, 192);
            // 10..249: 24 тона × 10 яркостей
            double[] A = { 1.0, 1.0, 0.8, 0.8, 0.6, 0.6, 0.5, 0.5, 0.3, 0.3 };
            for (int idx = 10; idx < 250; idx++)
            {
                // Integer division makes each run of ten indices share one hue, 15 degrees apart.
                // For example, idx 25 gives hue 15 and step 5, so val is 0.6 and sat is 0.5.
                double hue = (idx - 10) / 10 * 15.0;
                int step = (idx - 10) % 10;
                double val = A[step];
                double sat = (step % 2 == 0) ? 1.0 : 0.5;
                pal[idx] = Hsv(hue, sat, val);
            }
            // 250..255 — оттенки серого
            int[] g = { 51, 91, 132, 173, 214, 255 };
            for (int i = 0; i < 6; i++)
                pal[250 + i] = Color.FromArgb(g[i], g[i], g[i]);
        }

        private static Color Hsv(double h, double s, double v)
        {
            // c is chroma, x is the middle channel, and m lifts every channel to the value level.
            // For hue 15, s 0.5 and v 0.6 this gives (153, 95, 76), with the casts truncating.
            double c = v * s, x = c * (1 - Math.Abs((h / 60) % 2 - 1)), m = v - c;
            double r = 0, g = 0, b = 0;
            if (h < 60) { r = c; g = x; }
            else if (h < 120) { r = x; g = c; }
            else if (h < 180) { g = c; b = x; }
            else if (h < 240) { g = x; b = c; }
            else if (h < 300) { r = x; b = c; }
            else { r = c; b = x; }
            return Color.FromArgb((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
        }

        public static Color Get(int i)
        {
            // Negative indices use their absolute value, and anything above 255 falls back to
            // white.
            i = Math.Abs(i);
            return (i >= 0 && i < 256) ? pal[i] : pal[7];
        }

        /// <summary>Ближайший цвет палитры.</summary>
        public static int Nearest(Color c)
        {
            int best = 7; double bd = double.MaxValue;
            // Index 0 is never returned, and on a tie the lowest index wins because only a
            // strictly smaller distance replaces it.
            for (int i = 1; i < 256; i++)
            {
                var p = pal[i];
                double d = Math.Pow(p.R - c.R, 2) + Math.Pow(p.G - c.G, 2) + Math.Pow(p.B - c.B, 2);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }
    }
}
