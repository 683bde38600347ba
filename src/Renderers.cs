/*
 * Defines a drawing sink that receives geometry as polylines, fills, text runs and images, plus
 * sinks that draw nothing on screen. These instead measure extents, find the nearest distance to a
 * point, gather snap points near a point, or record items for later use. Callers set the input
 * fields (P, R, PixelSize, TextAsOutlines) before drawing and read the results (Box, Best, Found,
 * Items) afterwards. Text extents and outlines come from TextGeom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CadView
{
    /// <summary>Базовый рисователь: экран, файл или сбор геометрии. Координаты — в пространстве вывода.</summary>
    public abstract class Renderer
    {
        public double PixelSize = 1;     // размер пикселя в координатах вывода (точность дуг и текста)
        public bool Abort;               // прервать отрисовку
        /// <summary>
        /// The default accepts every box, so nothing is culled unless a subclass overrides this.
        /// </summary>
        public virtual bool Visible(BBox b) { return true; }
        public abstract void Polyline(IList<Pt> pts, bool closed, Style st);
        public abstract void Fill(List<List<Pt>> rings, Color c);
        public abstract void Text(TextRun t);
        /// <summary>Рисунок: o — начало, u — конец первой стороны, v — конец второй. Без картинки — её рамка.</summary>
        public virtual void Image(Bitmap bmp, Pt o, Pt u, Pt v) { Polyline(new List<Pt> { o, u, u + (v - o), v }, true, new Style { Color = Color.Gray }); }
        /// <summary>
        /// Clipping does nothing by default; these push/pop calls are meant to come in pairs.
        /// </summary>
        public virtual void PushClip(List<Pt> poly) { }
        public virtual void PopClip() { }
    }

    public class BoundsRenderer : Renderer
    {
        public BBox Box = BBox.Empty;
        public override void Polyline(IList<Pt> pts, bool closed, Style st)
        {
            // Each point grows the box by half the stroke width in both axes; for example, width 2
            // at (10,5) adds (9,4) and (11,6). A zero or negative width adds only the point
            // itself.
            double lw = st.Width / 2;
            foreach (Pt p in pts) { if (lw > 0) { Box.Add(new Pt(p.X - lw, p.Y - lw, 0)); Box.Add(new Pt(p.X + lw, p.Y + lw, 0)); } else Box.Add(p); }
        }
        public override void Fill(List<List<Pt>> rings, Color c) { foreach (List<Pt> r in rings) foreach (Pt p in r) Box.Add(p); }
        public override void Text(TextRun t) { foreach (Pt p in TextGeom.Box(t)) Box.Add(p); }
        public override void Image(Bitmap bmp, Pt o, Pt u, Pt v) { Box.Add(o); Box.Add(u); Box.Add(v); Box.Add(u + (v - o)); }
    }

    public class HitRenderer : Renderer
    {
        /// <summary>
        /// Smallest distance from P to anything drawn so far; it starts at MaxValue so the first
        /// hit always lowers it.
        /// </summary>
        public double Best = double.MaxValue;
        public Pt P;
        public override void Polyline(IList<Pt> pts, bool closed, Style st)
        {
            int n = pts.Count;
            if (n == 1) { Best = Math.Min(Best, Pt.Dist(P, pts[0])); return; }
            for (int i = 1; i < n; i++)
                Best = Math.Min(Best, G.DistSeg(P, pts[i - 1], pts[i]) - st.Width / 2);
            // The closing segment is skipped for two points, since it would repeat the first
            // segment.
            if (closed && n > 2) Best = Math.Min(Best, G.DistSeg(P, pts[n - 1], pts[0]) - st.Width / 2);
        }
        public override void Fill(List<List<Pt>> rings, Color c)
        {
            // A point inside the filled area counts as distance 0; otherwise the distance to the
            // ring edges is taken with zero width.
            if (G.PointInRings(P, rings)) { Best = 0; return; }
            foreach (List<Pt> r in rings) Polyline(r, true, default(Style));
        }
        public override void Text(TextRun t)
        {
            List<Pt> box = TextGeom.Box(t).ToList();
            if (G.PointInRings(P, new List<List<Pt>> { box })) { Best = 0; return; }
            Polyline(box, true, default(Style));
        }
        public override void Image(Bitmap bmp, Pt o, Pt u, Pt v)
        {
            // Images only register a hit when P lies inside their parallelogram; points outside
            // leave Best unchanged.
            if (G.PointInRings(P, new List<List<Pt>> { new List<Pt> { o, u, u + (v - o), v } })) Best = 0;
        }
    }

    public class SnapRenderer : Renderer
    {
        public Pt P;
        public double R;
        public readonly List<KeyValuePair<Pt, int>> Found = new List<KeyValuePair<Pt, int>>(); // 0 end,1 mid

        /// <summary>
        /// Only candidates within radius R of P are kept, with no de-duplication, so a vertex
        /// shared by two polylines appears twice.
        /// </summary>
        private void Add(Pt p, int kind) { if (Pt.Dist(p, P) <= R) Found.Add(new KeyValuePair<Pt, int>(p, kind)); }

        public override void Polyline(IList<Pt> pts, bool closed, Style st)
        {
            // Polylines with more than 64 points contribute only their two ends, with no
            // midpoints.
            if (pts.Count > 64) { Add(pts[0], 0); Add(pts[pts.Count - 1], 0); return; }
            for (int i = 0; i < pts.Count; i++)
            {
                Add(pts[i], 0);
                // Each segment also offers its midpoint as kind 1; the closing segment of a closed
                // polyline gets no midpoint.
                if (i > 0) Add(new Pt((pts[i].X + pts[i - 1].X) / 2, (pts[i].Y + pts[i - 1].Y) / 2, 0), 1);
            }
        }
        /// <summary>
        /// Fills add no snap points. Images use the base-class frame polyline, so they offer their
        /// four corners and the midpoints of three sides.
        /// </summary>
        public override void Fill(List<List<Pt>> rings, Color c) { }
        /// <summary>
        /// Text snaps only to its insertion point, the origin of its frame.
        /// </summary>
        public override void Text(TextRun t) { Add(t.Frame.Apply(new Pt(0, 0, 0)), 0); }
    }

    /// <summary>
    /// Collects geometry as polylines and fills in drawing space; text optionally as glyph outlines.
    /// </summary>
    public class CollectRenderer : Renderer
    {
        public bool TextAsOutlines;
        public readonly List<Item> Items = new List<Item>();
        public class Item
        {
            public List<Pt> Pts; public bool Closed; public Style St;
            public List<List<Pt>> Rings; public Color FillColor;
            public TextRun Text;
        }
        public override void Polyline(IList<Pt> pts, bool closed, Style st)
        {
            // Points are copied into a new list, whereas fill rings are stored as the same list
            // objects that were passed in.
            Items.Add(new Item { Pts = pts.ToList(), Closed = closed, St = st });
        }
        public override void Fill(List<List<Pt>> rings, Color c) { Items.Add(new Item { Rings = rings, FillColor = c }); }
        public override void Text(TextRun t)
        {
            // With TextAsOutlines, each glyph contour becomes a closed polyline in the text
            // colour, flattened to PixelSize. Otherwise the run is kept whole for the consumer to
            // draw.
            if (TextAsOutlines)
                foreach (List<Pt> ring in TextGeom.Outlines(t, PixelSize))
                    Items.Add(new Item { Pts = ring, Closed = true, St = new Style { Color = t.Color } });
            else
                Items.Add(new Item { Text = t });
        }
    }
}
