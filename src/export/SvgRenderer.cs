/*
 * Builds SVG markup in a text buffer. Points map through k, ox, oy into canvas millimetres and Y
 * is flipped against the page height ph, because SVG's Y axis points down. Lines become polyline
 * or polygon elements, fills become even-odd paths, and text becomes a text element with a
 * transform matrix. Images are embedded as base64 PNG, and each clip is a numbered clipPath
 * wrapped in a group that PopClip closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace CadView
{
    /// <summary>Векторный SVG (мир мм → холст мм; ось Y у SVG вниз, поэтому флип).</summary>
    public class SvgRenderer : Renderer
    {
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;
        readonly StringBuilder sb = new StringBuilder();
        readonly double k, ox, oy, ph;
        public string Body { get { return sb.ToString(); } }
        public bool UseLw = true;

        public SvgRenderer(double k, double ox, double oy, double pageH) { this.k = k; this.ox = ox; this.oy = oy; ph = pageH; PixelSize = 0.08 / k; }
        double Sx(Pt p) { return p.X * k + ox; }
        /// <summary>
        /// Example: ph=297, Y=0, k=1, oy=10 gives 287.
        /// </summary>
        double Sy(Pt p) { return ph - (p.Y * k + oy); }
        string XY(Pt p) { return Sx(p).ToString("0.###", inv) + "," + Sy(p).ToString("0.###", inv); }
        /// <summary>
        /// Lower-case hex digits and no alpha. Example: (255,0,16) gives "#ff0010".
        /// </summary>
        public static string Hex(Color c) { return "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2"); }

        public override void Polyline(IList<Pt> pts, bool closed, Style st)
        {
            if (pts.Count == 0) return;
            // Same width rule as the PDF output, but kept in millimetres.
            double w = st.Width > 0 ? st.Width * k : (UseLw ? Math.Max(0.1, st.LwMm) : 0.18);
            sb.Append(closed ? "<polygon" : "<polyline").Append(" fill=\"none\" stroke=\"").Append(Hex(st.Color))
              .Append("\" stroke-width=\"").Append(w.ToString("0.###", inv)).Append("\" stroke-linejoin=\"round\"");
            if (st.Dash != null && st.Dash.Length > 1)
                sb.Append(" stroke-dasharray=\"").Append(string.Join(",", st.Dash.Select(x => Math.Max(0.1, Math.Abs(x) * k).ToString("0.##", inv)))).Append('"');
            sb.Append(" points=\"").Append(string.Join(" ", pts.Select(XY))).Append("\"/>\n");
        }

        public override void Fill(List<List<Pt>> rings, Color c)
        {
            sb.Append("<path fill-rule=\"evenodd\" fill=\"").Append(Hex(c)).Append('"');
            // Opacity is written only for partly transparent colours. Example: A=128 gives 0.5.
            if (c.A < 255) sb.Append(" fill-opacity=\"").Append((c.A / 255.0).ToString("0.##", inv)).Append('"');
            sb.Append(" d=\"");
            foreach (var ring in rings)
            {
                if (ring.Count < 3) continue;
                sb.Append('M').Append(XY(ring[0]));
                for (int i = 1; i < ring.Count; i++) sb.Append('L').Append(XY(ring[i]));
                sb.Append('Z');
            }
            sb.Append("\"/>\n");
        }

        public override void Text(TextRun t)
        {
            double fk = TextGeom.K(t); var f = t.Frame;
            // The frame is scaled by k and TextGeom.K(t). Negating b and cc mirrors the matrix for
            // the downward Y axis. tx, ty map f.E, f.F the same way Sx and Sy map points.
            double a = k * f.A * fk, b = -k * f.B * fk, cc = -k * f.C * fk, d = k * f.D * fk;
            double tx = k * f.E + ox, ty = ph - (k * f.F + oy);
            // HtmlEncode escapes markup characters in the font name and the text. xml:space keeps
            // runs of spaces.
            sb.AppendFormat(inv, "<text transform=\"matrix({0:0.######} {1:0.######} {2:0.######} {3:0.######} {4:0.###} {5:0.###})\" font-family=\"{6}\" font-size=\"{7}\" fill=\"{8}\"{9}{10} xml:space=\"preserve\">{11}</text>\n",
                a, b, cc, d, tx, ty, WebUtility.HtmlEncode(t.Font), TextGeom.E, Hex(t.Color), t.Bold ? " font-weight=\"bold\"" : "", t.Italic ? " font-style=\"italic\"" : "", WebUtility.HtmlEncode(t.Text));
        }

        public override void Image(Bitmap bmp, Pt o, Pt u, Pt v)
        {
            if (bmp == null) { base.Image(null, o, u, v); return; }
            string b64; using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); b64 = Convert.ToBase64String(ms.ToArray()); }
            // Per-pixel steps. Image columns advance along o→u and rows along v→o, so the image's
            // top-left pixel lands at v, which is the matrix translation.
            double ux = (Sx(u) - Sx(o)) / bmp.Width, uy = (Sy(u) - Sy(o)) / bmp.Width;
            double vx = (Sx(o) - Sx(v)) / bmp.Height, vy = (Sy(o) - Sy(v)) / bmp.Height;
            sb.AppendFormat(inv, "<image width=\"{0}\" height=\"{1}\" transform=\"matrix({2:0.######} {3:0.######} {4:0.######} {5:0.######} {6:0.###} {7:0.###})\" xlink:href=\"data:image/png;base64,{8}\"/>\n",
                bmp.Width, bmp.Height, ux, uy, vx, vy, Sx(v), Sy(v), b64);
        }

        /// <summary>
        /// Counter that gives every clip a distinct id within this renderer.
        /// </summary>
        int clipN;
        public override void PushClip(List<Pt> poly)
        {
            clipN++;
            sb.Append("<clipPath id=\"c").Append(clipN).Append("\"><polygon points=\"").Append(string.Join(" ", poly.Select(XY))).Append("\"/></clipPath>\n");
            sb.Append("<g clip-path=\"url(#c").Append(clipN).Append(")\">\n");
        }
        /// <summary>
        /// Closes the group opened by the latest PushClip, so clip pushes and pops must nest.
        /// </summary>
        public override void PopClip() { sb.Append("</g>\n"); }
    }
}
