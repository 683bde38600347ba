/*
 * Defines a lightweight polyline as a list of Vertex records. Each vertex carries a bulge for the
 * arc to the next vertex and optional start and end widths. Points expands the vertices into a
 * point list through G.BulgeArc, and Draw, Length and Area all use that list. Draw and Length/Area
 * use different resolutions: Draw uses pixel size, while Length and Area use a size derived from
 * the vertex bounding box. Is3D switches off the OCS handling in both drawing and NormalizeOcs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CadView
{
    public class Vertex
    {
        public Pt P;
        public double Bulge; // тангенс четверти дуги; >0 — против часовой при разворачивании
        public double W0, W1; // per-vertex ширина
        public int Flags;
        public int[] Face;
    }

    /// <summary>2D-полилиния с дугами-bulge.</summary>
    public class LwPolyE : Entity
    {
        public LwPolyE() { V = new List<Vertex>(); }
        public override string Type { get { return "LWPOLYLINE"; } }
        [Browsable(false)]
        public List<Vertex> V { get; set; }
        [Browsable(false)]
        public bool Is3D;
        [DisplayName("Замкнута"), Category("Геометрия")]
        public bool Closed { get; set; }
        [DisplayName("Глобальная ширина"), Category("Геометрия")]
        public double ConstWidth { get; set; }
        [DisplayName("Уровень"), Category("Геометрия")]
        public double Elevation { get; set; }
        [DisplayName("Вершин"), Category("Геометрия")]
        public int Count { get { return V.Count; } }

        public List<Pt> Points(double pix)
        {
            List<Pt> pts = new List<Pt>();
            if (V.Count == 0) return pts;
            pts.Add(V[0].P);
            int n = V.Count;
            // When Closed, one extra segment from the last vertex back to V[0] is added. For
            // example, three closed vertices give the segments 0→1, 1→2 and 2→0. Each call appends
            // its points to pts after the starting V[0].P.
            for (int i = 0; i < n - 1 + (Closed ? 1 : 0); i++)
            {
                var v0 = V[i];
                var v1 = V[(i + 1) % n];
                G.BulgeArc(v0.P, v1.P, v0.Bulge, pix, pts);
            }
            // The closing segment ends back at the first point. That duplicate is removed because
            // Polyline is called with the closed flag.
            if (Closed && pts.Count > 1 && Pt.Dist(pts[0], pts[pts.Count - 1]) < 1e-12) pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        public override void Draw(DrawCtx c)
        {
            if (!c.Visible(this) || V.Count == 0) return;
            M2 m = Is3D ? c.M : c.M * Ocs;
            double cw = ConstWidth;
            // Polyline takes a single width. When ConstWidth is unset, the first vertex with any
            // width supplies the average of its two ends. For example, W0 = 1 and W1 = 3 give 2.
            if (cw <= 0)
                foreach (Vertex v in V) if (v.W0 > 0 || v.W1 > 0) { cw = (v.W0 + v.W1) / 2; break; }
            var pts = Points(c.R.PixelSize / Math.Max(m.ScaleFactor, 1e-300)).Select(m.Apply).ToList();
            c.R.Polyline(pts, Closed, c.StyleOf(this, cw));
        }

        public override void Transform(M2 m)
        {
            foreach (var v in V)
            {
                v.P = m.Apply(v.P);
                // Widths are scaled by the same factor as the geometry, and so is ConstWidth after
                // the loop.
                if (m.Mirrored) v.Bulge = -v.Bulge; // зеркалирование инвертирует направление дуги
                v.W0 *= m.ScaleFactor; v.W1 *= m.ScaleFactor;
            }
            ConstWidth *= m.ScaleFactor;
        }
        public override void NormalizeOcs()
        {
            if (NegZ && !Is3D)
            {
                // Mirroring X also reverses the direction of every arc, so each bulge is negated
                // along with the point.
                foreach (var v in V) { v.P = new Pt(-v.P.X, v.P.Y, 0); v.Bulge = -v.Bulge; }
                Elevation = -Elevation;
                Extrusion = new Pt(0, 0, 1);
            }
        }

        protected override void DeepCopy()
        {
            // Vertex is a class, so each one is rebuilt to keep transforms of a copy from moving
            // the original's points.
            V = V.Select(v => new Vertex { P = v.P, Bulge = v.Bulge, W0 = v.W0, W1 = v.W1, Flags = v.Flags, Face = v.Face }).ToList();
        }
        public override IEnumerable<KeyValuePair<Pt, int>> Snaps()
        {
            for (int i = 0; i < V.Count; i++)
            {
                yield return new KeyValuePair<Pt, int>(V[i].P, 0);
                Pt next = V[(i + 1) % V.Count].P;
                // Midpoint snaps (kind 1) are given only for straight segments, since a bulged
                // segment's chord midpoint is not on the curve. The wrap-around segment counts
                // only when Closed.
                if (Math.Abs(V[i].Bulge) < 1e-9 && (i + 1 < V.Count || Closed))
                    yield return new KeyValuePair<Pt, int>(new Pt((V[i].P.X + next.X) / 2, (V[i].P.Y + next.Y) / 2, 0), 1);
            }
        }
        [DisplayName("Длина"), Category("Геометрия")]
        public override double Length
        {
            // The sampling size scales with the drawing. For example, a 5000×2000 bounding box
            // gives ExtSize 50 and a sampling value of 0.05. Anything at or below 100 units uses
            // 0.001.
            get { return G.PolyLength(Points(0.001 * Math.Max(1, ExtSize)), Closed); }
        }
        [DisplayName("Площадь"), Category("Геометрия")]
        public override double Area
        {
            // The absolute value makes the area independent of vertex winding. Open polylines have
            // no area and return NaN.
            get { return Closed ? Math.Abs(G.PolyArea(Points(0.001 * Math.Max(1, ExtSize)))) : double.NaN; }
        }
        private double ExtSize
        {
            get
            {
                BBox b = BBox.Empty;
                foreach (Vertex v in V) b.Add(v.P);
                // With no vertices the box stays invalid, and 1 is returned.
                return b.Valid ? Math.Max(b.Width, b.Height) / 100 : 1;
            }
        }
        public override string Geom()
        {
            // The C or O prefix makes an open and a closed polyline with the same vertices produce
            // different strings.
            return (Closed ? "C" : "O") + string.Join(";", V.Select(v => R(v.P) + "/" + R(v.Bulge)));
        }

        public override void Write(DxfOut w) { w.WritePoly(this, V, Closed, Is3D, ConstWidth, Elevation); }
    }
}
