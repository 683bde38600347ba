/*
 * Writes HP-GL pen commands into a text buffer. Each world point is scaled by k, shifted by ox, oy
 * into millimetres and then converted to plotter steps at 40 per millimetre. Each colour is
 * snapped to the nearest of eight pens, and SP is written only when the pen changes. Fills and
 * text are turned into stroked outlines, and fills also get hatch lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CadView
{
    /// <summary>HP-GL: единицы 0.025 мм, цвет → номер пера SP (до 8 перьев, ближайший по цвету).</summary>
    public class HpglRenderer : Renderer
    {
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;
        readonly StringBuilder sb = new StringBuilder();
        readonly double k, ox, oy;
        public string Body { get { return sb.ToString(); } }
        /// <summary>
        /// Array index i corresponds to pen number i+1 in SP.
        /// </summary>
        internal static readonly Color[] pens = { Color.Black, Color.Red, Color.FromArgb(0, 160, 0), Color.Blue,
                                         Color.FromArgb(200, 150, 0), Color.Magenta, Color.Cyan, Color.Gray };
        /// <summary>
        /// −1 matches no pen, so the first Pen call always writes SP.
        /// </summary>
        int pen = -1;
        public HpglRenderer(double k, double ox, double oy) { this.k = k; this.ox = ox; this.oy = oy; }

        /// <summary>
        /// Example: 12.34 mm × 40 = 493.6, which rounds to 494.
        /// </summary>
        int U(double mm) { return (int)Math.Round(mm * 40.0); }  // 1 мм = 40 шагов плоттера
        /// <summary>
        /// Example: X=10, k=0.5, ox=5 gives 10 mm, which becomes 400 steps.
        /// </summary>
        string P(Pt p) { return U(p.X * k + ox) + "," + U(p.Y * k + oy); }
        void Pen(Color c)
        {
            int best = 0; double bd = double.MaxValue;
            for (int i = 0; i < pens.Length; i++)
            {
                // Squared RGB distance. Strict < keeps the lower index on ties. Pure red (255,0,0)
                // matches index 1 exactly, so it gets pen 2.
                double d = Math.Pow(pens[i].R - c.R, 2) + Math.Pow(pens[i].G - c.G, 2) + Math.Pow(pens[i].B - c.B, 2);
                if (d < bd) { bd = d; best = i; }
            }
            if (best + 1 != pen) { pen = best + 1; sb.Append("SP").Append(pen).Append(';'); }
        }
        public override void Polyline(IList<Pt> pts, bool closed, Style st)
        {
            if (pts.Count == 0) return;
            Pen(st.Color);
            // PU lifts the pen to the first point and PD lowers it through the rest. Closing adds
            // the first point again, but only for three or more points.
            sb.Append("PU").Append(P(pts[0])).Append(";PD");
            var rest = pts.Skip(1).Select(P).ToList();
            if (closed && pts.Count > 2) rest.Add(P(pts[0]));
            // A single point repeats itself after PD, so the plotter still leaves a dot.
            if (rest.Count == 0) rest.Add(P(pts[0]));
            sb.Append(string.Join(",", rest)).Append(";\n");
        }
        /// <summary>Заливка — контуром и штриховкой под 45°: плоттер рисует только линии.</summary>
        public override void Fill(List<List<Pt>> rings, Color c)
        {
            // 0.6/k world units become 0.6 mm on paper after scaling by k. When a result comes
            // back, each returned segment is stroked as an open line in the fill colour.
            foreach (var r in rings) Polyline(r, true, new Style { Color = c });
            var hatch = G.HatchLines(rings, Math.PI/4, default(Pt), 0.6/k, 20000);
            if (hatch != null) foreach (var seg in hatch) Polyline(seg, false, new Style { Color = c });
        }
        public override void Text(TextRun t)
        {
            // The tolerance 0.05/k equals 0.05 mm on paper.
            foreach (var ring in TextGeom.Outlines(t, 0.05 / k)) Polyline(ring, true, new Style { Color = t.Color });
        }
    }
}
