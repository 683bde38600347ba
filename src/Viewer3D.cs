/*
 * Software-renders a triangle mesh into a Bitmap using its own pixel, depth and triangle-id
 * buffers, and maps screen points back onto the model for picking. SetMesh stores the mesh and its
 * bounds. Render calls Prep to fix the rotation terms, view centre and zoom. It then rasterizes
 * shaded triangles with an optional section cut, draws edge lines over them and copies the pixels
 * out. Screen, Unproject and Pick reuse the size, trig terms and buffers left by the last Render,
 * so they only give meaningful results after a Render at the current view.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace CadView
{
    // ═══════════ 3D: отрисовка модели (solid/прозрачность/каркас/сечение/подсветка) ═══════════
    public class Viewer3D
    {
        public Mesh3D Mesh;
        /// <summary>
        /// 35.264 degrees is the standard isometric elevation. Zoom is in pixels per model unit,
        /// and any value of 0 or below makes the next Prep fit the model to the window.
        /// </summary>
        public double Yaw = 45, Pitch = 35.264, Zoom = 1;   // Zoom=0 → подогнать
        public double PanX, PanY;
        public Style3D Style;
        public int SectionAxis = -1;                        // -1 нет сечения
        public double SectionPos = 0.5;                     // доля по оси сечения
        public bool SectionFlip;
        public Color Bg = Color.FromArgb(200, 205, 212);

        /// <summary>
        /// View-space centre of the bounds; Prep projects it so the model's centre lands in the
        /// middle of the image before panning.
        /// </summary>
        Pt center;
        double[] bb;

        /// <summary>
        /// bb holds min X, Y, Z in slots 0..2 and max X, Y, Z in slots 3..5, as the centre formula
        /// uses.
        /// </summary>
        public void SetMesh(Mesh3D m)
        {
            Mesh = m; bb = m.Bounds();
            center = new Pt((bb[0] + bb[3]) / 2, (bb[1] + bb[4]) / 2, (bb[2] + bb[5]) / 2);
            Zoom = 0;
        }

        public void SetView(string name)
        {
            switch (name)
            {
                case "top": Yaw = 0; Pitch = 90; break;
                case "bottom": Yaw = 0; Pitch = -90; break;
                case "front": Yaw = 0; Pitch = 0; break;
                case "back": Yaw = 180; Pitch = 0; break;
                case "left": Yaw = 90; Pitch = 0; break;
                case "right": Yaw = -90; Pitch = 0; break;
                case "sw": Yaw = 45; Pitch = 35.264; break;
                case "se": Yaw = -45; Pitch = 35.264; break;
                case "ne": Yaw = -135; Pitch = 35.264; break;
                case "nw": Yaw = 135; Pitch = 35.264; break;
            }
            // Any name, including one not listed, clears the pan and requests a refit on the next
            // render.
            PanX = PanY = 0; Zoom = 0;
        }

        // преобразование в экранные координаты (x,y) + глубина (z вида)
        double cy, sy, cp, sp, cvx, cvy;
        /// <summary>
        /// Set by Prep and read by every projection and buffer index, so they describe the size of
        /// the last Render.
        /// </summary>
        int W, H;

        void Prep(int w, int h)
        {
            W = w; H = h;
            double a = Yaw * Math.PI / 180, p = Pitch * Math.PI / 180;
            cy = Math.Cos(a); sy = Math.Sin(a); cp = Math.Cos(p); sp = Math.Sin(p);
            double x, y, d; ToView(center, out x, out y, out d);
            cvx = x; cvy = y;
            // Fit on diagonal: at 800×600 with a bounds diagonal of 200 units, Zoom = 600·0.85/200
            // = 2.55 px/unit. The 1e-9 floor keeps a single-point model from dividing by zero.
            if (Zoom <= 0)
            {
                double diag = Math.Sqrt((bb[3] - bb[0]) * (bb[3] - bb[0]) + (bb[4] - bb[1]) * (bb[4] - bb[1]) + (bb[5] - bb[2]) * (bb[5] - bb[2]));
                Zoom = Math.Min(w, h) * 0.85 / Math.Max(diag, 1e-9);
            }
        }

        // world → (viewX, viewY, depth): d — глубина (чем больше — ближе к камере)
        void ToView(Pt p, out double x, out double y, out double d)
        {
            // Yaw turns the model about world Z, then pitch tilts it. With Pitch 90 (top view), y
            // = ry and d = rz, so higher Z is nearer the camera.
            double rx = p.X * cy - p.Y * sy;
            double ry = p.X * sy + p.Y * cy;
            double rz = p.Z;
            x = rx;
            y = ry * sp + rz * cp;
            d = rz * sp - ry * cp;
        }

        public PointF Screen(Pt p)
        {
            double x, y, d; ToView(p, out x, out y, out d);
            // Screen Y grows downward, hence the minus on the view-y term.
            return new PointF((float)(W / 2.0 + (x - cvx) * Zoom + PanX), (float)(H / 2.0 - (y - cvy) * Zoom + PanY));
        }

        // обратное: экран + глубина → мир
        public Pt Unproject(double scrX, double scrY, double depth)
        {
            // Undoes Screen's pan, zoom and centring to recover view x and y.
            double x = (scrX - W / 2.0 - PanX) / Zoom + cvx;
            double y = -(scrY - H / 2.0 - PanY) / Zoom + cvy;
            double rx, ry, rz;
            // y = ry*sp + rz*cp ; d = rz*sp - ry*cp
            //  | sp cp | |ry|   |y|
            //  |-cp sp | |rz| = |d|
            ry = sp * y - cp * depth;
            // The pitch matrix is a rotation, so its inverse is its transpose; substituting back
            // gives sp·y − cp·d = ry exactly.
            rz = cp * y + sp * depth;
            rx = x;
            // обратный поворот на yaw → мир
            return new Pt(rx * cy + ry * sy, -rx * sy + ry * cy, rz);
        }

        public Bitmap Render(int w, int h)
        {
            if (Mesh == null || w < 2 || h < 2) return null;
            Prep(w, h);
            int total = w * h;
            // Buffers are reused between frames and reallocated only when the pixel count changes.
            // Depth starts at −∞ so any triangle wins, and id −1 marks empty pixels for Pick.
            if (Pixels == null || Pixels.Length != total) { Pixels = new int[total]; zbuf = new float[total]; ids = new int[total]; }
            int bg = Bg.ToArgb();
            for (int i = 0; i < total; i++) { Pixels[i] = bg; zbuf[i] = float.NegativeInfinity; ids[i] = -1; }
            // фон с градиентом сверху вниз
            for (int y = 0; y < h; y++)
            {
                // Each row overwrites the flat background with a blend up to 35% toward white at
                // the bottom; for Bg.R = 200 the last row reaches about 219.
                double t = (double)y / h;
                int r = (int)(Bg.R + (255 - Bg.R) * 0.35 * t), g = (int)(Bg.G + (255 - Bg.G) * 0.35 * t), b = (int)(Bg.B + (255 - Bg.B) * 0.35 * t);
                int col = unchecked((int)0xFF000000) | (Math.Min(255, r) << 16) | (Math.Min(255, g) << 8) | Math.Min(255, b);
                for (int x = 0; x < w; x++) Pixels[y * w + x] = col;
            }
            // предрасчёт вершин: экран x,y, глубина d, знак отсечения
            int tc = Mesh.TriCount;
            // Mesh.V stores nine coordinates per triangle, so vertex i of the flat arrays is
            // triangle i/3. cl is the signed distance past the cut plane, and positive means the
            // side to hide.
            float[] scrX = new float[tc * 3], scrY = new float[tc * 3], dd = new float[tc * 3], cl = new float[tc * 3];
            // The cut lies at a fraction of the bounds along the axis: a Z range of 0..10 with
            // SectionPos 0.5 cuts at 5.
            double cutPos = SectionAxis >= 0 ? bb[SectionAxis] + (bb[SectionAxis + 3] - bb[SectionAxis]) * SectionPos : 0;
            var V = Mesh.V;
            for (int i = 0; i < tc * 3; i++)
            {
                var world = new Pt(V[i * 3], V[i * 3 + 1], V[i * 3 + 2]);
                double x, y, d; ToView(world, out x, out y, out d);
                scrX[i] = (float)(W / 2.0 + (x - cvx) * Zoom + PanX);
                scrY[i] = (float)(H / 2.0 - (y - cvy) * Zoom + PanY);
                dd[i] = (float)d;
                if (SectionAxis >= 0)
                    cl[i] = (float)((SectionAxis == 0 ? world.X : (SectionAxis == 1 ? world.Y : world.Z)) - cutPos) * (SectionFlip ? -1 : 1);
            }

            // свет из вида: над-слева-впереди
            double lx = -0.35, ly = 0.55, lz = 0.76, ln = Math.Sqrt(lx * lx + ly * ly + lz * lz);
            lx /= ln; ly /= ln; lz /= ln;
            // Wireframe still rasterizes triangles without painting, so the depth and id buffers
            // stay filled for picking.
            bool solid = Style != Style3D.Каркас;

            for (int ti = 0; ti < tc; ti++)
            {
                var part = Mesh.Parts[Mesh.TriPart[ti]];
                if (!part.Visible) continue;
                int i0 = ti * 3, i1 = ti * 3 + 1, i2 = ti * 3 + 2;
                // Only triangles wholly on the hidden side are skipped here; partly cut ones are
                // trimmed per pixel in RasterTri.
                if (SectionAxis >= 0 && cl[i0] > 0 && cl[i1] > 0 && cl[i2] > 0) continue;
                // нормаль → в видовые координаты (для освещённости)
                double nx0 = Mesh.N[ti * 3], ny0 = Mesh.N[ti * 3 + 1], nz0 = Mesh.N[ti * 3 + 2];
                double vnx = nx0 * cy - ny0 * sy, vry = nx0 * sy + ny0 * cy, vny = vry * sp + nz0 * cp, vdepth = nz0 * sp - vry * cp;
                // A normal pointing away from the camera means the interior is visible. With a
                // section active, that is shown as the cut face in a fixed yellow.
                bool backFace = vdepth < 0;
                double lit = Math.Abs(vnx * lx + vny * ly + vdepth * lz);
                Color baseCol = backFace && SectionAxis >= 0 ? Color.FromArgb(235, 200, 60) : part.Color;
                // The absolute dot product lights back faces like front faces; 28% ambient keeps
                // faces turned away from the light visible.
                double k = 0.28 + 0.72 * lit;
                // лёгкая подсветка бликом
                double spec = Math.Pow(Math.Max(0, (backFace ? -1 : 1) * vdepth), 24) * 0.25;
                // The highlight peaks when the normal faces the camera: |vdepth| = 1 adds 0.25·255
                // ≈ 64 to each channel before clamping.
                int r = Math.Min(255, (int)(baseCol.R * k + 255 * spec)), g = Math.Min(255, (int)(baseCol.G * k + 255 * spec)), b = Math.Min(255, (int)(baseCol.B * k + 255 * spec));
                int col = unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b;
                RasterTri(scrX[i0], scrY[i0], dd[i0], cl[i0], scrX[i1], scrY[i1], dd[i1], cl[i1], scrX[i2], scrY[i2], dd[i2], cl[i2],
                    solid ? col : 0, ti, solid);
            }

            // рёбра восприятия / каркас / габариты
            if (Style == Style3D.Поверхность_с_рёбрами || Style == Style3D.Каркас || Style == Style3D.Габариты)
            {
                int edgeCol = Style == Style3D.Каркас ? unchecked((int)0xFF203040) : unchecked((int)0xFF1A1F28);
                // Each edge line holds two endpoints in slots 0..5 and, in slot 6, a triangle
                // index used to check its part's visibility.
                foreach (var el in Mesh.EdgeLines)
                {
                    if (!Mesh.Parts[Mesh.TriPart[(int)el[6]]].Visible) continue;
                    var a = new Pt(el[0], el[1], el[2]); var b = new Pt(el[3], el[4], el[5]);
                    if (SectionAxis >= 0)
                    {
                        double ca = ((SectionAxis == 0 ? a.X : (SectionAxis == 1 ? a.Y : a.Z)) - cutPos) * (SectionFlip ? -1 : 1);
                        double cb = ((SectionAxis == 0 ? b.X : (SectionAxis == 1 ? b.Y : b.Z)) - cutPos) * (SectionFlip ? -1 : 1);
                        // Clip the hidden end onto the plane: with ca = 2 and cb = −2 the fraction
                        // is 0.5, so a moves to the midpoint.
                        if (ca > 0 && cb > 0) continue;
                        // обрезать ребро по плоскости
                        if (ca > 0) a = a + (b - a) * (ca / (ca - cb));
                        else if (cb > 0) b = b + (a - b) * (cb / (cb - ca));
                    }
                    // Wireframe edges ignore depth; the other styles test against the surfaces
                    // already drawn.
                    Line3(a, b, edgeCol, Style == Style3D.Каркас);
                }
            }

            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // A 32bpp row is exactly w·4 bytes, so the flat ARGB ints copy straight into the
            // locked bits row after row.
            Marshal.Copy(Pixels, 0, data.Scan0, total);
            bmp.UnlockBits(data);
            return bmp;
        }

        // растеризация треугольника с z-буфером + запоминание id для pick
        void RasterTri(float x0, float y0, float d0, float s0, float x1, float y1, float d1, float s1, float x2, float y2, float d2, float s2, int col, int id, bool paint)
        {
            // Bounding box of the triangle, clamped to the image; a fully off-screen triangle
            // yields an empty range and returns.
            int minX = Math.Max(0, (int)Math.Floor(Math.Min(x0, Math.Min(x1, x2)))), maxX = Math.Min(W - 1, (int)Math.Ceiling(Math.Max(x0, Math.Max(x1, x2))));
            int minY = Math.Max(0, (int)Math.Floor(Math.Min(y0, Math.Min(y1, y2)))), maxY = Math.Min(H - 1, (int)Math.Ceiling(Math.Max(y0, Math.Max(y1, y2))));
            if (minX > maxX || minY > maxY) return;
            // den is twice the signed area. Dividing by it makes the weights positive inside for
            // either winding, and near-zero area is dropped.
            float den = (x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0);
            if (Math.Abs(den) < 1e-6f) return;
            float inv = 1f / den;
            bool sect = SectionAxis >= 0;
            for (int y = minY; y <= maxY; y++)
            {
                float py = y + 0.5f;
                for (int x = minX; x <= maxX; x++)
                {
                    float px = x + 0.5f;
                    // Barycentric weights at the pixel centre: w0 is the share of vertex 0, from
                    // the sub-triangle opposite it.
                    float w0 = ((x1 - px) * (y2 - py) - (x2 - px) * (y1 - py)) * inv;
                    float w1 = ((x2 - px) * (y0 - py) - (x0 - px) * (y2 - py)) * inv;
                    float w2 = 1 - w0 - w1;
                    // The small negative tolerance keeps pixels on shared edges from falling into
                    // gaps between neighbouring triangles.
                    if (w0 < -1e-4f || w1 < -1e-4f || w2 < -1e-4f) continue;
                    // Interpolated cut distance trims the part of a straddling triangle that lies
                    // past the plane.
                    if (sect && (w0 * s0 + w1 * s1 + w2 * s2) > 0) continue;
                    float z = w0 * d0 + w1 * d1 + w2 * d2;
                    int idx = y * W + x;
                    // Larger depth is nearer. A tie keeps the triangle drawn first.
                    if (z <= zbuf[idx]) continue;
                    zbuf[idx] = z; ids[idx] = id;
                    if (paint) Pixels[idx] = col;
                }
            }
        }

        void Line3(Pt a, Pt b, int col, bool noDepth)
        {
            double ax, ay, ad, bx, by, bd;
            ToView(a, out ax, out ay, out ad);
            ToView(b, out bx, out by, out bd);
            double sx0 = W / 2.0 + (ax - cvx) * Zoom + PanX, sy0 = H / 2.0 - (ay - cvy) * Zoom + PanY;
            double sx1 = W / 2.0 + (bx - cvx) * Zoom + PanX, sy1 = H / 2.0 - (by - cvy) * Zoom + PanY;
            // One sample per pixel along the longer screen axis; lines spanning over 20000 pixels
            // are skipped.
            int steps = (int)Math.Max(Math.Abs(sx1 - sx0), Math.Abs(sy1 - sy0)) + 1;
            if (steps > 20000) return;
            // Depth bias of 0.2% of the summed box sides (0.4 for a 100×50×50 box) lets edges
            // lying on a surface win over that surface's own depth.
            double eps = ((bb[3] - bb[0]) + (bb[4] - bb[1]) + (bb[5] - bb[2])) * 0.002;
            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                int x = (int)(sx0 + (sx1 - sx0) * t), y = (int)(sy0 + (sy1 - sy0) * t);
                if (x < 0 || y < 0 || x >= W || y >= H) continue;
                int idx = y * W + x;
                double d = ad + (bd - ad) * t;
                if (noDepth || d >= zbuf[idx] - eps) Pixels[idx] = col;
            }
        }

        // pick: экран → точка на поверхности + индекс треугольника + привязка к его вершинам рядом с курсором
        public bool Pick(int x, int y, out Pt world, out int tri, double snapPx = 9)
        {
            world = default(Pt); tri = -1;
            // ids and W/H come from the last Render, so picking before any render, or outside its
            // image, fails.
            if (ids == null || x < 0 || y < 0 || x >= W || y >= H) return false;
            // ищем попадание пикселем (окно 7x7 для устойчивости)
            int bestId = -1; double best = double.MaxValue; int bx = x, by = y;
            // Nearest filled pixel in a 7×7 window around the cursor, by squared distance, so a
            // click just off a thin face still hits it.
            for (int dy = -3; dy <= 3; dy++) for (int dx = -3; dx <= 3; dx++)
                {
                    int xx = x + dx, yy = y + dy;
                    if (xx < 0 || yy < 0 || xx >= W || yy >= H) continue;
                    int id = ids[yy * W + xx];
                    if (id < 0) continue;
                    double d = dx * dx + dy * dy;
                    if (d < best) { best = d; bestId = id; bx = xx; by = yy; }
                }
            if (bestId < 0) return false;
            tri = bestId;
            // Pixel centre plus the stored depth gives the surface point under the hit pixel.
            world = Unproject(bx + 0.5, by + 0.5, zbuf[by * W + bx]);
            // привязка к вершинам найденного треугольника рядом с курсором
            double snap = snapPx;
            // Replaces the surface point with the triangle vertex closest on screen, if it is
            // nearer than snapPx pixels.
            for (int k = 0; k < 3; k++)
            {
                var vp = Mesh.Vtx(bestId, k);
                var sp = Screen(vp);
                double d = Math.Sqrt((sp.X - x) * (sp.X - x) + (sp.Y - y) * (sp.Y - y));
                if (d < snap) { snap = d; world = vp; }
            }
            return true;
        }

        // охват текущей модели (для подгонки)
        public double[] BoundsBox { get { return bb; } }

        // внутренние буферы
        float[] zbuf;
        /// <summary>
        /// Triangle index per pixel from the last Render, −1 where nothing was drawn.
        /// </summary>
        int[] ids;
        /// <summary>
        /// ARGB colour per pixel, row-major at width W, from the last Render.
        /// </summary>
        public int[] Pixels;
    }
}
