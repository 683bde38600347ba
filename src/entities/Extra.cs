/*
 * Defines five drawing entities (a four-corner face, a leader, a ray or construction line, a
 * raster image and a viewport), each overriding the shared Entity hooks for drawing, transforming,
 * snapping, geometry text and DXF output. Drawing goes through a DrawCtx: its M matrix maps model
 * points to screen points, and its renderer R receives polylines, fills and images. Transform
 * rewrites the stored points with an M2 matrix, and direction vectors go through ApplyVec instead
 * of Apply. ImageE loads its bitmap lazily and tries the disk only once. ViewportE redraws the
 * first layout's entities through its own view matrix inside a clip window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CadView
{
    public class Face3DE : Entity
    {
        public override string Type => "3DFACE";

        /// <summary>
        /// Bit mask of invisible edges: bit i hides the edge from corner i to corner i+1, wrapping
        /// to corner 0 after corner 3.
        /// </summary>
        [Browsable(false)]
        public int Hidden { get; set; }

        /// <summary>
        /// The constructor allocates four corners, and Draw and Write index 0 to 3, so a shorter
        /// array makes them throw.
        /// </summary>
        [Browsable(false)]
        public Pt[] P { get; set; }

        public override void Draw(DrawCtx c)
        {
            if (!c.Visible(this)) return;
            var st = c.StyleOf(this, 0);
            for (int i = 0; i < 4; i++)
            {
                // For example, Hidden = 5 sets bits 0 and 2, so edges P0–P1 and P2–P3 are skipped
                // and only P1–P2 and P3–P0 are drawn.
                if ((Hidden & (1 << i)) != 0) continue;
                var a = P[i];
                var b = P[(i + 1) % 4];
                // Degenerate edges are dropped, such as the closing edge of a triangle stored with
                // P[3] equal to P[2].
                if (Pt.Dist3(a, b) < 1e-12) continue;
                c.R.Polyline(new[] { c.M.Apply(a), c.M.Apply(b) }, false, st);
            }
        }

        public override void Transform(M2 m)
        {
            P = P.Select(m.Apply).ToArray();
        }

        protected override void DeepCopy()
        {
            // Gives the copy its own array, so replacing a corner in one instance does not change
            // the other.
            P = (Pt[])P.Clone();
        }

        public override IEnumerable<KeyValuePair<Pt, int>> Snaps()
        {
            foreach (var p in P)
                yield return new KeyValuePair<Pt, int>(p, 0);
        }

        public override string Geom()
        {
            return string.Join(";", P.Select(R));
        }

        public override void Write(DxfOut w)
        {
            w.Head("3DFACE", this);
            w.P(10, P[0]);
            w.P(11, P[1]);
            w.P(12, P[2]);
            w.P(13, P[3]);
            // Group 70 is written only when at least one edge is hidden.
            if (Hidden != 0) w.I(70, Hidden);
        }

        public Face3DE()
        {
            P = new Pt[4];
        }
    }

    public class LeaderE : Entity
    {
        public override string Type => "LEADER";

        [Browsable(false)]
        public List<Pt> Pts { get; set; }

        [Category("Выноска"), DisplayName("Стрелка")]
        public bool Arrow { get; set; }

        public override void Draw(DrawCtx c)
        {
            // Leaders are hidden together with dimensions, and at least two points are needed
            // because the arrow reads mp[1].
            if (c.Opt.HideDims || !c.Visible(this) || Pts.Count < 2) return;
            var mp = Pts.Select(c.M.Apply).ToList();
            var st = c.StyleOf(this, 0);
            c.R.Polyline(mp, false, st);
            if (Arrow)
            {
                // Arrow length in screen units: for example, DimAsz 2.5, DimScale 10 and view
                // scale 0.5 give 12.5.
                double asz = c.Doc.DimAsz * c.Doc.DimScale * c.M.ScaleFactor;
                // d is the screen direction from the first point to the second, and n is d turned
                // 90 degrees in the plane.
                var d = (mp[1] - mp[0]).Norm(); var n = new Pt(-d.Y, d.X, 0);
                var tip = mp[0]; var b = tip + d * asz;
                // Triangle with its tip at the first point and its base asz along the leader,
                // half-width asz/6 on each side, so the base is asz/3 wide.
                c.R.Fill(new List<List<Pt>>
                    { new List<Pt> { tip, b + n * (asz / 6), b - n * (asz / 6) } }, st.Color);
            }
        }

        public override void Transform(M2 m)
        {
            Pts = Pts.Select(m.Apply).ToList();
        }

        protected override void DeepCopy()
        {
            Pts = new List<Pt>(Pts);
        }

        public override IEnumerable<KeyValuePair<Pt, int>> Snaps()
        {
            foreach (var p in Pts)
                yield return new KeyValuePair<Pt, int>(p, 0);
        }

        public override string Geom()
        {
            return string.Join(";", Pts.Select(R));
        }

        public override void Write(DxfOut w)
        {
            // Points are exported as plain vertices through WritePoly.
            var vs = Pts.Select(p => new Vertex { P = p }).ToList();
            w.WritePoly(this, vs, false, false, 0, 0);
        }

        public LeaderE()
        {
            Pts = new List<Pt>();
            Arrow = true;
        }
    }

    public class RayE : Entity
    {
        public override string Type => IsXLine ? "XLINE" : "RAY";

        [DisplayName("Базовая точка"), Category("Геометрия")]
        public Pt Base { get; set; }

        [DisplayName("Направление"), Category("Геометрия")]
        public Pt Dir { get; set; }

        [Browsable(false)]
        public bool IsXLine;

        public override void Draw(DrawCtx c)
        {
            if (!c.Visible(this)) return;
            // Both Draw and Write stand in for the infinite line with a finite segment: 20
            // document diagonals long on screen, so it runs past the visible drawing. An XLINE
            // extends that far on both sides of Base, while a RAY starts at Base.
            double L = c.Doc.Diag * 20;
            var d = Dir.Norm();
            var start = IsXLine ? Base - d * L : Base;
            c.R.Polyline(new[] { c.M.Apply(start), c.M.Apply(Base + d * L) }, false, c.StyleOf(this, 0));
        }

        public override void Transform(M2 m)
        {
            Base = m.Apply(Base);
            Dir = m.ApplyVec(Dir);
        }

        public override string Geom()
        {
            return R(Base) + ";" + R(Dir);
        }

        public override void Write(DxfOut w)
        {
            // готовим как бесконечную/луч-линию через длинный отрезок
            double L = w.Doc.Diag * 5;
            var d = Dir.Norm();
            w.Head("LINE", this);
            w.P(10, IsXLine ? Base - d * L : Base);
            w.P(11, Base + d * L);
        }
    }

    public class ImageE : Entity
    {
        public override string Type => "IMAGE";

        [DisplayName("Файл"), Category("Изображение")]
        public string Path { get; set; }

        [DisplayName("Точка вставки"), Category("Изображение")]
        public Pt Pos { get; set; }

        /// <summary>
        /// U and V are per-pixel vectors along the image width and height, so the far width corner
        /// is Pos + U * Size.X.
        /// </summary>
        [Browsable(false)]
        public Pt U { get; set; }

        [Browsable(false)]
        public Pt V { get; set; }

        [DisplayName("Размер, пикс."), Category("Изображение")]
        public Pt Size { get; set; }     // (ширина, высота) в пикселях

        [Browsable(false)]
        public string DefHandle { get; set; }

        [Browsable(false)]
        public System.Drawing.Bitmap Bmp;

        /// <summary>
        /// Set on the first Load call, so a failed search is not repeated: later calls return the
        /// null Bmp without touching the disk.
        /// </summary>
        private bool tried;

        public System.Drawing.Bitmap Load(CadDoc d)
        {
            if (Bmp != null || tried) return Bmp;
            tried = true;
            string p = Path;
            // An empty path is resolved through the document's image-definition table by
            // DefHandle, and the result is stored back into Path.
            if (string.IsNullOrEmpty(p) && DefHandle != null && d.ImageDefs.ContainsKey(DefHandle))
                p = Path = d.ImageDefs[DefHandle];
            if (string.IsNullOrEmpty(p)) return null;

            // Candidates in order: the path as given, the path relative to the drawing's folder,
            // and the bare file name in that folder. For example, "img/a.png" with drawing
            // "d/x.dxf" tries "img/a.png", then "d/img/a.png", then "d/a.png".
            var cands = new List<string> { p };
            if (!string.IsNullOrEmpty(d.FileName))
            {
                cands.Add(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(d.FileName), p));
                cands.Add(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(d.FileName), System.IO.Path.GetFileName(p)));
            }
            foreach (var c in cands)
            {
                try
                {
                    // An exception while opening or decoding a candidate is swallowed and the next
                    // candidate is tried.
                    if (System.IO.File.Exists(c)) { Bmp = new System.Drawing.Bitmap(c); break; }
                }
                catch { }
            }
            return Bmp;
        }

        public override void Draw(DrawCtx c)
        {
            if (!c.Visible(this)) return;
            var p0 = c.M.Apply(Pos);
            var p1 = c.M.Apply(Pos + U * Size.X);
            var p2 = c.M.Apply(Pos + V * Size.Y);
            // The renderer gets the origin plus the screen corners at the end of the width and
            // height; the bitmap passed may be null if loading failed.
            c.R.Image(Load(c.Doc), p0, p1, p2);
        }

        public override void Transform(M2 m)
        {
            Pos = m.Apply(Pos);
            U = m.ApplyVec(U);
            V = m.ApplyVec(V);
        }

        public override IEnumerable<KeyValuePair<Pt, int>> Snaps()
        {
            // The insertion point is the only snap, with kind 3 where the other entities here use
            // 0.
            yield return new KeyValuePair<Pt, int>(Pos, 3);
        }

        public override string Geom()
        {
            return Path + ";" + R(Pos) + ";" + R(U) + ";" + R(V);
        }

        public override void Write(DxfOut w)
        {
            // DXF-IMAGE нужен imagedef; упрощённо экспортируем рамку изображения
            var p0 = Pos; var p1 = Pos + U * Size.X; var p2 = Pos + V * Size.Y;
            // The fourth corner p1 + (p2 - p0) completes the parallelogram, and the outline is
            // written closed.
            w.WritePolyApprox(this, new List<Pt> { p0, p1, p1 + (p2 - p0), p2 }, true);
        }
    }

    public class ViewportE : Entity
    {
        public override string Type => "VIEWPORT";

        /// <summary>
        /// Names of layers whose entities are skipped when drawing through this viewport.
        /// </summary>
        [Browsable(false)]
        public HashSet<string> FrozenLayers = new HashSet<string>();

        [DisplayName("Центр"), Category("Видовой экран")]
        public Pt Center { get; set; }

        [DisplayName("Ширина"), Category("Видовой экран")]
        public double W { get; set; }

        [DisplayName("Высота"), Category("Видовой экран")]
        public double H { get; set; }

        [DisplayName("Центр вида"), Category("Видовой экран")]
        public Pt ViewCenter { get; set; }

        [DisplayName("Высота вида"), Category("Видовой экран")]
        public double ViewHeight { get; set; }

        [DisplayName("Поворот вида"), Category("Видовой экран")]
        public double Twist { get; set; }

        [Browsable(false)]
        public bool Off { get; set; }

        [DisplayName("Номер"), Category("Видовой экран")]
        public int Id { get; set; }

        public override void Draw(DrawCtx c)
        {
            // Viewport number 1 is never drawn, and InViewport stops a viewport from being drawn
            // inside another viewport's contents.
            if (Id == 1 || c.InViewport || Off || W <= 0 || H <= 0) return;
            var outline = new List<Pt>
            {
                new Pt(Center.X - W / 2, Center.Y - H / 2, 0), new Pt(Center.X + W / 2, Center.Y - H / 2, 0),
                new Pt(Center.X + W / 2, Center.Y + H / 2, 0), new Pt(Center.X - W / 2, Center.Y + H / 2, 0)
            };
            var mo = outline.Select(c.M.Apply).ToList();
            if (c.Visible(this)) c.R.Polyline(mo, true, c.StyleOf(this, 0));

            // Without a view height or any layout, only the frame is drawn.
            if (ViewHeight <= 0 || c.Doc.Layouts.Count == 0) return;
            // k maps model view height onto paper height; for example, H = 100 and ViewHeight =
            // 500 give k = 0.2.
            double k = H / ViewHeight;
            // The factors move ViewCenter to the origin, rotate by Twist degrees, scale by k, move
            // to Center, and finish with the outer screen matrix.
            var M = c.M * M2.Translate(Center.X, Center.Y) * M2.Scale(k, k)
                    * M2.Rotate(Twist * Math.PI / 180) * M2.Translate(-ViewCenter.X, -ViewCenter.Y);
            // отсечение по окну видового экрана
            var vb = BBox.Empty;
            foreach (var pt in mo) vb.Add(pt);
            // The whole viewport is skipped when its screen rectangle is outside what the renderer
            // shows.
            if (!c.R.Visible(vb)) return;
            c.R.PushClip(mo);
            var inner = new DrawCtx { R = c.R, Doc = c.Doc, Opt = c.Opt, M = M, InViewport = true };
            // Entities of the first layout are what the viewport shows.
            foreach (var e in c.Doc.Layouts[0].Entities)
            {
                // Honors the renderer's abort flag, and PopClip still runs after the break.
                if (c.R.Abort) break;
                if (FrozenLayers.Count > 0 && FrozenLayers.Contains(e.Layer)) continue;
                // Each entity is culled by its document bounds mapped through the viewport matrix.
                if (!c.R.Visible(c.Doc.Bounds(e).Transform(M))) continue;
                // An entity that throws is skipped, so the rest still draw and PopClip keeps the
                // clip stack balanced.
                try { e.Draw(inner); } catch { }
            }
            c.R.PopClip();
        }

        public override void Transform(M2 m)
        {
            Center = m.Apply(Center);
            // Only the frame moves and scales; ViewCenter, ViewHeight and Twist stay, so k = H /
            // ViewHeight grows with the scale factor.
            W *= m.ScaleFactor;
            H *= m.ScaleFactor;
        }

        /// <summary>
        /// Viewports produce no DXF output.
        /// </summary>
        public override void Write(DxfOut w)
        {
        }
    }
}
