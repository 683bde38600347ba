/*
 * Draws world-space geometry, text and images onto a GDI+ Graphics by mapping each point through
 * one scale and offset with the Y axis flipped. Pens and brushes are cached by colour, width and
 * dash pattern and are released only by Dispose. Geometry far outside the device rectangle is
 * culled, or clipped segment by segment, before it reaches GDI+. PushClip and PopClip share a
 * stack of saved Graphics states, so they must be called in pairs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

// ============================================================
//  Вывод через GDI+ на основе Renderer.
//  Все заливки — по правилу FillMode.Alternate (чёт-нечет).
// ============================================================
namespace CadView
{
    public class GdiRenderer : Renderer
    {
        public readonly Graphics G;
        /// <summary>
        /// S is device pixels per world unit, and (OX,OY) is the world point mapped to device
        /// (DX,DY); safe is the device rectangle widened by 20000 pixels on each side.
        /// </summary>
        readonly double S, OX, OY, DX, DY; readonly RectangleF clip; readonly RectangleF safe;
        public bool ShowLw; public Color Background = Color.White; public double LwPerMm = 3.7795275590551185; public float MinPen = 1f;
        readonly Stack<GraphicsState> clips = new Stack<GraphicsState>();

        public GdiRenderer(Graphics g, double s, double ox, double oy, double dx, double dy, RectangleF deviceRect)
        { G = g; S = s; OX = ox; OY = oy; DX = dx; DY = dy; clip = deviceRect; PixelSize = 1.0 / s;
            safe = RectangleF.Inflate(deviceRect, 20000, 20000); }

        /// <summary>
        /// Example: S=2, OX=0, DX=10 maps X=5 to 20; Y grows upward in world space but downward on
        /// the device.
        /// </summary>
        public PointF Dev(Pt p) { return new PointF((float)((p.X - OX) * S + DX), (float)(DY - (p.Y - OY) * S)); }
        /// <summary>
        /// An invalid box is treated as visible so that it is never culled, and a 2-pixel margin
        /// keeps edge-touching boxes.
        /// </summary>
        public override bool Visible(BBox b) { if (!b.Valid) return true; double L=(b.MinX-OX)*S+DX,R=(b.MaxX-OX)*S+DX,T=DY-(b.MaxY-OY)*S,Bm=DY-(b.MinY-OY)*S;
            return R>=clip.Left-2 && L<=clip.Right+2 && Bm>=clip.Top-2 && T<=clip.Bottom+2; }

        readonly Dictionary<string, Pen> pens = new Dictionary<string, Pen>();
        readonly Dictionary<int, SolidBrush> brushes = new Dictionary<int, SolidBrush>();

        Pen GetPen(Style st)
        {
            float w = MinPen;
            // A positive Width is in world units and scales with zoom; otherwise the lineweight in
            // millimetres is used only when ShowLw is set, and neither result goes below MinPen.
            if (st.Width > 0) w = (float)Math.Max(MinPen, st.Width * S);
            else if (ShowLw && st.LwMm > 0) w = (float)Math.Max(MinPen, st.LwMm * LwPerMm);
            float[] dp = null;
            if (st.Dash != null && st.Dash.Length > 1)
            {
                double total = st.Dash.Sum(d => Math.Abs(d)) * S;          // длина шаблона штрихов в пикселях
                // Example: Dash {2,-1} at S=1 totals 3 pixels, which is under 4, so the pen stays
                // solid.
                if (total > 4 && total < 4000) dp = MakeDash(st.Dash, w); // слишком короткий или длинный шаблон — сплошная линия
            }
            // The key includes width and dash values, so each zoom level can add new cached pens.
            string key = st.Color.ToArgb() + " " + w + " " + (dp == null ? "" : string.Join(" ", dp));
            Pen p; if (pens.TryGetValue(key, out p)) return p;
            p = new Pen(st.Color, w) { LineJoin = LineJoin.Round }; if (w > 2.5f) { p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; }
            if (dp != null) { try { p.DashPattern = dp; } catch {} }
            pens[key] = p; return p;
        }
        // Соседние однотипные части (штрих/пробел) сливаются; начало — с первой неотрицательной
        float[] MakeDash(double[] d, float w)
        {
            var r = new List<double>(); int start = Array.FindIndex(d, x => x >= 0); if (start < 0) return null;
            for (int i = 0; i < d.Length; i++) r.Add(d[(start + i) % d.Length]);
            var list = new List<float>(); bool isDash = true;
            foreach (double v0 in r)
            {
                // GDI+ dash lengths are multiples of the pen width, so pixel lengths are divided
                // by w; each part is at least 1 pixel, and zero counts as a dash.
                bool pos = v0 >= 0; float len = (float)Math.Max(Math.Abs(v0) * S, 1.0) / w;
                // Example: Dash {-1,2,-3} at S=1, w=1 is rotated to {2,-3,-1}; the two gaps merge,
                // giving {2,4}.
                if (pos != isDash) { if (list.Count > 0) list[list.Count - 1] += len; } // слить с соседней однотипной
                else { list.Add(Math.Max(len, 0.1f)); isDash = !isDash; }
            }
            // An odd count ends on a dash that wraps onto the first dash, so they are joined:
            // {2,3,4} becomes {6,3}; a single dash means a solid line.
            if (list.Count % 2 == 1) { if (list.Count == 1) return null; list[0] += list[list.Count - 1]; list.RemoveAt(list.Count - 1); }
            return list.ToArray();
        }

        // GDI+ бросает OutOfMemoryException на огромных линиях далеко за областью отсечения — такие отсекаем сами
        public override void Polyline(IList<Pt> pts, bool closed, Style st)
        {
            int n = pts.Count; if (n == 0) return;
            var dv = new PointF[n]; float mnX = float.MaxValue, mnY = float.MaxValue, mxX = float.MinValue, mxY = float.MinValue;
            for (int i = 0; i < n; i++) { var q = Dev(pts[i]); dv[i] = q; if (q.X < mnX) mnX = q.X; if (q.X > mxX) mxX = q.X; if (q.Y < mnY) mnY = q.Y; if (q.Y > mxY) mxY = q.Y; }
            // The padding covers half the pen width plus a margin, so thick lines just outside
            // still show their edges.
            float pad = (float)(st.Width * S) + 4; if (mxX < clip.Left - pad || mnX > clip.Right + pad || mxY < clip.Top - pad || mnY > clip.Bottom + pad) return;
            var pen = GetPen(st);
            // A single point, or a shape smaller than 0.6 pixel each way, is drawn as a square at
            // least 1 pixel wide centred on the first point.
            if (n == 1 || (mxX - mnX < 0.6f && mxY - mnY < 0.6f))
            { using (var br = new SolidBrush(st.Color)) G.FillRectangle(br, dv[0].X - pen.Width / 2, dv[0].Y - pen.Width / 2, Math.Max(1, pen.Width), Math.Max(1, pen.Width)); return; }
            // Points inside the widened safe rectangle are passed to GDI+ whole; otherwise each
            // segment is clipped on its own, which drops dash continuity across joints.
            bool fromInside = mnX > safe.Left && mxX < safe.Right && mnY > safe.Top && mxY < safe.Bottom;
            try
            {
                if (fromInside) { if (closed && n > 2) G.DrawPolygon(pen, dv); else G.DrawLines(pen, dv); }
                else
                {
                    for (int i = 1; i < n; i++) ClipLine(pen, dv[i - 1], dv[i]);
                    if (closed && n > 2) ClipLine(pen, dv[n - 1], dv[0]);
                }
            }
            catch (OverflowException) { } catch (OutOfMemoryException) { }
        }
        void ClipLine(Pen pen, PointF a, PointF b)
        {
            // Liang–Barsky clipping against the clip rectangle widened by 50 pixels; t0 and t1
            // bound the part of the segment that stays inside.
            double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y; var c = RectangleF.Inflate(clip, 50, 50);
            var p = new[] { -dx, dx, -dy, dy }; var q = new[] { a.X - c.Left, c.Right - a.X, a.Y - c.Top, c.Bottom - a.Y };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to this edge is dropped only if it lies wholly outside the
                // edge.
                if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return; continue; }
                double rr = q[i] / p[i];
                if (p[i] < 0) { if (rr > t1) return; if (rr > t0) t0 = rr; }
                else { if (rr < t0) return; if (rr < t1) t1 = rr; }
            }
            G.DrawLine(pen, (float)(a.X + t0 * dx), (float)(a.Y + t0 * dy), (float)(a.X + t1 * dx), (float)(a.Y + t1 * dy));
        }
        SolidBrush Brush(Color c) { SolidBrush b; if (!brushes.TryGetValue(c.ToArgb(), out b)) { b = new SolidBrush(c); brushes[c.ToArgb()] = b; } return b; }

        // Правило Alternate (чёт-нечет): вложенные контуры дают отверстия при любом направлении обхода
        public override void Fill(List<List<Pt>> rings, Color c)
        {
            using (var gp = new GraphicsPath(FillMode.Alternate))      // чёт-нечет
            {
                foreach (var r in rings) if (r.Count >= 3)
                    gp.AddPolygon(r.Select(p => { var q = Dev(p); return new PointF(Math.Max(safe.Left, Math.Min(safe.Right, q.X)), Math.Max(safe.Top, Math.Min(safe.Bottom, q.Y))); }).ToArray());
                var bb = gp.GetBounds(); if (!bb.IntersectsWith(RectangleF.Inflate(clip, 2, 2))) return;
                try { G.FillPath(Brush(c), gp); } catch { }
            }
        }

        public override void Text(TextRun t)
        {
            if (string.IsNullOrEmpty(t.Text)) return;
            // Text shorter than 1.2 pixels is skipped entirely.
            double pixH = t.Height * t.Frame.ScaleFactor * S; if (pixH < 1.2) return;
            // span is a rough upper bound on the text's extent in pixels, used to cull by the
            // origin alone.
            PointF o = Dev(t.Frame.Apply(new Pt(0, 0))); double span = t.Text.Length * pixH * 1.2 + pixH * 2;
            if (o.X > clip.Right + span || o.X < clip.Left - span || o.Y > clip.Bottom + span || o.Y < clip.Top - span) return;
            if (pixH < 3.5)
            { Polyline(new[] { t.Frame.Apply(new Pt(0, t.Height * .4)), t.Frame.Apply(new Pt(TextGeom.Width(t.Text, t.Font, t.Bold, t.Italic, t.Height), t.Height * .4)) }, false, new Style { Color = Color.FromArgb(150, t.Color) }); return; }
            double K = TextGeom.K(t); var F = t.Frame;
            // The text frame, scaled by K, is combined with the view mapping; B and C are negated
            // and Y is subtracted from DY to undo the device Y flip.
            using (var m = new Matrix((float)(S * F.A * K), (float)(-S * F.B * K), (float)(-S * F.C * K), (float)(S * F.D * K), (float)(S * (F.E - OX) + DX), (float)(DY - S * (F.F - OY))))
            {
                var st = G.Save();
                try
                {
                    G.MultiplyTransform(m);
                    // The string is shifted up by the font ascent so the frame origin sits on the
                    // baseline.
                    G.DrawString(t.Text, TextGeom.GetFont(t.Font, t.Bold, t.Italic), Brush(t.Color), 0, -TextGeom.Ascent(t.Font, t.Bold, t.Italic), TextGeom.Fmt);
                }
                catch { /* сбой одного текста не мешает остальному чертежу */ }
                finally { G.Restore(st); }
            }
        }
        /// <summary>
        /// GDI+ takes the destination's upper-left, upper-right and lower-left corners: v, u+(v-o)
        /// and o, so o maps to the image's lower-left.
        /// </summary>
        public override void Image(Bitmap bmp, Pt o, Pt u, Pt v) { if (bmp == null) { base.Image(null, o, u, v); return; } try { G.DrawImage(bmp, new[] { Dev(v), Dev(u + (v - o)), Dev(o) }); } catch { } }
        /// <summary>
        /// The clip intersects with any active one; the saved state also restores the transform on
        /// pop.
        /// </summary>
        public override void PushClip(List<Pt> poly) { clips.Push(G.Save()); using (var gp = new GraphicsPath()) { gp.AddPolygon(poly.Select(Dev).ToArray()); G.SetClip(gp, CombineMode.Intersect); } }
        public override void PopClip() { if (clips.Count > 0) G.Restore(clips.Pop()); }
        /// <summary>
        /// Only the cached pens and brushes are disposed; the Graphics G is left to its owner.
        /// </summary>
        public void Dispose()
        {
            foreach (var p in pens.Values) p.Dispose();
            foreach (var b in brushes.Values) b.Dispose();
            pens.Clear();
            brushes.Clear();
        }
    }
}
