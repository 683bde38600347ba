/*
 * Writes PDF content-stream operators into the page builder c. Points map from world units through
 * k, ox, oy to canvas millimetres, then to points via PT; no Y flip is needed because PDF's Y axis
 * points up. Stroke colour, width, dash and fill colour are cached, so the matching operator is
 * written only when a value changes. Images become JPEG resources listed on the page and are drawn
 * with cm/Do. Text is filled as outlines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CadView
{
    /// <summary>Векторный PDF через <see cref="PdfWriter"/>. Холст мира в мм → PDF-пункты (1 pt = 0.353 мм).</summary>
    public class PdfRenderer : Renderer
    {
        /// <summary>
        /// 72 / 25.4.
        /// </summary>
        const double PT = 2.834645669291339; // пунктов в мм
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;
        readonly PdfWriter.Page page;
        readonly double k, ox, oy;            // мир мм → холст мм (k, ox, oy) → пункты
        readonly StringBuilder c;
        /// <summary>
        /// A null string or −1 width means "unknown", which forces the next operator to be written.
        /// </summary>
        string curStroke, curFill, curDash;
        double curW = -1;
        public bool UseLw = true;
        public PdfRenderer(PdfWriter.Page p, double k, double ox, double oy, double pageHmm)
        { page = p; this.k = k; this.ox = ox; this.oy = oy; c = p.C; PixelSize = 0.08 / k; }

        /// <summary>
        /// Example: point (10,20) with k=1 and ox=oy=0 gives "28.346 56.693".
        /// </summary>
        string X(Pt p) { double x = (p.X * k + ox) * PT, y = (p.Y * k + oy) * PT; return x.ToString("0.###", inv) + " " + y.ToString("0.###", inv); }
        /// <summary>
        /// Example: (255,128,0) gives "1 0.502 0".
        /// </summary>
        static string Col(Color cl) => (cl.R / 255.0).ToString("0.###", inv) + " " + (cl.G / 255.0).ToString("0.###", inv) + " " + (cl.B / 255.0).ToString("0.###", inv);
        void SetStroke(Style st)
        {
            string col = Col(st.Color);
            if (col != curStroke) { c.Append(col).Append(" RG\n"); curStroke = col; }
            // A positive Width is in world units and is scaled by k. Otherwise the line weight is
            // used with a 0.1 mm floor (LwMm 0.05 becomes 0.283 pt), or a fixed 0.18 mm when
            // weights are off.
            double w = st.Width > 0 ? st.Width * k * PT : (UseLw ? Math.Max(0.1, st.LwMm) : 0.18) * PT;
            if (Math.Abs(w - curW) > 1e-4) { c.Append(w.ToString("0.###", inv)).Append(" w\n"); curW = w; }
            string d = "[] 0 d";
            // A pattern needs at least two lengths. Each one is floored at 0.15 pt. If the total
            // is 1 pt or less, the line stays solid.
            if (st.Dash != null && st.Dash.Length > 1)
            {
                var da = st.Dash.Select(x => Math.Max(0.15, Math.Abs(x) * k * PT)).ToList();
                if (da.Sum() > 1) d = "[" + string.Join(" ", da.Select(x => x.ToString("0.##", inv))) + "] 0 d";
            }
            if (d != curDash) { c.Append(d).Append('\n'); curDash = d; }
        }

        public override void Polyline(IList<Pt> pts, bool closed, Style st)
        {
            if (pts.Count == 0) return;
            SetStroke(st);
            if (pts.Count == 1)
            {
                // точка: отрезок нулевой длины
                c.Append(X(pts[0])).Append(" m ").Append(X(pts[0])).Append(" l S\n");
                return;
            }
            // Explicit-width strokes get round caps and joins. They are reset to butt and miter
            // afterwards so later strokes are unaffected.
            if (st.Width > 0) c.Append("1 J 1 j\n");
            c.Append(X(pts[0])).Append(" m");
            for (int i = 1; i < pts.Count; i++) c.Append(' ').Append(X(pts[i])).Append(" l");
            c.Append(closed ? " s\n" : " S\n");
            if (st.Width > 0) c.Append("0 J 0 j\n");
        }

        /// <summary>
        /// Rings with fewer than three points are skipped. Each ring is closed with h, and a single
        /// f* fills everything with the even-odd rule, so inner rings become holes.
        /// </summary>
        public override void Fill(List<List<Pt>> rings, Color cl)
        {
            string col = Col(cl);
            if (col != curFill) { c.Append(col).Append(" rg\n"); curFill = col; }
            foreach (var ring in rings)
            {
                if (ring.Count < 3) continue;
                c.Append(X(ring[0])).Append(" m");
                for (int i = 1; i < ring.Count; i++) c.Append(' ').Append(X(ring[i])).Append(" l");
                c.Append(" h\n");
            }
            c.Append("f*\n");
        }

        public override void Text(TextRun t)
        {
            // The tolerance 0.03/k equals 0.03 mm on the page.
            var ol = TextGeom.Outlines(t, 0.03 / k);
            if (ol.Count == 0) return;
            Fill(ol, t.Color);
        }

        public override void Image(Bitmap bmp, Pt o, Pt u, Pt v)
        {
            if (bmp == null) { base.Image(null, o, u, v); return; }
            byte[] data;
            using (var ms = new MemoryStream())
            {
                var jpg = ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == ImageFormat.Jpeg.Guid);
                // JPEG quality 88.
                using (var ps = new EncoderParameters(1)) { ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 88L); bmp.Save(ms, jpg, ps); }
                data = ms.ToArray();
            }
            // The name comes from the current count, so images are numbered Im0, Im1… per page.
            // ImgSizes stays index-aligned with Images.
            string name = "Im" + page.Images.Count;
            page.Images.Add(new KeyValuePair<string, byte[]>(name, data));
            page.ImgSizes.Add(bmp.Size);
            Pt wp(Pt p) => new Pt((p.X * k + ox) * PT, (p.Y * k + oy) * PT, 0);
            // A PDF image fills the unit square. The cm matrix maps it to the parallelogram at O
            // with edge vectors U and V. q/Q keep that matrix change from leaking into later
            // drawing.
            Pt O = wp(o), U = wp(u) - O, V = wp(v) - O;
            c.AppendFormat(inv, "q {0:0.###} {1:0.###} {2:0.###} {3:0.###} {4:0.###} {5:0.###} cm /{6} Do Q\n",
                U.X, U.Y, V.X, V.Y, O.X, O.Y, name);
        }

        public override void PushClip(List<Pt> poly)
        {
            // q saves state, and "W n" sets the clip without painting. Every PushClip must be
            // matched by PopClip's Q.
            c.Append("q\n").Append(X(poly[0])).Append(" m");
            for (int i = 1; i < poly.Count; i++) c.Append(' ').Append(X(poly[i])).Append(" l");
            c.Append(" h W n\n");
        }

        /// <summary>
        /// Q restores the state saved before the clip, so the cached values may no longer match it.
        /// Clearing them forces fresh operators.
        /// </summary>
        public override void PopClip() { c.Append("Q\n"); curStroke = curFill = curDash = null; curW = -1; }
    }
}
