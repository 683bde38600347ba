/*
 * Turns text runs into metrics and outline geometry using GDI+ fonts measured at a fixed em of 100
 * pixels. Font families, fonts and cap-height ratios are cached in static dictionaries guarded by
 * one lock. A run's Height is a cap height, so results are scaled by K, the drawing units per path
 * unit derived from the font's measured cap ratio. Width and Outlines apply this scaling, and
 * Outlines also flips the Y-down path into the run's Frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;

namespace CadView
{
    public class TextRun
    {
        public string Text;
        public string Font = "Arial";
        public M2 Frame;        // local text space: baseline at y=0
        public double Height;   // cap height in drawing units
        public bool Bold, Italic;
        public Color Color;
    }

    /// <summary>
    /// Text outlines and metrics via GDI+ GraphicsPath at em=100.
    /// Path coords (Y-down) get flipped to drawing space.
    /// </summary>
    public static class TextGeom
    {
        /// <summary>
        /// Keyed case-insensitively by the requested name, so a fallback family is cached under the
        /// name that asked for it.
        /// </summary>
        private static readonly Dictionary<string, FontFamily> fams = new Dictionary<string, FontFamily>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, double> caps = new Dictionary<string, double>();
        private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        private static readonly Graphics mg = Graphics.FromImage(new Bitmap(4, 4));
        private static readonly object lk = new object();
        /// <summary>
        /// Em size in pixels used for every font and path; measured values are divided back by it.
        /// </summary>
        public const float E = 100f;

        /// <summary>
        /// Empty names become Arial, names missing from the installed set fall back to Arial, and a
        /// failing constructor falls back to the generic sans-serif family. The installed set is
        /// read once, on the first lookup that is not already cached.
        /// </summary>
        public static FontFamily Family(string name)
        {
            lock (lk)
            {
                if (string.IsNullOrEmpty(name)) name = "Arial";
                FontFamily f;
                if (fams.TryGetValue(name, out f)) return f;
                if (installed == null)
                {
                    InstalledFontCollection ifc = new InstalledFontCollection();
                    try { installed = new HashSet<string>(ifc.Families.Select(x => x.Name), StringComparer.OrdinalIgnoreCase); }
                    finally { ifc.Dispose(); }
                }
                try { f = installed.Contains(name) ? new FontFamily(name) : new FontFamily("Arial"); }
                catch { f = FontFamily.GenericSansSerif; }
                fams[name] = f;
                return f;
            }
        }
        private static HashSet<string> installed;
        /// <summary>
        /// Calling Family first makes sure the installed set has been built.
        /// </summary>
        public static bool IsInstalled(string name) { Family("Arial"); return installed.Contains(name); }

        /// <summary>
        /// Keeps the requested style if the family has it, else Regular, else Bold or Italic for
        /// families without a regular face.
        /// </summary>
        private static FontStyle Fs(bool b, bool i, FontFamily f)
        {
            FontStyle s = (b ? FontStyle.Bold : 0) | (i ? FontStyle.Italic : 0);
            if (!f.IsStyleAvailable(s)) s = FontStyle.Regular;
            if (!f.IsStyleAvailable(s)) s = f.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Italic;
            return s;
        }

        public static Font GetFont(string name, bool b, bool i)
        {
            lock (lk)
            {
                // The key joins the name with both flags; for example, Arial with bold only gives
                // "ArialTrueFalse".
                string k = name + b + i;
                Font f;
                if (!fonts.TryGetValue(k, out f))
                {
                    FontFamily fam = Family(name);
                    // Fonts are sized in pixels so their em equals E, the same size used for
                    // paths.
                    f = new Font(fam, E, Fs(b, i, fam), GraphicsUnit.Pixel);
                    fonts[k] = f;
                }
                return f;
            }
        }

        /// <summary>Cap height ratio (cap height / em) measured from actual TrueType outlines via GDI+.</summary>
        public static double CapRatio(string name)
        {
            lock (lk)
            {
                double r;
                if (caps.TryGetValue(name ?? "", out r)) return r;
                FontFamily f = Family(name);
                using (GraphicsPath gp = new GraphicsPath())
                {
                    // The ratio is the bounds height of an "H" path divided by E; for example, an
                    // H 70 high gives 0.7, and 0.716 is used when the path is empty.
                    gp.AddString("H", f, (int)Fs(false, false, f), E, new PointF(0, 0), StringFormat.GenericTypographic);
                    RectangleF b = gp.GetBounds();
                    r = b.Height > 0 ? b.Height / E : 0.716;
                }
                caps[name ?? ""] = r;
                return r;
            }
        }

        public static float Ascent(string name, bool b, bool i)
        {
            FontFamily f = Family(name);
            FontStyle s = Fs(b, i, f);
            // Cell ascent scaled to an em of E: the distance from the top of a text cell down to
            // the baseline, in path units.
            return E * f.GetCellAscent(s) / f.GetEmHeight(s);
        }

        public static double Width(string text, string font, bool b, bool i, double h)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            SizeF s;
            lock (lk) { s = mg.MeasureString(text, GetFont(font, b, i), new PointF(0, 0), Fmt); }
            // The measured width is in em-100 pixels, and one em is h / CapRatio drawing units.
            // For example, cap ratio 0.7 and h 7 give a 10-unit em, so a 250-pixel string is 25
            // units wide.
            return s.Width * (h / CapRatio(font)) / E;
        }

        /// <summary>Glyph path as flat polylines in drawing space; curve tolerance in drawing units.</summary>
        public static List<List<Pt>> Outlines(TextRun t, double tolWorld)
        {
            List<List<Pt>> all = new List<List<Pt>>();
            if (string.IsNullOrEmpty(t.Text)) return all;
            FontFamily f = Family(t.Font);
            double k = K(t);
            using (GraphicsPath p = new GraphicsPath())
            {
                lock (lk)
                    p.AddString(t.Text, f, (int)Fs(t.Bold, t.Italic, f), E, new PointF(0f, -Ascent(t.Font, t.Bold, t.Italic)), Fmt);
                // The tolerance in drawing units is converted to path units through k and the
                // frame scale, then clamped to 0.05..2. For example, 0.01 with k 0.1 and scale 1
                // gives 0.1.
                float tol = (float)Math.Max(0.05, Math.Min(2, tolWorld / Math.Max(k * t.Frame.ScaleFactor, 1e-12)));
                p.Flatten(null, tol);
                if (p.PointCount == 0) return all;
                PointF[] pts = p.PathPoints;
                byte[] types = p.PathTypes;
                List<Pt> cur = null;
                for (int i = 0; i < pts.Length; i++)
                {
                    // The low three bits hold the point type. Type 0 starts a new figure, so each
                    // figure becomes its own ring.
                    int tp = types[i] & 7;
                    // Y is negated to turn the Y-down path into the Y-up local text space before
                    // the frame maps it to drawing space.
                    Pt q = t.Frame.Apply(new Pt(pts[i].X * k, -pts[i].Y * k, 0));
                    if (tp == 0) { cur = new List<Pt>(); all.Add(cur); }
                    if (cur == null) { cur = new List<Pt>(); all.Add(cur); } // safety
                    cur.Add(q);
                }
            }
            return all;
        }

        /// <summary>Local glyph box corners in drawing space (for hit tests), with margins below baseline and above cap top.</summary>
        public static Pt[] Box(TextRun t)
        {
            double w = Width(t.Text, t.Font, t.Bold, t.Italic, t.Height);
            // The box spans x from 0 to the measured width, and y from 0.3 cap heights below the
            // baseline to 1.1 above; for height 10 that is -3 to 11.
            double b = -t.Height * 0.3, top = t.Height * 1.1;
            return new Pt[] { t.Frame.Apply(new Pt(0, b, 0)), t.Frame.Apply(new Pt(w, b, 0)),
                t.Frame.Apply(new Pt(w, top, 0)), t.Frame.Apply(new Pt(0, top, 0)) };
        }

        public static StringFormat Fmt
        {
            get
            {
                // Created on first access and reused afterwards.
                if (fmt == null)
                {
                    fmt = (StringFormat)StringFormat.GenericTypographic.Clone();
                    // Trailing spaces are measured and wrapping is off, so "ab " measures wider
                    // than "ab" and long text stays on one line.
                    fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
                }
                return fmt;
            }
        }
        /// <summary>
        /// Drawing units per path unit; for example, height 7 with cap ratio 0.7 gives 7 / 0.7 /
        /// 100 = 0.1.
        /// </summary>
        public static double K(TextRun t) { return t.Height / CapRatio(t.Font) / E; }
        private static StringFormat fmt;
    }
}
