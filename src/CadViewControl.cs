/*
 * Shows one layout of a CadDoc in a WinForms control, pans and zooms it, and runs interactive
 * tools for selection, measurement, drawing, markup and editing; a separate 3D mode hands
 * rendering and picking to V3. Cx, Cy and Scale tie world to screen through ToWorld and ToScreen.
 * OnPaint renders the layout into a cached bitmap and draws the overlay (selection, measurements,
 * tool preview, snap marker) on top of it on every paint. Mouse, keyboard and typed input put
 * world points into pts, and AddPoint, Finish and InputValue turn them into results or new
 * entities. Every document change goes through Apply as an EditAction so Undo and Redo can replay
 * it, and SetDoc must run before the editing members, which read Doc directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace CadView
{
    /// <summary>Контрол просмотра и редактирования: панорама, зум, выделение, инструменты.</summary>
    public class CadViewControl : Control
    {
        /// <summary>
        /// Null until SetDoc. Painting, ZoomExtents and the mouse-down and mouse-move handlers
        /// return early while it is null.
        /// </summary>
        public CadDoc Doc;
        /// <summary>
        /// Index into Doc.Layouts. It is read through CurLayout, which clamps it into range.
        /// </summary>
        public int LayoutIndex;
        /// <summary>
        /// Together with Scale this fixes the mapping used by ToWorld and ToScreen.
        /// </summary>
        public double Cx, Cy;     // центр вида (мир
        /// <summary>
        /// Pixels per world unit: at 2, one world unit spans two pixels. ZoomExtents resets it to 1
        /// when the fit comes out invalid.
        /// </summary>
        public double Scale = 1.0;
        /// <summary>
        /// Options passed to Doc.RenderLayout. Bg is also the clear colour for the cache and for
        /// the overlay renderers.
        /// </summary>
        public RenderOptions Opt = new RenderOptions();
        /// <summary>
        /// When on, SnapPoint looks for entity snap points near the cursor. F3 toggles it.
        /// </summary>
        public bool OSnap = true;
        /// <summary>
        /// When on, OrthoFix forces each new point onto the horizontal or vertical line through the
        /// previous point. F8 toggles it.
        /// </summary>
        public bool Ortho;
        /// <summary>
        /// Filled by clicks, selection boxes, SelectAll and the edit commands. It is drawn in the
        /// overlay and is the input for move, copy, rotate, scale, delete, explode and group.
        /// </summary>
        public readonly List<Entity> Selection = new List<Entity>();
        /// <summary>
        /// Optional per-entity colour callback, handed to Doc.RenderLayout on every cache rebuild.
        /// </summary>
        public Func<Entity, Color?> Highlight;

        public event EventHandler SelectionChanged;
        /// <summary>
        /// Raised by Redraw unless it is called with false. SetView, RefreshDoc, Apply and Undo
        /// pass false.
        /// </summary>
        public event EventHandler ViewChanged;
        public event EventHandler DocChanged;
        public event EventHandler ToolChanged;
        /// <summary>
        /// Carries the raw world point under the cursor, before snap or ortho.
        /// </summary>
        public event Action<Pt> CursorMoved;
        /// <summary>
        /// Receives prompts and status text through Say.
        /// </summary>
        public event Action<string> Hint;
        /// <summary>
        /// Receives measurement results through Result, which also sends them to Hint.
        /// </summary>
        public event Action<string> MeasureResult;
        /// <summary>
        /// Raised by Finish with the rectangle picked by the Fragment tool.
        /// </summary>
        public event Action<BBox> FragmentSelected;
        /// <summary>
        /// Host prompt: the first argument is the question, the second the default. With no
        /// handler, the Text and Scale tools skip their step, and arrow markup is placed without
        /// text.
        /// </summary>
        public event Func<string, string, string> AskText;

        // ---- 3D
        public readonly Viewer3D V3 = new Viewer3D();
        /// <summary>
        /// Switches painting and mouse handling to the 3D viewer.
        /// </summary>
        public bool Mode3D;

        /// <summary>
        /// Bitmap of the last full render, plus the view centre and scale it was drawn at. OnPaint
        /// shifts it while only the centre changes and rebuilds it otherwise.
        /// </summary>
        Bitmap cache; double cacheCx, cacheCy, cacheScale;
        /// <summary>
        /// Client size the cache was built for. A different size forces a rebuild.
        /// </summary>
        Size cacheSize;
        /// <summary>
        /// Set by Redraw, by resizing and by 3D view changes so the next paint re-renders. A 2D pan
        /// leaves it clear, so the cached frame is only shifted.
        /// </summary>
        bool dirty = true;

        /// <summary>
        /// Double buffering and full user painting avoid flicker. Selectable plus TabStop let the
        /// control take keyboard focus for tool keys.
        /// </summary>
        public CadViewControl()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Resets all per-document state before fitting the new document to the window: selection,
        /// tool points, measurements, marker, undo history and Modified.
        /// </summary>
        public void SetDoc(CadDoc d)
        {
            Doc = d;
            LayoutIndex = 0;
            Selection.Clear();
            pts.Clear(); measureGeom.Clear(); measureLabels.Clear(); marker = null;
            UndoStack.Clear(); RedoStack.Clear();
            Modified = false;
            // The 3D view is chosen only when the document is flagged 3D and each layout is empty
            // or holds nothing but Face3DE and MeshE entities. Any other entity keeps the 2D view.
            Mode3D = d.Is3D && d.Layouts.All(l => l.Entities.Count == 0 || l.Entities.All(e => e is Face3DE || e is MeshE));
            if (d.Is3D) V3.SetMesh(d.Mesh);
            // Raster documents get a fixed grey background; others keep the current Opt.Bg.
            Opt.Bg = d.IsRaster ? Color.FromArgb(90, 94, 100) : Opt.Bg;
            // Runs after Mode3D is set, so it either resets the 3D camera or fits the 2D extents.
            ZoomExtents();
        }

        /// <summary>
        /// Clamps LayoutIndex into range. With three layouts, index 5 gives layout 2 and index -1
        /// gives layout 0.
        /// </summary>
        public Layout CurLayout => Doc.Layouts[Math.Max(0, Math.Min(LayoutIndex, Doc.Layouts.Count - 1))];

        /// <summary>
        /// A selection belongs to one layout, so switching layouts clears it and fits the new
        /// layout.
        /// </summary>
        public void SetLayout(int i) { LayoutIndex = i; Selection.Clear(); ZoomExtents(); RaiseSel(); }

        /// <summary>
        /// In 3D it resets the V3 zoom and pan. In 2D it centres on the layout extents and keeps
        /// the smaller of the two axis scales, so the whole box fits with 15 pixels of margin on
        /// each side.
        /// </summary>
        public void ZoomExtents()
        {
            if (Doc == null) return;
            if (Mode3D) { V3.Zoom = 0; V3.PanX = V3.PanY = 0; Redraw(); return; }
            var b = Doc.Extents(LayoutIndex);
            if (!b.Valid) { Cx = Cy = 0; Scale = 1; Redraw(); return; }
            Cx = b.Center.X; Cy = b.Center.Y;
            // Example: an 800×600 control and extents of 200×100 give sx = 770/200 = 3.85 and sy =
            // 570/100 = 5.7, so Scale = 3.85. The 1e-9 floor stops a zero-width or zero-height box
            // from dividing by zero.
            double sx = (Width - 30) / Math.Max(b.Width, 1e-9), sy = (Height - 30) / Math.Max(b.Height, 1e-9);
            Scale = Math.Min(sx, sy);
            // Catches zero, negative, infinite or NaN scales, for instance from a control narrower
            // than 30 pixels, and falls back to 1.
            if (Scale <= 0 || double.IsInfinity(Scale) || double.IsNaN(Scale)) Scale = 1;
            Redraw();
        }

        /// <summary>
        /// Centres on the box and fits it enlarged by pad; 1.15 leaves about 7.5% margin on each
        /// side. An invalid box leaves the view unchanged.
        /// </summary>
        public void ZoomTo(BBox b, double pad = 1.15)
        {
            if (!b.Valid) return;
            Cx = b.Center.X; Cy = b.Center.Y;
            double w = Math.Max(b.Width, 1e-9) * pad, h = Math.Max(b.Height, 1e-9) * pad;
            Scale = Math.Min(Width / w, Height / h);
            // A box with neither width nor height keeps a scale of at least 10.
            if (b.Width < 1e-9 && b.Height < 1e-9) Scale = Math.Max(Scale, 10);
            Redraw();
        }

        /// <summary>
        /// Multiplies Scale by f and moves the centre so the world point under the pixel at stays
        /// under it. Without at, the control centre is used. In 3D only V3.Zoom is scaled.
        /// </summary>
        public void ZoomBy(double f, Point? at = null)
        {
            if (Mode3D) { V3.Zoom *= f; Redraw(); return; }
            var p = at ?? new Point(Width / 2, Height / 2);
            var w = ToWorld(p);
            Scale *= f;
            // This solves ToWorld for the new centre. With Width 800, at.X 600, w.X 50 and a new
            // Scale of 2: Cx = 50 - (600 - 400)/2 = -50, and ToWorld of pixel 600 gives -50 +
            // 200/2 = 50 again.
            Cx = w.X - (p.X - Width / 2.0) / Scale;
            // The sign is opposite to X because screen Y grows downward while world Y grows
            // upward.
            Cy = w.Y + (p.Y - Height / 2.0) / Scale;
            Redraw();
        }

        /// <summary>
        /// Sets the view directly and redraws without raising ViewChanged, so a ViewChanged handler
        /// can call it without raising the event again.
        /// </summary>
        public void SetView(double cx, double cy, double scale)
        {
            Cx = cx; Cy = cy; Scale = scale;
            Redraw(false);
        }

        /// <summary>
        /// Takes the pixel offset from the control centre, divides it by Scale and flips Y.
        /// Example: 800×600, Cx 100, Cy 50, Scale 2: pixel (500, 200) maps to (150, 100).
        /// </summary>
        public Pt ToWorld(Point s) => new Pt(Cx + (s.X - Width / 2.0) / Scale, Cy - (s.Y - Height / 2.0) / Scale);
        /// <summary>
        /// Inverse of ToWorld: world (150, 100) in the same view returns pixel (500, 200).
        /// </summary>
        public PointF ToScreen(Pt w) => new PointF((float)((w.X - Cx) * Scale + Width / 2.0), (float)(Height / 2.0 - (w.Y - Cy) * Scale));

        /// <summary>
        /// Marks the cache stale and queues a paint, so the next OnPaint re-renders the whole
        /// layout.
        /// </summary>
        public void Redraw(bool raise = true)
        {
            dirty = true;
            Invalidate();
            if (raise && ViewChanged != null) ViewChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Calls Doc.InvalidateBounds before re-rendering and does not raise ViewChanged.
        /// </summary>
        public void RefreshDoc()
        {
            if (Doc != null) Doc.InvalidateBounds();
            Redraw(false);
        }

        /// <summary>
        /// Paints in two layers. The layout goes into the cache only when it is dirty, missing or
        /// the wrong size; every paint then blits the cache and draws the overlay over it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // With no document only a grey background is painted.
            if (Doc == null) { g.Clear(Color.FromArgb(120, 125, 132)); return; }
            if (Mode3D) { Paint3D(g); Demo.Watermark(g, ClientRectangle); return; }
            if (dirty || cache == null || cacheSize != ClientSize)
            {
                if (cache != null) cache.Dispose();
                cache = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
                using (var bg = Graphics.FromImage(cache))
                {
                    bg.Clear(Opt.Bg);
                    // Anti-aliasing is dropped for layouts with 60000 or more entities.
                    bg.SmoothingMode = CurLayout.Entities.Count < 60000 ? SmoothingMode.AntiAlias : SmoothingMode.HighSpeed;
                    bg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    // Bicubic filtering is used only for raster documents shown below 1:1, where
                    // images are reduced.
                    bg.InterpolationMode = Doc.IsRaster && Scale < 1 ? InterpolationMode.HighQualityBicubic : InterpolationMode.Bilinear;
                    // The renderer uses the same centre and scale as ToScreen and clips to the
                    // client rectangle.
                    var r = new GdiRenderer(bg, Scale, Cx, Cy, Width / 2.0, Height / 2.0, new RectangleF(0, 0, Width, Height))
                    { ShowLw = Opt.ShowLw, Background = Opt.Bg };
                    Doc.RenderLayout(r, LayoutIndex, Opt, Highlight, null);
                    r.Dispose();
                }
                // Records the view the cache was drawn for; the shift check below compares against
                // it.
                cacheCx = Cx; cacheCy = Cy; cacheScale = Scale; cacheSize = ClientSize;
                dirty = false;
            }
            // перенос старого кадра, если вид только смещён
            if (Math.Abs(cacheScale - Scale) < 1e-12 * Scale)
            {
                // At the same scale the cache is offset by the centre change in pixels. Example:
                // at Scale 2 a move of Cx from 100 to 110 gives ox = (100 - 110) × 2 = -20, so the
                // old frame is drawn 20 pixels to the left. The uncovered strip shows background
                // until the pan ends and Redraw rebuilds the cache.
                float ox = (float)((cacheCx - Cx) * Scale), oy = (float)((Cy - cacheCy) * Scale);
                // Clearing is needed only for an offset frame, since an unshifted cache covers the
                // whole client area.
                if (ox != 0 || oy != 0) g.Clear(Opt.Bg);
                g.DrawImageUnscaled(cache, (int)Math.Round(ox), (int)Math.Round(oy));
            }
            else { dirty = true; Invalidate(); return; }

            // оверлей
            DrawOverlay(g);
            Demo.Watermark(g, ClientRectangle);
        }

        // ---------------- 3D
        void Paint3D(Graphics g)
        {
            // The 3D image is rebuilt only when it is dirty or the size changed. The bounds box,
            // axes and pick points are drawn over it on every paint. V3.Render gets at least 2×2
            // pixels, and a null result becomes a 1×1 bitmap so the blit always has an image.
            if (dirty || cache == null || cacheSize != ClientSize)
            {
                if (cache != null) cache.Dispose();
                cache = V3.Render(Math.Max(2, Width), Math.Max(2, Height)) ?? new Bitmap(1, 1);
                cacheSize = ClientSize;
                dirty = false;
            }
            g.DrawImageUnscaled(cache, 0, 0);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // габарит
            if (V3.Style == Style3D.Габариты && V3.BoundsBox != null)
            {
                var bb = V3.BoundsBox;
                var corners = new List<Pt>();
                // Corner i takes each coordinate by one bit: bit 0 chooses bb[0] or bb[3] for X,
                // bit 1 chooses bb[1] or bb[4] for Y, and bit 2 chooses bb[2] or bb[5] for Z.
                for (int i = 0; i < 8; i++) corners.Add(new Pt((i & 1) == 0 ? bb[0] : bb[3], (i & 2) == 0 ? bb[1] : bb[4], (i & 4) == 0 ? bb[2] : bb[5]));
                // The twelve index pairs are the box edges. Each pair joins corners whose indices
                // differ in exactly one bit; for example 0 and 4 differ only in Z.
                using (var p = new Pen(Color.FromArgb(220, 30, 30), 1.5f) { DashPattern = new float[] { 4, 3 } })
                    foreach (var e in new[] { new[] { 0, 1 }, new[] { 0, 2 }, new[] { 0, 4 }, new[] { 1, 3 }, new[] { 1, 5 },
                    new[] { 2, 3 }, new[] { 2, 6 }, new[] { 3, 7 }, new[] { 4, 5 }, new[] { 4, 6 }, new[] { 5, 7 }, new[] { 6, 7 } })
                        g.DrawLine(p, V3.Screen(corners[e[0]]), V3.Screen(corners[e[1]]));
                // Each label sits at the midpoint of an edge that runs along its axis and shows
                // the box extent on that axis.
                Label(g, V3.Screen(new Pt((bb[0] + bb[3]) / 2, bb[1], bb[2])), "X: " + F(bb[3] - bb[0]));
                Label(g, V3.Screen(new Pt(bb[3], (bb[1] + bb[4]) / 2, bb[2])), "Y: " + F(bb[4] - bb[1]));
                Label(g, V3.Screen(new Pt(bb[3], bb[4], (bb[2] + bb[5]) / 2)), "Z: " + F(bb[5] - bb[2]));
            }
            // оси координат ЮСК (в левом нижнем углу)
            var o = new PointF(40, Height - 40);
            // The axis glyph is drawn from a fixed point 40 pixels in from the bottom-left corner.
            DrawAxis(g, o, new Pt(1, 0, 0), Color.Red, "X");
            DrawAxis(g, o, new Pt(0, 1, 0), Color.Green, "Y");
            DrawAxis(g, o, new Pt(0, 0, 1), Color.Blue, "Z");
            // измерение 3D-точкой
            using (var p = new Pen(Color.FromArgb(255, 200, 0, 120), 2))
            {
                // Points in pts3 are projected again on each paint, so they follow rotation and
                // zoom. The connecting line is drawn only for a complete pair.
                foreach (var pp in pts3) { var s = V3.Screen(pp); g.FillEllipse(Brushes.Magenta, s.X - 4, s.Y - 4, 8, 8); }
                if (pts3.Count == 2) g.DrawLine(p, V3.Screen(pts3[0]), V3.Screen(pts3[1]));
                foreach (var ml in measureLabels) Label(g, V3.Screen(ml.Key), ml.Value);
            }
        }

        /// <summary>
        /// Projects the origin and the unit point along dir, then draws a 26-pixel arrow from o in
        /// that screen direction, so the glyph shows orientation but not scale. An axis pointing
        /// straight at the viewer projects to a single point and is skipped.
        /// </summary>
        void DrawAxis(Graphics g, PointF o, Pt dir, Color c, string name)
        {
            var p0 = V3.Screen(new Pt(0, 0, 0));
            var p1 = V3.Screen(dir);
            double dx = p1.X - p0.X, dy = p1.Y - p0.Y, l = Math.Sqrt(dx * dx + dy * dy);
            if (l < 1e-9) return;
            var end = new PointF((float)(o.X + dx / l * 26), (float)(o.Y + dy / l * 26));
            using (var p = new Pen(c, 2.5f) { EndCap = LineCap.ArrowAnchor }) g.DrawLine(p, o, end);
            using (var f = new Font("Segoe UI", 8, FontStyle.Bold)) g.DrawString(name, f, new SolidBrush(c), end.X - 4, end.Y - 7);
        }

        /// <summary>
        /// Formats with up to three decimals in the current culture; 2.5 becomes "2.5" or "2,5"
        /// depending on the culture.
        /// </summary>
        static string F(double v) { return v.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture); }

        /// <summary>
        /// Draws text in a pale box above and to the right of p. The box's left edge is 6 pixels
        /// right of p and its bottom edge 2 pixels above p.
        /// </summary>
        void Label(Graphics g, PointF p, string text)
        {
            using (var f = new Font("Segoe UI", 9, FontStyle.Bold))
            {
                var sz = g.MeasureString(text, f);
                var rect = new RectangleF(p.X + 6, p.Y - sz.Height - 4, sz.Width + 6, sz.Height + 2);
                using (var bg = new SolidBrush(Color.FromArgb(230, 255, 255, 225))) g.FillRectangle(bg, rect);
                g.DrawRectangle(Pens.DarkGoldenrod, rect.X, rect.Y, rect.Width, rect.Height);
                g.DrawString(text, f, Brushes.Black, rect.X + 3, rect.Y + 1);
            }
        }

        /// <summary>
        /// Builds a renderer with the current view transform for drawing selection and previews
        /// straight onto the paint surface. MinPen is raised to 2 here, unlike the cache renderer.
        /// </summary>
        GdiRenderer OverlayRenderer(Graphics g)
        {
            return new GdiRenderer(g, Scale, Cx, Cy, Width / 2.0, Height / 2.0, new RectangleF(0, 0, Width, Height)) { MinPen = 2, Background = Opt.Bg };
        }

        /// <summary>
        /// Draws the selection, stored measurements, marker, tool preview, selection box and snap
        /// marker in that order, so later items appear on top.
        /// </summary>
        void DrawOverlay(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // выделение
            if (Selection.Count > 0 && Selection.Count < 5000)
            {
                // Only selections of 1 to 4999 entities are highlighted. Each entity is redrawn in
                // one override colour with IgnoreVis set, and an exception while drawing skips
                // only that entity.
                var r = OverlayRenderer(g);
                var opt = new RenderOptions { Bg = Opt.Bg };
                var ctx = new DrawCtx { R = r, Doc = Doc, Opt = opt, Override = Color.FromArgb(0, 140, 255), IgnoreVis = true };
                foreach (var e in Selection) { try { e.Draw(ctx); } catch { } }
                r.Dispose();
                // Grips are shown only when exactly one entity is selected, limited to its first
                // 200 snap points.
                if (Selection.Count == 1)
                    foreach (var sp in Selection[0].Snaps().Take(200))
                    {
                        var ps = ToScreen(sp.Key);
                        g.FillRectangle(Brushes.DodgerBlue, ps.X - 3, ps.Y - 3, 6, 6);
                    }
            }
            // измерения
            using (var mp = new Pen(Color.FromArgb(230, 0, 160), 2) { DashPattern = new float[] { 5, 3 } })
            {
                // Each stored measurement is a world-space polyline, projected again on every
                // paint so it tracks pan and zoom.
                foreach (var geom in measureGeom)
                {
                    var sp = geom.Select(ToScreen).ToArray();
                    if (sp.Length > 1) g.DrawLines(mp, sp);
                    foreach (var s in sp) g.FillEllipse(Brushes.DeepPink, s.X - 3, s.Y - 3, 6, 6);
                }
                foreach (var lab in measureLabels) Label(g, ToScreen(lab.Key), lab.Value);
            }
            // The marker from ShowMarker is drawn as a red circle, 20 pixels across, with a
            // crosshair.
            if (marker.HasValue)
            {
                var p = ToScreen(marker.Value);
                using (var mp = new Pen(Color.Red, 2))
                {
                    g.DrawEllipse(mp, p.X - 10, p.Y - 10, 20, 20);
                    g.DrawLine(mp, p.X - 16, p.Y, p.X + 16, p.Y);
                    g.DrawLine(mp, p.X, p.Y - 16, p.X, p.Y + 16);
                }
            }
            // предпросмотр инструмента
            if (curValid) DrawToolPreview(g);
            // рамка выделения
            if (boxing)
            {
                // downS and lastS are already screen points, so the box is drawn without
                // conversion.
                var a = downS; var b = lastS;
                var rect = new Rectangle(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
                // Window mode (dragging rightward) is drawn blue and solid; crossing mode
                // (dragging leftward) is green and dashed. This matches the rule OnMouseUp
                // applies.
                bool win = b.X >= a.X || tool != Tool.Select;
                using (var bg = new SolidBrush(win ? Color.FromArgb(40, 0, 100, 255) : Color.FromArgb(40, 0, 200, 80)))
                    g.FillRectangle(bg, rect);
                using (var p = new Pen(win ? Color.FromArgb(0, 100, 255) : Color.FromArgb(0, 160, 60)) { DashPattern = win ? new float[] { 1 } : new float[] { 4, 3 } })
                {
                    if (win) p.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                    g.DrawRectangle(p, rect);
                }
            }
            // маркер привязки
            if (snap.HasValue && tool != Tool.Select && tool != Tool.Pan)
            {
                // Hidden in Select and Pan. The shape follows snapKind: square for 0, triangle for
                // 1, circle for 2, and otherwise a square with a horizontal line through it.
                var ps = ToScreen(snap.Value);
                using (var p = new Pen(Color.FromArgb(255, 170, 0), 2))
                {
                    if (snapKind == 0) g.DrawRectangle(p, ps.X - 6, ps.Y - 6, 12f, 12f);
                    else if (snapKind == 1) g.DrawPolygon(p, new[] { new PointF(ps.X, ps.Y - 7), new PointF(ps.X + 7, ps.Y + 5), new PointF(ps.X - 7, ps.Y + 5) });
                    else if (snapKind == 2) g.DrawEllipse(p, ps.X - 7, ps.Y - 7, 14, 14);
                    else { g.DrawRectangle(p, ps.X - 6, ps.Y - 6, 12, 12); g.DrawLine(p, ps.X - 6, ps.Y, ps.X + 6, ps.Y); }
                }
            }
        }

        /// <summary>
        /// Draws a rubber-band preview from the collected points to the live point. The live point
        /// is the snap point when one is found, otherwise the ortho-corrected cursor. Nothing is
        /// drawn before the first point, except a freehand stroke in progress.
        /// </summary>
        void DrawToolPreview(Graphics g)
        {
            var a = snap ?? cur;
            if (pts.Count == 0 && freehand.Count == 0) return;
            using (var p = new Pen(Color.FromArgb(0, 150, 255), 1.5f) { DashPattern = new float[] { 4, 3 } })
            {
                var prev = pts.Select(ToScreen).ToList();
                var s = ToScreen(a);
                switch (tool)
                {
                    // The circle's radius in pixels is the world distance from the centre times
                    // Scale.
                    case Tool.Circle:
                        { float r = (float)(Pt.Dist(pts[0], a) * Scale);
                            g.DrawEllipse(p, prev[0].X - r, prev[0].Y - r, 2 * r, 2 * r);
                            g.DrawLine(p, prev[0], s); break; }
                    // Two-corner tools show the rectangle between the first point and the cursor.
                    case Tool.ZoomWindow: case Tool.Fragment: case Tool.Rect: case Tool.MarkCloud: case Tool.MarkRect:
                        g.DrawRectangle(p, Math.Min(prev[0].X, s.X), Math.Min(prev[0].Y, s.Y), Math.Abs(s.X - prev[0].X), Math.Abs(s.Y - prev[0].Y));
                        break;
                    case Tool.MarkFree:
                        if (freehand.Count > 1) g.DrawLines(Pens.Red, freehand.Select(ToScreen).ToArray());
                        break;
                    // Move and Copy draw up to 3000 selected entities in translucent blue, shifted
                    // by the vector from the base point to the cursor.
                    case Tool.Move: case Tool.Copy:
                        {
                            g.DrawLine(p, prev[0], s);
                            var rend = OverlayRenderer(g);
                            var m = M2.Translate(a.X - pts[0].X, a.Y - pts[0].Y);
                            var opt = new RenderOptions { Bg = Opt.Bg };
                            var ctx = new DrawCtx { R = rend, Doc = Doc, Opt = opt, Override = Color.FromArgb(160, 0, 150, 255), M = m };
                            foreach (var e in Selection.Take(3000)) { try { e.Draw(ctx); } catch { } }
                            rend.Dispose();
                        }
                        break;
                    case Tool.Rotate:
                        {
                            g.DrawLine(p, prev[0], s);
                            var rend = OverlayRenderer(g);
                            // The angle runs from the +X axis to the cursor as seen from the base
                            // point; a cursor straight above the base gives 90°.
                            double ang = Math.Atan2(a.Y - pts[0].Y, a.X - pts[0].X);
                            // The rotation matrix is composed around the base point pts[0], the
                            // same way AddPoint builds it for the real rotation.
                            var m = M2.Translate(pts[0].X, pts[0].Y) * M2.Rotate(ang) * M2.Translate(-pts[0].X, -pts[0].Y);
                            var opt = new RenderOptions { Bg = Opt.Bg };
                            var ctx = new DrawCtx { R = rend, Doc = Doc, Opt = opt, Override = Color.FromArgb(160, 0, 150, 255), M = m };
                            foreach (var e in Selection.Take(3000)) { try { e.Draw(ctx); } catch { } }
                            rend.Dispose();
                        }
                        break;
                    // Other tools show the chain of picked points plus the cursor. MeasureArea
                    // also draws the closing edge back to the first point once there are three or
                    // more points.
                    default:
                        prev.Add(s);
                        if (prev.Count > 1) g.DrawLines(p, prev.ToArray());
                        if (tool == Tool.MeasureArea && prev.Count > 2) g.DrawLine(p, prev[prev.Count - 1], prev[0]);
                        if (tool == Tool.MeasureDist || tool == Tool.MeasurePoly || tool == Tool.MeasureArea || tool == Tool.Line || tool == Tool.Polyline)
                        {
                            // Length and direction of the last leg. From (0,0) to (0,-5) the label
                            // reads L = 5 and 270°, because negative atan2 angles are moved into
                            // 0..360.
                            double dist = Pt.Dist(pts[pts.Count - 1], a);
                            double angD = Math.Atan2(a.Y - pts[pts.Count - 1].Y, a.X - pts[pts.Count - 1].X) * 180 / Math.PI;
                            if (angD < 0) angD += 360;
                            Label(g, s, "L = " + F(dist) + "   ∠ " + angD.ToString("0.##") + "°");
                        }
                        break;
                }
            }
        }

        // ---------------- инструменты и события ввода
        public Tool Tool => tool;
        /// <summary>
        /// Switching tools discards in-progress 2D, freehand and 3D points but keeps stored
        /// measurements and the selection. It then prompts, raises ToolChanged and takes focus so
        /// that keys reach OnKeyDown.
        /// </summary>
        public void SetTool(Tool t)
        {
            tool = t;
            pts.Clear(); freehand.Clear(); pts3.Clear();
            Cursor = t == Tool.Pan ? Cursors.Hand : Cursors.Cross;
            Say(Prompt());
            if (ToolChanged != null) ToolChanged(this, EventArgs.Empty);
            Invalidate(); Focus();
        }

        /// <summary>
        /// Prompt shown when a tool starts and after each Finish. Tools with no entry, such as Pan,
        /// get an empty string.
        /// </summary>
        string Prompt()
        {
            switch (tool)
            {
                case Tool.Select: return "Выбор: щелчок — объект, рамка слева направо — внутри, справа налево — пересечение. Колесо — масштаб, средняя кнопка — панорама.";
                case Tool.MeasureDist: return "Расстояние: укажите первую точку.";
                case Tool.MeasurePoly: return "Длина полилинии: указывайте точки, Enter — результат.";
                case Tool.MeasureArea: return "Площадь: укажите вершины контура, Enter — результат.";
                case Tool.MeasureAngle: return "Угол: укажите вершину угла, затем две точки на сторонах.";
                case Tool.MeasureObject: return "Объект: щёлкните по объекту — длина, площадь, радиус.";
                case Tool.Line: return "Отрезок: первая точка (координаты можно ввести в командной строке: x,y  @dx,dy  @длина<угол).";
                case Tool.Polyline: return "Полилиния: точки, Enter — завершить, C — замкнуть.";
                case Tool.Circle: return "Круг: центр, затем точка на окружности или радиус.";
                case Tool.Arc3: return "Дуга: три точки.";
                case Tool.Rect: return "Прямоугольник: два противоположных угла.";
                case Tool.Text: return "Текст: точка вставки.";
                case Tool.Move: return "Перенести: базовая точка.";
                case Tool.Copy: return "Копировать: базовая точка.";
                case Tool.Rotate: return "Повернуть: базовая точка, затем угол (точкой или числом).";
                case Tool.Scale: return "Масштаб: базовая точка, затем коэффициент.";
                case Tool.ZoomWindow: return "Показать рамкой: укажите область.";
                case Tool.Fragment: return "Фрагмент: выделите область для копирования / сохранения.";
                case Tool.MarkCloud: return "Пометка «облако»: укажите два угла.";
                case Tool.MarkRect: return "Пометка-прямоугольник: два угла.";
                case Tool.MarkArrow: return "Пометка-стрелка: острие, затем место текста.";
                case Tool.MarkText: return "Пометка-текст: точка вставки.";
                case Tool.MarkFree: return "Пометка от руки: ведите мышью с нажатой кнопкой.";
                case Tool.Pick3D: return "3D-расстояние: укажите две точки на модели (привязка к вершинам).";
                case Tool.Face3D: return "Площадь грани: щёлкните по грани модели.";
                default: return "";
            }
        }
        void Say(string s) { if (Hint != null) Hint(s); }
        /// <summary>
        /// Sends a measurement result to MeasureResult and also to the hint line.
        /// </summary>
        void Result(string s) { if (MeasureResult != null) MeasureResult(s); Say(s); }
        void RaiseSel() { if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); }

        /// <summary>
        /// Removes stored 2D and 3D measurements and the marker. In-progress points in pts are left
        /// untouched.
        /// </summary>
        public void ClearMeasure()
        {
            measureGeom.Clear(); measureLabels.Clear(); marker = null; pts3.Clear();
            Invalidate();
        }
        /// <summary>
        /// Places the marker and centres the view on it at the current scale.
        /// </summary>
        public void ShowMarker(Pt p) { marker = p; Cx = p.X; Cy = p.Y; Redraw(); }

        // ---- привязка
        Pt SnapPoint(Point s, Pt raw)
        {
            // Cleared first, so a miss leaves no snap. The raw point is then returned and OrthoFix
            // may still adjust it.
            snap = null;
            if (!OSnap || Doc == null) return raw;
            // The search radius is 10 pixels in world units, so 5 units at Scale 2. A candidate
            // replaces the current best only when it is strictly closer, so the first of two
            // equally close points wins.
            double px = 10.0 / Scale;
            var best = raw;
            double bestD = px;
            int bestK = 0;
            int cnt = 0;
            foreach (var e in CurLayout.Entities)
            {
                var b = Doc.Bounds(e);
                // Entities whose bounds lie farther away than the radius are skipped cheaply. The
                // search stops after 400 nearby entities.
                if (!b.Valid || b.DistTo(raw) > px) continue;
                if (++cnt > 400) break;
                foreach (var sp in e.Snaps())
                {
                    double d = Pt.Dist(sp.Key, raw);
                    if (d < bestD) { bestD = d; best = sp.Key; bestK = sp.Value; snap = sp.Key; }
                }
                // Inserts, dimensions, hatches and meshes are also drawn into a SnapRenderer
                // centred on raw and limited to the current best distance; this collects snap
                // points from their drawn geometry.
                if (e is InsertE || e is DimensionE || e is HatchE || e is MeshE)
                {
                    var sr = new SnapRenderer { P = raw, R = bestD, PixelSize = 1 / Scale };
                    try { e.Draw(new DrawCtx { R = sr, Doc = Doc, Opt = Opt }); } catch { }
                    foreach (var f in sr.Found)
                    {
                        double d = Pt.Dist(f.Key, raw);
                        if (d < bestD) { bestD = d; best = f.Key; bestK = f.Value; snap = f.Key; }
                    }
                }
            }
            // snapKind is the kind of the winning point and stays 0 when nothing is found. The
            // overlay reads it only while snap is set.
            snapKind = bestK;
            return best;
        }

        /// <summary>
        /// Acts only with Ortho on, at least one earlier point, and no snap, so an exact snap point
        /// is never moved. The larger of the X and Y offsets from the last point wins: last (0,0)
        /// and cursor (10,3) give (10,0). A tie goes horizontal.
        /// </summary>
        Pt OrthoFix(Pt p)
        {
            if (!Ortho || pts.Count == 0 || snap != null) return p;
            var a = pts[pts.Count - 1];
            bool horiz = Math.Abs(p.X - a.X) >= Math.Abs(p.Y - a.Y);
            return horiz ? new Pt(p.X, a.Y) : new Pt(a.X, p.Y);
        }

        /// <summary>
        /// Returns the entity whose drawn geometry passes closest to the pixel within 5 pixels, or
        /// null. Entities are walked from last to first, and only a strictly closer one replaces
        /// the best, so among equal distances the later entity in the list wins.
        /// </summary>
        public Entity HitTest(Point s)
        {
            if (Doc == null) return null;
            var w = ToWorld(s);
            double tol = 5.0 / Scale;
            Entity best = null;
            double bestD = tol;
            var ents = CurLayout.Entities;
            for (int i = ents.Count - 1; i >= 0; i--)
            {
                var e = ents[i];
                var b = Doc.Bounds(e);
                // A bounds check comes first; then entities on hidden layers are skipped, except
                // inserts.
                if (!b.Valid || b.DistTo(w) > tol) continue;
                if (!Doc.GetLayer(e.Layer).Visible && !(e is InsertE)) continue;
                // The distance comes from drawing the entity into a HitRenderer placed at the
                // point. An entity that throws while drawing counts as not hit.
                var hr = new HitRenderer { P = w, PixelSize = 1 / Scale };
                try { e.Draw(new DrawCtx { R = hr, Doc = Doc, Opt = Opt }); } catch { continue; }
                double d = hr.Best;
                // A hatch reporting a distance of 0 or less is ranked at 0.8 × tolerance, so any
                // other entity passing within that distance is picked before it.
                if (e is HatchE && d <= 0) d = tol * 0.8;
                if (d < bestD) { bestD = d; best = e; }
            }
            return best;
        }

        /// <summary>
        /// Each upward step zooms in by 1.25 about the cursor and each downward step by 0.8. The
        /// two cancel, since 1.25 × 0.8 = 1, and only the sign of Delta matters.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            ZoomBy(e.Delta > 0 ? 1.25 : 0.8, e.Location);
        }

        /// <summary>
        /// Routes a button press. The middle button, or the left button with the Pan tool, starts
        /// panning. In 3D the left button rotates unless a pick tool is active, and the right
        /// button pans. In 2D the right button runs Finish and the left button feeds the active
        /// tool with a snapped, ortho-corrected world point.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            if (Doc == null) return;
            downS = lastS = e.Location;
            if (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && tool == Tool.Pan))
            {
                panning = true; Cursor = Cursors.SizeAll; return;
            }
            if (Mode3D)
            {
                if (e.Button == MouseButtons.Left && tool != Tool.Pick3D && tool != Tool.Face3D) { rotating3D = true; }
                else if (e.Button == MouseButtons.Left) Click3D(e.Location);
                else if (e.Button == MouseButtons.Right) panning = true;
                return;
            }
            if (e.Button == MouseButtons.Right) { Finish(); return; }
            if (e.Button != MouseButtons.Left) return;

            // raw is kept for freehand markup, which records the unsnapped path.
            Pt raw = ToWorld(e.Location);
            Pt p = SnapPoint(e.Location, raw);
            p = OrthoFix(p);

            switch (tool)
            {
                // A click on empty space starts a selection box, which OnMouseUp completes.
                case Tool.Select:
                    { var hit = HitTest(e.Location);
                        if (hit != null)
                        {
                            // Shift or Ctrl toggles the hit entity in the selection; a plain click
                            // replaces the selection with it.
                            if ((ModifierKeys & Keys.Shift) != 0 || (ModifierKeys & Keys.Control) != 0)
                            {
                                if (!Selection.Remove(hit)) Selection.Add(hit);
                            }
                            else { Selection.Clear(); Selection.Add(hit); }
                            RaiseSel(); Invalidate();
                        }
                        else { boxing = true; }
                        break; }
                case Tool.ZoomWindow: case Tool.Fragment: case Tool.Rect:
                case Tool.MarkCloud: case Tool.MarkRect:
                    // The first click stores one corner. The second adds the opposite corner and
                    // calls Finish, which builds the result.
                    if (pts.Count == 0) pts.Add(p);
                    else { pts.Add(p); Finish(); }
                    break;
                case Tool.MarkFree:
                    // Each press starts a new stroke at the raw point. OnMouseMove extends the
                    // stroke and OnMouseUp turns it into markup.
                    freehand.Clear(); freehand.Add(raw); dragging = true;
                    break;
                case Tool.MeasureObject:
                    { var hit = HitTest(e.Location);
                        if (hit == null) { Say("Объект не найден."); break; }
                        // The summary includes Length and Area when they are not NaN, radius and
                        // diameter for circles, and the bounding size.
                        var info = new List<string> { hit.Type };
                        if (!double.IsNaN(hit.Length)) info.Add("длина " + F(hit.Length));
                        if (!double.IsNaN(hit.Area)) info.Add("площадь " + F(hit.Area) + " ед.²");
                        if (hit is CircleE c) info.Add("радиус " + F(c.Rad) + ", диаметр " + F(c.Rad * 2));
                        var bb = Doc.Bounds(hit);
                        info.Add("габарит " + F(bb.Width) + " × " + F(bb.Height));
                        Result(string.Join("; ", info));
                        Selection.Clear(); Selection.Add(hit); RaiseSel(); Invalidate();
                        break; }
                case Tool.Text:
                    {
                        string txt = AskText != null ? AskText("Текст", "") : null;
                        if (string.IsNullOrEmpty(txt)) break;
                        // The default height is 20 pixels at the current zoom, so 10 units at
                        // Scale 2. The answer replaces it only when G.ParseD gives a positive
                        // value after commas are turned into dots.
                        double h = Math.Max(1e-6, 20 / Scale);
                        string hs = AskText != null ? AskText("Высота текста", F(h)) : null;
                        if (hs != null && G.ParseD(hs.Replace(',', '.')) is var hh && hh > 0) h = hh;
                        AddEntities("Текст", new[] { new TextE { Value = txt, Pos = p, Height = h, Layer = CurrentLayer } });
                        break;
                    }
                case Tool.MarkText:
                    {
                        string txt = AskText != null ? AskText("Текст пометки", "") : null;
                        if (string.IsNullOrEmpty(txt)) break;
                        // Markup text is 14 pixels high at the current zoom.
                        AddEntities("Пометка", new[] { Mark(new MTextE { Value = txt, Pos = p, Height = 14 / Scale, Attach = 7 }) });
                        break;
                    }
                default:
                    AddPoint(p);
                    break;
            }
        }

        /// <summary>
        /// Moves the entity to the ПОМЕТКИ layer with line weight 50, and sets that layer's Color
        /// to 1 on every call.
        /// </summary>
        Entity Mark(Entity e)
        {
            var lay = Doc.GetLayer("ПОМЕТКИ"); lay.Color = 1;
            e.Layer = "ПОМЕТКИ"; e.LineWeight = 50; return e;
        }

        /// <summary>
        /// Appends a point and acts once the active tool has enough points. Tools not handled here
        /// only collect points until Finish. Both clicks and typed input call it.
        /// </summary>
        void AddPoint(Pt p)
        {
            pts.Add(p);
            switch (tool)
            {
                case Tool.MeasureDist:
                    if (pts.Count == 2)
                    {
                        // Example: (0,0) to (3,4) gives length 5, ΔX 3, ΔY 4 and an angle of
                        // 53.13°. Negative atan2 angles are shifted into 0..360.
                        double len = Pt.Dist(pts[0], pts[1]);
                        double dx = pts[1].X - pts[0].X, dy = pts[1].Y - pts[0].Y;
                        double ang = Math.Atan2(dy, dx) * 180 / Math.PI;
                        if (ang < 0) ang += 360;
                        measureGeom.Add(new List<Pt> { pts[0], pts[1] });
                        measureLabels.Add(new KeyValuePair<Pt, string>(pts[1], F(len)));
                        Result($"Расстояние: {F(len)}   ΔX: {F(dx)}   ΔY: {F(dy)}   Угол: {ang:0.##}°");
                        pts.Clear();
                    }
                    else Say("Расстояние: укажите вторую точку.");
                    break;
                case Tool.MeasureAngle:
                    if (pts.Count == 3)
                    {
                        // Point 0 is the vertex and points 1 and 2 lie on the sides. The
                        // difference between the two directions is folded to at most 180°: 170°
                        // and -170° differ by 340°, which is reported as 20°.
                        double a1 = Math.Atan2(pts[1].Y - pts[0].Y, pts[1].X - pts[0].X);
                        double a2 = Math.Atan2(pts[2].Y - pts[0].Y, pts[2].X - pts[0].X);
                        double d = Math.Abs(a2 - a1) * 180 / Math.PI;
                        if (d > 180) d = 360 - d;
                        measureGeom.Add(new List<Pt> { pts[1], pts[0], pts[2] });
                        measureLabels.Add(new KeyValuePair<Pt, string>(pts[0], d.ToString("0.###") + "°"));
                        Result("Угол: " + d.ToString("0.###") + "°");
                        pts.Clear();
                    }
                    break;
                case Tool.Line:
                    // Each point after the first makes a segment from the previous point. pts is
                    // not cleared, so clicks keep chaining segments until Finish.
                    if (pts.Count >= 2) AddEntities("Отрезок", new[] { new LineE { P1 = pts[pts.Count - 2], P2 = pts[pts.Count - 1], Layer = CurrentLayer } });
                    break;
                case Tool.Circle:
                    if (pts.Count == 2)
                    {
                        // The second point sets the radius as its distance from the centre.
                        AddEntities("Круг", new[] { new CircleE { C = pts[0], Rad = Pt.Dist(pts[0], pts[1]), Layer = CurrentLayer } });
                        pts.Clear();
                    }
                    break;
                case Tool.Arc3:
                    if (pts.Count == 3)
                    {
                        var arc = Arc3(pts[0], pts[1], pts[2]);
                        // Collinear points produce no arc; the points are cleared either way.
                        if (arc != null) AddEntities("Дуга", new[] { arc });
                        pts.Clear();
                    }
                    break;
                case Tool.MarkArrow:
                    if (pts.Count == 2)
                    {
                        // pts[0] is the arrow tip and pts[1] is where the text goes. The text
                        // anchor depends on whether the text point lies to the right or left of
                        // the tip.
                        string txt = AskText != null ? AskText("Текст пометки", "") : "";
                        var list = new List<Entity> { Mark(new LeaderE { Pts = new List<Pt>(pts) }) };
                        if (!string.IsNullOrEmpty(txt))
                            list.Add(Mark(new MTextE { Value = txt, Pos = pts[1], Height = 14 / Scale, Attach = pts[1].X >= pts[0].X ? 7 : 9 }));
                        AddEntities("Пометка", list);
                        pts.Clear();
                    }
                    break;
                case Tool.Move: case Tool.Copy:
                    // With nothing selected the tool drops its points and waits.
                    if (Selection.Count == 0) { Say("Сначала выделите объекты."); pts.Clear(); break; }
                    if (pts.Count == 2)
                    {
                        var m = M2.Translate(pts[1].X - pts[0].X, pts[1].Y - pts[0].Y);
                        TransformSelection(m, tool == Tool.Copy, tool == Tool.Copy ? "Копирование" : "Перенос");
                        // Copy drops only the second point, so further clicks copy again from the
                        // same base point. Move returns to Select.
                        if (tool == Tool.Copy) pts.RemoveAt(1);
                        else { pts.Clear(); SetTool(Tool.Select); }
                    }
                    else Say("Укажите вторую точку.");
                    break;
                case Tool.Rotate:
                    if (Selection.Count == 0) { Say("Сначала выделите объекты."); pts.Clear(); break; }
                    if (pts.Count == 2)
                    {
                        // The rotation angle is the direction from the base point to the second
                        // point, measured from +X; a second point straight above the base rotates
                        // by 90°.
                        double ang = Math.Atan2(pts[1].Y - pts[0].Y, pts[1].X - pts[0].X);
                        var m = M2.Translate(pts[0].X, pts[0].Y) * M2.Rotate(ang) * M2.Translate(-pts[0].X, -pts[0].Y);
                        TransformSelection(m, false, "Поворот");
                        pts.Clear(); SetTool(Tool.Select);
                    }
                    else Say("Укажите угол точкой или введите число в командной строке.");
                    break;
                case Tool.Scale:
                    if (Selection.Count == 0) { Say("Сначала выделите объекты."); pts.Clear(); break; }
                    // The factor is asked for right after the base point. A cancelled or
                    // non-positive answer leaves the selection unchanged, and the tool returns to
                    // Select in either case.
                    if (pts.Count == 1)
                    {
                        string s = AskText != null ? AskText("Коэффициент масштаба", "2") : null;
                        if (s != null && G.ParseD(s.Replace(',', '.')) is var k && k > 0)
                        {
                            var tm = M2.Translate(pts[0].X, pts[0].Y) * M2.Scale(k, k) * M2.Translate(-pts[0].X, -pts[0].Y);
                            TransformSelection(tm, false, "Масштаб");
                        }
                        pts.Clear(); SetTool(Tool.Select);
                    }
                    break;
            }
            Invalidate();
        }

        /// <summary>
        /// Fits an arc through three points using their circumscribed circle. Collinear points make
        /// d zero and return null.
        /// </summary>
        ArcE Arc3(Pt a, Pt b, Pt c)
        {
            double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
            if (Math.Abs(d) < 1e-12) return null;
            // Circumcentre formula. Example: a (1,0), b (0,1) and c (-1,0) give d = 4, centre
            // (0,0) and radius 1.
            double ux = ((a.X * a.X + a.Y * a.Y) * (b.Y - c.Y) + (b.X * b.X + b.Y * b.Y) * (c.Y - a.Y) + (c.X * c.X + c.Y * c.Y) * (a.Y - b.Y)) / d;
            double uy = ((a.X * a.X + a.Y * a.Y) * (c.X - b.X) + (b.X * b.X + b.Y * b.Y) * (a.X - c.X) + (c.X * c.X + c.Y * c.Y) * (b.X - a.X)) / d;
            var ctr = new Pt(ux, uy);
            double r = Pt.Dist(ctr, a);
            double t0 = Math.Atan2(a.Y - uy, a.X - ux) * 180 / Math.PI;
            double t2 = Math.Atan2(c.Y - uy, c.X - ux) * 180 / Math.PI;
            // The sign of the cross product of b - a and c - a shows whether a→b→c turns
            // counter-clockwise. In the example it is 2, so A0 = 0° (at a) and A1 = 180° (at c).
            // For a clockwise turn the two angles are swapped.
            bool dirCcw = ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) > 0;
            if (!dirCcw) return new ArcE { C = ctr, Rad = r, A0 = t2, A1 = t0, Layer = CurrentLayer };
            return new ArcE { C = ctr, Rad = r, A0 = t0, A1 = t2, Layer = CurrentLayer };
        }

        /// <summary>
        /// During a 2D pan only Cx and Cy change and dirty stays clear, so OnPaint shifts the
        /// cached frame. A 3D pan or rotation marks the image for re-rendering.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (Doc == null) return;
            if (panning)
            {
                if (Mode3D)
                {
                    V3.PanX += e.X - lastS.X; V3.PanY += e.Y - lastS.Y; dirty = true;
                }
                else { Cx -= (e.X - lastS.X) / Scale; Cy += (e.Y - lastS.Y) / Scale; }
                lastS = e.Location; Invalidate(); return;
            }
            if (rotating3D)
            {
                // Each pixel of drag turns yaw and pitch by 0.5. Pitch is held within -90..90.
                V3.Yaw -= (e.X - lastS.X) * 0.5; V3.Pitch += (e.Y - lastS.Y) * 0.5;
                if (V3.Pitch > 90) V3.Pitch = 90; if (V3.Pitch < -90) V3.Pitch = -90;
                lastS = e.Location; dirty = true; Invalidate(); return;
            }
            if (Mode3D) return;
            Pt raw = ToWorld(e.Location);
            // In Select the cursor is not snapped. Otherwise snap and ortho give cur, which
            // DrawToolPreview uses.
            cur = tool == Tool.Select ? raw : SnapPoint(e.Location, raw);
            cur = OrthoFix(cur);
            curValid = true;
            if (CursorMoved != null) CursorMoved(raw);
            // lastS follows the pointer while a box is open or a tool is collecting points or
            // showing a snap.
            if (boxing || (tool != Tool.Select && (pts.Count > 0 || dragging || snap != null)) || (tool == Tool.MarkFree && dragging)) lastS = e.Location;
            if (dragging && tool == Tool.MarkFree)
            {
                // A freehand point is added only after the pointer has moved more than 3 pixels
                // from the last one, which thins the stroke.
                if (Pt.Dist(freehand[freehand.Count - 1], raw) > 3 / Scale) freehand.Add(raw);
            }
            Invalidate();
        }

        /// <summary>
        /// Ends whichever drag is active, checked in this order: pan (with a full redraw in 2D),
        /// rotation, freehand stroke, selection box.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (panning)
            {
                panning = false;
                Cursor = tool == Tool.Pan ? Cursors.Hand : Cursors.Cross;
                if (!Mode3D) Redraw();
                else { dirty = true; Invalidate(); }
                return;
            }
            if (rotating3D) { rotating3D = false; dirty = true; Invalidate(); return; }
            if (dragging && tool == Tool.MarkFree)
            {
                dragging = false;
                // Strokes of two points or fewer are discarded.
                if (freehand.Count > 2)
                {
                    var lw = new LwPolyE();
                    foreach (var v in freehand) lw.V.Add(new Vertex { P = v });
                    AddEntities("Пометка", new[] { Mark(lw) });
                }
                freehand.Clear(); Invalidate();
                return;
            }
            if (boxing)
            {
                boxing = false;
                var a = ToWorld(downS);
                var b = ToWorld(e.Location);
                // A drag under 5 pixels in combined X and Y counts as a click on empty space. It
                // clears the selection unless Shift or Ctrl is held.
                if (Math.Abs(downS.X - e.X) + Math.Abs(downS.Y - e.Y) > 4)
                {
                    var box = BBox.Empty;
                    box.Add(a); box.Add(b);
                    // Dragging right selects entities whose bounds lie fully inside the box;
                    // dragging left selects those whose bounds touch it. Shift or Ctrl adds to the
                    // current selection without duplicates.
                    bool window = (e.X >= downS.X);
                    bool add = (ModifierKeys & (Keys.Shift | Keys.Control)) != 0;
                    if (!add) Selection.Clear();
                    foreach (var ent in CurLayout.Entities)
                    {
                        // Entities on hidden layers are skipped, except inserts, the same rule
                        // HitTest uses.
                        if (!Doc.GetLayer(ent.Layer).Visible && !(ent is InsertE)) continue;
                        var bb = Doc.Bounds(ent);
                        if (!bb.Valid) continue;
                        bool inC = window ? box.Contains(bb) : box.Intersects(bb);
                        if (inC && !Selection.Contains(ent)) Selection.Add(ent);
                    }
                }
                else if ((ModifierKeys & (Keys.Shift | Keys.Control)) == 0) Selection.Clear();
                RaiseSel();
                Invalidate();
            }
        }

        /// <summary>
        /// A middle double-click fits the extents. For polyline and measurement tools a
        /// double-click ends input, like Enter.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Middle) { ZoomExtents(); return; }
            if (tool == Tool.Polyline || tool == Tool.MeasurePoly || tool == Tool.MeasureArea)
                Finish();
        }

        /// <summary>
        /// Picks a model point under the pixel through V3.Pick. Face3D reports the area of the
        /// picked face. Other tools collect points in pts3 in pairs, and a third click starts a new
        /// pair.
        /// </summary>
        void Click3D(Point s)
        {
            Pt h; int ti;
            if (!V3.Pick(s.X, s.Y, out h, out ti, 9))
            {
                Say("Точка вне модели."); return;
            }
            if (tool == Tool.Face3D)
            {
                int nTri; double a = Doc.Mesh.FaceArea(ti, out nTri);
                measureLabels.Clear(); measureLabels.Add(new KeyValuePair<Pt, string>(h, "S = " + F(a)));
                Result("Площадь грани: " + F(a) + " ед.² (" + nTri + " треуг.)");
                Invalidate(); return;
            }
            if (pts3.Count >= 2) { pts3.Clear(); measureLabels.Clear(); }
            pts3.Add(h);
            if (pts3.Count == 2)
            {
                // Reports the straight 3D length and the absolute difference on each axis.
                var d = pts3[1] - pts3[0];
                measureLabels.Clear();
                measureLabels.Add(new KeyValuePair<Pt, string>(pts3[1], F(d.Len)));
                Result($"3D-расстояние: {F(d.Len)}   ΔX: {F(Math.Abs(d.X))}   ΔY: {F(Math.Abs(d.Y))}   ΔZ: {F(Math.Abs(d.Z))}");
            }
            else Say("Точка 1: " + h + ". Укажите вторую точку.");
            Invalidate();
        }

        /// <summary>
        /// Completes or cancels the active tool. Enter, Space, right-click and empty typed input
        /// all call it. Multi-point tools build their result from pts. Two-click tools drop a
        /// pending first point, or return to Select when no point is pending, so a second Finish
        /// leaves the tool.
        /// </summary>
        public void Finish()
        {
            switch (tool)
            {
                case Tool.MeasurePoly:
                    if (pts.Count > 1)
                    {
                        // Length of the open polyline through all points; at least two points are
                        // needed.
                        double len = G.PolyLength(pts, false);
                        measureGeom.Add(new List<Pt>(pts));
                        measureLabels.Add(new KeyValuePair<Pt, string>(pts[pts.Count - 1], F(len)));
                        Result("Длина полилинии: " + F(len) + " (" + (pts.Count - 1) + " сегм.)");
                    }
                    pts.Clear();
                    break;
                case Tool.MeasureArea:
                    if (pts.Count > 2)
                    {
                        // The signed area is made positive so vertex order does not matter. The
                        // perimeter includes the closing edge, and the label goes at the centre of
                        // the points' bounding box.
                        double area = Math.Abs(G.PolyArea(pts));
                        double per = G.PolyLength(pts, true);
                        var geom = new List<Pt>(pts); geom.Add(pts[0]);
                        measureGeom.Add(geom);
                        var box = BBox.Empty; foreach (var v in pts) box.Add(v);
                        measureLabels.Add(new KeyValuePair<Pt, string>(box.Center, "S = " + F(area)));
                        Result("Площадь: " + F(area) + " ед.²   Периметр: " + F(per) + " ед.");
                    }
                    pts.Clear();
                    break;
                case Tool.Polyline:
                    if (pts.Count > 1)
                    {
                        var lw = new LwPolyE { Layer = CurrentLayer };
                        foreach (var v in pts) lw.V.Add(new Vertex { P = v });
                        AddEntities("Полилиния", new[] { lw });
                    }
                    pts.Clear();
                    break;
                case Tool.ZoomWindow:
                    if (pts.Count == 2)
                    {
                        var box = BBox.Empty; box.Add(pts[0]); box.Add(pts[1]);
                        // A 2% pad makes the chosen window nearly fill the view.
                        ZoomTo(box, 1.02);
                    }
                    pts.Clear(); SetTool(Tool.Select);
                    break;
                case Tool.Fragment:
                    if (pts.Count == 2)
                    {
                        var box = BBox.Empty; box.Add(pts[0]); box.Add(pts[1]);
                        // The Fragment tool only reports the box through FragmentSelected.
                        if (FragmentSelected != null) FragmentSelected(box);
                    }
                    pts.Clear();
                    break;
                case Tool.Rect:
                case Tool.MarkRect:
                    if (pts.Count == 2)
                    {
                        var a = pts[0]; var b = pts[1];
                        var lw = new LwPolyE { Closed = true, Layer = CurrentLayer };
                        // Taking corners in the order a, (b.X, a.Y), b, (a.X, b.Y) gives the
                        // rectangle from any two opposite corners.
                        foreach (var v in new[] { a, new Pt(b.X, a.Y), b, new Pt(a.X, b.Y) })
                            lw.V.Add(new Vertex { P = v });
                        AddEntities(tool == Tool.Rect ? "Прямоугольник" : "Пометка", new[] { tool == Tool.Rect ? (Entity)lw : Mark(lw) });
                    }
                    pts.Clear();
                    break;
                case Tool.MarkCloud:
                    if (pts.Count == 2) AddEntities("Пометка", new[] { Mark(Cloud(pts[0], pts[1])) });
                    pts.Clear();
                    break;
                case Tool.MeasureDist: case Tool.MeasureAngle: case Tool.Line: case Tool.Circle: case Tool.Arc3:
                case Tool.Move: case Tool.Copy: case Tool.Rotate: case Tool.Scale: case Tool.MarkArrow:
                    // With no points in progress these tools return to Select; otherwise only the
                    // points are dropped.
                    if (pts.Count == 0) SetTool(Tool.Select);
                    pts.Clear(); break;
                default:
                    // Other tools, such as Pan, Text, the single-click markups and the 3D picks,
                    // return to Select.
                    if (tool != Tool.Select) SetTool(Tool.Select);
                    break;
            }
            Say(Prompt());
            Invalidate();
        }

        /// <summary>
        /// Builds a closed cloud outline around the box. Each side is split into segments about one
        /// sixth of the shorter side long, and every vertex gets the same bulge of -0.6, so each
        /// segment is drawn as an arc. Example: a 60×30 box gives a step of 5, 12 segments on each
        /// long side and 6 on each short side, 36 vertices in all.
        /// </summary>
        static LwPolyE Cloud(Pt a, Pt b)
        {
            double minx = Math.Min(a.X, b.X), maxx = Math.Max(a.X, b.X);
            double miny = Math.Min(a.Y, b.Y), maxy = Math.Max(a.Y, b.Y);
            // The 1e-9 floor stops a zero-size box from dividing by zero, and each side gets at
            // least one segment.
            double s = Math.Max(Math.Min(maxx - minx, maxy - miny) / 6.0, 1e-9);
            var corners = new[] { new Pt(minx, miny), new Pt(maxx, miny), new Pt(maxx, maxy), new Pt(minx, maxy) };
            var lw = new LwPolyE { Closed = true };
            for (int i = 0; i < 4; i++)
            {
                var p0 = corners[i]; var p1 = corners[(i + 1) % 4];
                int n = Math.Max(1, (int)Math.Round(Pt.Dist(p0, p1) / s));
                for (int k = 0; k < n; k++)
                {
                    var v = p0 + (p1 - p0) * ((double)k / n);
                    lw.V.Add(new Vertex { P = v, Bulge = -0.6 });
                }
            }
            return lw;
        }

        // ---------------- редактирование и история (единая история для всех изменений)
        public readonly Stack<EditAction> UndoStack = new Stack<EditAction>();
        /// <summary>
        /// Each EditAction records its layout, the entities it added, and the removed entities with
        /// their former indices. Apply pushes new actions onto UndoStack and empties RedoStack.
        /// </summary>
        public readonly Stack<EditAction> RedoStack = new Stack<EditAction>();
        /// <summary>
        /// Layer given to entities made by the drawing tools. Markup goes to its own layer through
        /// Mark.
        /// </summary>
        public string CurrentLayer = "0";
        /// <summary>
        /// Set by every applied, undone or redone edit; cleared by SetDoc.
        /// </summary>
        public bool Modified;

        /// <summary>
        /// Removes each Removed entity by reference, appends Added at the end of the layout, and
        /// invalidates bounds for the removed entities. With record on, the action becomes the
        /// newest undo step and the redo stack is emptied, since its actions no longer follow from
        /// the current state.
        /// </summary>
        public void Apply(EditAction a, bool record = true)
        {
            foreach (var kv in a.Removed) a.L.Entities.Remove(kv.Value);
            a.L.Entities.AddRange(a.Added);
            foreach (var kv in a.Removed) Doc.InvalidateBounds(kv.Value);
            if (record) { UndoStack.Push(a); RedoStack.Clear(); }
            Modified = true;
            Redraw(false);
            if (DocChanged != null) DocChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reverses the newest action: its added entities are removed, then the removed ones are
        /// reinserted, and the selection is cleared.
        /// </summary>
        public void Undo()
        {
            if (UndoStack.Count == 0) return;
            var a = UndoStack.Pop();
            foreach (var e in a.Added) a.L.Entities.Remove(e);
            // Reinserting in ascending index order puts each entity back at its old position. For
            // removals from indices 2 and 5, index 2 is restored first, so 5 is counted in a list
            // that already holds it again. Math.Min turns an index past the end into an append.
            foreach (var kv in a.Removed.OrderBy(x => x.Key))
                a.L.Entities.Insert(Math.Min(kv.Key, a.L.Entities.Count), kv.Value);
            RedoStack.Push(a);
            Selection.Clear(); RaiseSel();
            Modified = true;
            Doc.InvalidateBounds();
            Redraw(false);
            if (DocChanged != null) DocChanged(this, EventArgs.Empty);
            Say("Отменено: " + a.Name);
        }

        /// <summary>
        /// Re-applies with record off and pushes the action itself, so replaying it does not empty
        /// the rest of the redo stack.
        /// </summary>
        public void Redo()
        {
            if (RedoStack.Count == 0) return;
            var a = RedoStack.Pop();
            Apply(a, false);
            UndoStack.Push(a);
            Selection.Clear(); RaiseSel();
            Say("Возвращено: " + a.Name);
        }

        /// <summary>
        /// Wraps new entities in one undoable action on the current layout. Undo and Redo show the
        /// name.
        /// </summary>
        public void AddEntities(string name, IEnumerable<Entity> list)
        {
            var a = new EditAction { L = CurLayout, Name = name, Added = list.ToList() };
            Apply(a);
        }

        /// <summary>
        /// Records each selected entity with its current index for Undo and skips any that are no
        /// longer in the layout. Does nothing in a read-only view.
        /// </summary>
        public void DeleteSelection()
        {
            if (Selection.Count == 0 || ReadOnlyView) return;
            var lay = CurLayout;
            var a = new EditAction { L = lay, Name = "Удаление" };
            foreach (var e in Selection)
            {
                int idx = lay.Entities.IndexOf(e);
                if (idx >= 0) a.Removed.Add(new KeyValuePair<int, Entity>(idx, e));
            }
            Selection.Clear();
            Apply(a);
            RaiseSel();
        }

        /// <summary>Применить преобразование к выделению (перенос/копирование/поворот/масштаб).</summary>
        public void TransformSelection(M2 m, bool copy, string name)
        {
            // Transforms clones and never the originals, so Undo can put the originals back.
            // Without copy, the originals are removed and the selection moves to the clones; with
            // copy, both remain and the selection is unchanged. New entities are appended at the
            // end of the layout.
            var lay = CurLayout;
            var a = new EditAction { L = lay, Name = name };
            var newSel = new List<Entity>();
            foreach (var e in Selection)
            {
                var c = e.Clone();
                c.Transform(m);
                a.Added.Add(c);
                newSel.Add(c);
                if (!copy)
                {
                    int idx = lay.Entities.IndexOf(e);
                    if (idx >= 0) a.Removed.Add(new KeyValuePair<int, Entity>(idx, e));
                }
            }
            Apply(a);
            if (!copy)
            {
                Selection.Clear(); Selection.AddRange(newSel);
            }
            RaiseSel();
        }

        /// <summary>
        /// Records an edit already made to entity properties. before and after are parallel lists,
        /// and after[i] is the entity now in the layout. Its slot is set back to before[i] so Apply
        /// can remove before[i] by reference and append after[i]; Undo can then restore before[i]
        /// at idx. Entities not found in the layout are left out.
        /// </summary>
        public void CommitPropertyEdit(List<Entity> before, List<Entity> after)
        {
            var lay = CurLayout;
            var a = new EditAction { L = lay, Name = "Свойства" };
            for (int i = 0; i < after.Count; i++)
            {
                int idx = lay.Entities.IndexOf(after[i]);
                if (idx >= 0)
                {
                    lay.Entities[idx] = before[i];
                    a.Removed.Add(new KeyValuePair<int, Entity>(idx, before[i]));
                    a.Added.Add(after[i]);
                }
            }
            Apply(a);
        }

        /// <summary>Расчленить выделённые блоки/размеры/группы на составляющие.</summary>
        public int Explode()
        {
            // Replaces each selected insert or dimension whose block is found with its parts, in
            // one action, and then selects the parts. Returns how many were exploded, or 0 with a
            // hint when none could be.
            if (ReadOnlyView || Doc == null) return 0;
            var lay = CurLayout;
            var a = new EditAction { L = lay, Name = "Расчленить" };
            foreach (var e in Selection)
            {
                var parts = ExplodeOne(e);
                if (parts == null) continue;
                int idx = lay.Entities.IndexOf(e);
                if (idx >= 0)
                {
                    a.Removed.Add(new KeyValuePair<int, Entity>(idx, e));
                    a.Added.AddRange(parts);
                }
            }
            if (a.Removed.Count == 0) { Say("Среди выделенных нет блоков, групп или размеров — расчленять нечего."); return 0; }
            Apply(a);
            Selection.Clear(); Selection.AddRange(a.Added);
            RaiseSel();
            Say("Расчленено объектов: " + a.Removed.Count + " → " + a.Added.Count + " элементов.");
            return a.Removed.Count;
        }

        /// <summary>
        /// Returns transformed copies of an insert's or dimension's block entities. Returns null
        /// when the entity is neither, or when its block is not found.
        /// </summary>
        List<Entity> ExplodeOne(Entity e)
        {
            InsertE ins = e as InsertE;
            DimensionE dim = e as DimensionE;
            Block blk = ins != null ? Doc.GetBlock(ins.Name) : (dim != null ? Doc.GetBlock(dim.Block) : null);
            if (blk == null) return null;
            var res = new List<Entity>();
            // Copies every block entity except attribute definitions, transformed by m. Layer "0",
            // colour 0, line type BYBLOCK and line weight -2 take the exploded entity's values.
            // Handle and owner are reset so the copies stand on their own.
            Action<M2> add = delegate(M2 m)
            {
                foreach (var ent in blk.Entities)
                {
                    if (ent is AttDefE) continue;
                    var c = ent.Clone();
                    c.Transform(m);
                    if (c.Layer == "0") c.Layer = e.Layer;
                    if (c.Color == 0) { c.Color = e.Color; if (c.TrueColor < 0) c.TrueColor = e.TrueColor; }
                    if (string.Equals(c.LineType, "BYBLOCK", StringComparison.OrdinalIgnoreCase)) c.LineType = e.LineType;
                    if (c.LineWeight == -2) c.LineWeight = e.LineWeight;
                    c.Owner = null; c.Handle = "";
                    res.Add(c);
                }
            };
            if (ins != null)
            {
                // An insert array repeats the block for every column and row, each counted as at
                // least 1, so a plain insert gives one copy.
                for (int c = 0; c < Math.Max(1, ins.Cols); c++)
                    for (int r = 0; r < Math.Max(1, ins.Rows); r++)
                        add(ins.BlockMatrix(blk, c, r));
                // Attributes with flag bit 1 set are skipped. Each other attribute becomes a TextE
                // by copying, through reflection, every readable, writable, non-indexed TextE
                // property from the attribute.
                foreach (var att in ins.Attribs)
                {
                    if ((att.Flags & 1) != 0) continue;
                    var t = new TextE();
                    foreach (var pi in typeof(TextE).GetProperties())
                        if (pi.CanWrite && pi.CanRead && pi.GetIndexParameters().Length == 0)
                            pi.SetValue(t, pi.GetValue(att, null), null);
                    t.Handle = ""; t.Owner = null;
                    res.Add(t);
                }
            }
            else add(dim.Extra);
            return res;
        }

        /// <summary>Сгруппировать выделение в виртуальный блок (вставка).</summary>
        public void GroupSelection()
        {
            // Moves the selected entities into a new block with the first free name of *U1, *U2
            // and so on, and replaces them with one insert at the origin. With the block base at
            // (0,0) the clones keep their coordinates. At least two selected entities are needed.
            if (ReadOnlyView || Doc == null || Selection.Count < 2)
            {
                Say("Для группы выделите не менее двух объектов."); return;
            }
            var lay = CurLayout;
            int n = 1;
            string nm;
            do { nm = "*U" + (n++); } while (Doc.Blocks.ContainsKey(nm));
            var blk = new Block { Name = nm, Base = new Pt(0, 0) };
            // Entities are taken in layout order, not selection order, so the block keeps the
            // drawing order.
            var list = lay.Entities.Where(x => Selection.Contains(x)).ToList();
            foreach (var e in list) blk.Entities.Add(e.Clone());
            Doc.Blocks[nm] = blk;
            var ins = new InsertE { Name = nm, Pos = new Pt(0, 0), Layer = "0", Color = 0 };
            var a = new EditAction { L = lay, Name = "Группа" };
            foreach (var e in list) a.Removed.Add(new KeyValuePair<int, Entity>(lay.Entities.IndexOf(e), e));
            a.Added.Add(ins);
            Apply(a);
            Selection.Clear(); Selection.Add(ins); RaiseSel();
            Say("Создана группа из " + list.Count + " объектов (блок " + nm + ").");
        }

        /// <summary>
        /// Selects every entity on a visible layer of the current layout. Unlike click and box
        /// selection, this leaves out inserts on hidden layers.
        /// </summary>
        public void SelectAll()
        {
            Selection.Clear();
            Selection.AddRange(CurLayout.Entities.Where(e => Doc.GetLayer(e.Layer).Visible));
            RaiseSel(); Invalidate();
        }

        // ---------------- клавиатура и ввод значений
        protected override bool IsInputKey(Keys k)
        {
            // Treats Enter, Escape and the arrow keys as input keys so they reach OnKeyDown
            // instead of moving focus.
            var code = k & Keys.KeyCode;
            if (code == Keys.Return || code == Keys.Escape || code == Keys.Left || code == Keys.Right || code == Keys.Up || code == Keys.Down)
                return true;
            return base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Key combinations with Ctrl or Alt are ignored here.
            if (e.Control || e.Alt) return;
            switch (e.KeyCode)
            {
                // Each Escape steps back one level: first in-progress points, then the tool, then
                // the selection, then stored measurements.
                case Keys.Escape:
                    if (pts.Count > 0) { pts.Clear(); Invalidate(); }
                    else if (tool != Tool.Select) SetTool(Tool.Select);
                    else if (Selection.Count > 0) { Selection.Clear(); RaiseSel(); Invalidate(); }
                    else ClearMeasure();
                    break;
                case Keys.Return: case Keys.Space:
                    Finish(); break;
                case Keys.Delete:
                    DeleteSelection(); break;
                // C closes the polyline being drawn once it has at least three points.
                case Keys.C:
                    if (tool == Tool.Polyline && pts.Count > 2)
                    {
                        var lw = new LwPolyE { Closed = true, Layer = CurrentLayer };
                        foreach (var v in pts) lw.V.Add(new Vertex { P = v });
                        AddEntities("Полилиния", new[] { lw });
                        pts.Clear(); Invalidate();
                    }
                    break;
                case Keys.F3: OSnap = !OSnap; Say("Объектная привязка: " + (OSnap ? "вкл" : "выкл"));
                    if (ToolChanged != null) ToolChanged(this, EventArgs.Empty); break;
                case Keys.F8: Ortho = !Ortho; Say("Орто: " + (Ortho ? "вкл" : "выкл"));
                    if (ToolChanged != null) ToolChanged(this, EventArgs.Empty); break;
                case Keys.Home: ZoomExtents(); break;
            }
        }

        public bool InputValue(string s)
        {
            s = s.Trim();
            // Empty input acts like Enter.
            if (s.Length == 0) { Finish(); return true; }
            try
            {
                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                // Numbers are parsed with the invariant culture after commas become dots, so "2,5"
                // in "@2,5<30" reads as 2.5.
                Func<string, double> num = x => double.Parse(x.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, inv);
                Pt? pt = null;
                // Before any point is picked, relative input is measured from (0,0).
                Pt lastp = pts.Count > 0 ? pts[pts.Count - 1] : default(Pt);
                if (s.StartsWith("@") && s.Contains("<"))
                {
                    var e = s.Substring(1).Split('<');
                    double d = num(e[0]), a = num(e[1]) * Math.PI / 180;
                    // Example: last point (5,5) and "@10<90" give (5,15), up to rounding.
                    pt = new Pt(lastp.X + d * Math.Cos(a), lastp.Y + d * Math.Sin(a));
                }
                else if (s.StartsWith("@"))
                {
                    // A space or semicolon separates a relative offset first; a comma is tried
                    // only when that gives a single part. "@3,4" from (5,5) gives (8,9).
                    var e = s.Substring(1).Split(';', ' ');
                    if (e.Length < 2) e = s.Substring(1).Split(',');
                    pt = new Pt(lastp.X + num(e[0]), lastp.Y + num(e[1]));
                }
                else if (s.Contains(";") || (s.Count(ch => ch == ',') == 1 && !s.Contains(".") || (s.Count(ch => ch == ',') == 1 && s.Contains("."))))
                {
                    // Examples: "10,20" has one comma and gives (10,20); "1.5;2,5" splits at the
                    // semicolon and gives (1.5, 2.5).
                    var e = s.Contains(";") ? s.Split(';') : s.Split(',');
                    if (e.Length >= 2) pt = new Pt(num(e[0]), num(e[1]));
                }
                if (pt != null)
                {
                    cur = pt.Value; AddPoint(pt.Value);
                    // AddPoint does not complete two-corner tools, so a typed second corner calls
                    // Finish here.
                    if (tool == Tool.Rect || tool == Tool.MarkRect || tool == Tool.MarkCloud || tool == Tool.ZoomWindow || tool == Tool.Fragment)
                        if (pts.Count == 2) Finish();
                    return true;
                }
                // число
                double v = num(s);
                // A plain number needs a point already picked; otherwise the method returns false.
                if (pts.Count == 0) return false;
                switch (tool)
                {
                    // For Circle the number is the radius.
                    case Tool.Circle:
                        AddEntities("Круг", new[] { new CircleE { C = pts[0], Rad = v, Layer = CurrentLayer } });
                        pts.Clear(); return true;
                    case Tool.Rotate:
                        {
                            // For Rotate the number is an angle in degrees about the base point.
                            var m = M2.Translate(pts[0].X, pts[0].Y) * M2.Rotate(v * Math.PI / 180) * M2.Translate(-pts[0].X, -pts[0].Y);
                            TransformSelection(m, false, "Поворот"); pts.Clear(); SetTool(Tool.Select); return true;
                        }
                    default:
                        {
                            // Other tools place a point at distance v from the last point toward
                            // the cursor, or along +X if the cursor has not been seen yet. With
                            // last point (0,0), cursor (0,7) and input 3, the new point is (0,3).
                            var pt2 = curValid ? cur : new Pt(lastp.X + 1, lastp.Y);
                            double a = Math.Atan2(pt2.Y - lastp.Y, pt2.X - lastp.X);
                            AddPoint(new Pt(lastp.X + v * Math.Cos(a), lastp.Y + v * Math.Sin(a)));
                            return true;
                        }
                }
            }
            catch
            {
                // Any parse failure, including a missing second value, is reported as a hint, and
                // the method returns false.
                Say("Не удалось разобрать ввод: " + s);
            }
            return false;
        }

        /// <summary>
        /// A size change invalidates the cache; OnPaint also rebuilds it whenever ClientSize
        /// differs from the cached size.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            dirty = true; Invalidate();
        }

        /// <summary>
        /// Screen pixels: downS is where the last button press happened, and lastS follows the
        /// pointer during pans, rotations and selection boxes.
        /// </summary>
        Point downS, lastS;
        /// <summary>
        /// Modes of the current drag: pan, selection box, freehand stroke.
        /// </summary>
        bool panning, boxing, dragging;
        /// <summary>
        /// cur is the live cursor in world units after snap and ortho. curValid becomes true on the
        /// first mouse move and gates the tool preview.
        /// </summary>
        Pt cur; bool curValid;
        /// <summary>
        /// Current snap point, null when there is none, and its kind as set by SnapPoint.
        /// </summary>
        Pt? snap; int snapKind;
        Tool tool;
        bool rotating3D;
        /// <summary>
        /// Cleared on tool change, by Finish, and by Escape.
        /// </summary>
        readonly List<Pt> pts = new List<Pt>();               // текущие точки инструмента
        /// <summary>
        /// Raw world points of the current freehand stroke.
        /// </summary>
        readonly List<Pt> freehand = new List<Pt>();
        /// <summary>
        /// Completed measurement polylines, kept until ClearMeasure or SetDoc.
        /// </summary>
        readonly List<List<Pt>> measureGeom = new List<List<Pt>>();
        /// <summary>
        /// Labels anchored at world points in 2D or model points in 3D. Click3D replaces them for
        /// each new result.
        /// </summary>
        readonly List<KeyValuePair<Pt, string>> measureLabels = new List<KeyValuePair<Pt, string>>();
        /// <summary>
        /// Point set by ShowMarker and drawn by DrawOverlay.
        /// </summary>
        Pt? marker;
        /// <summary>
        /// Picked 3D points for distance measurement, at most two at a time.
        /// </summary>
        readonly List<Pt> pts3 = new List<Pt>();

        /// <summary>
        /// DeleteSelection, Explode and GroupSelection do nothing while it is set.
        /// </summary>
        public bool ReadOnlyView;
    }
}
