/*
 * Produces toolbar and menu icons entirely in code, with no image files. Get turns a string key
 * and a pixel size into a Bitmap, draws it once, and returns the cached instance for every later
 * request with the same key and size. All drawing uses a 32 by 32 design grid. Get scales the
 * Graphics so those coordinates fill any requested size, then passes it to Paint, whose switch
 * picks the shapes for the key. Some cases call Paint again with another key and draw extra marks
 * on top, and several use the helpers P, Page and Badge. The only state is the shared cache and a
 * fixed colour palette in static fields.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CadView
{
    // Единый источник иконок для программы: рисует векторный набросок 32x32 по ключу.
    // Не требует внешних файлов изображений — всё рисуется на лету и кэшируется.
    public static class Icons
    {
        /// <summary>
        /// The key joins the icon key and the size, e.g. "save@16", so each key and size pair gets
        /// its own bitmap. Nothing in this class removes entries, so every bitmap handed out stays
        /// owned by the cache for the whole run. A caller that disposes one breaks every later Get
        /// for that pair.
        /// </summary>
        static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();

        /// <summary>
        /// A shared palette that many cases reuse. Ink is the dark outline and text colour used by
        /// most line work.
        /// </summary>
        static readonly Color Ink = Color.FromArgb(50, 60, 75);
        /// <summary>
        /// Accent colours as plain RGB values: Bl is a blue, Gr a green, Rd a red and Yl a yellow,
        /// reused for highlights, plus signs, markup and fills.
        /// </summary>
        static readonly Color Bl = Color.FromArgb(0, 110, 200);
        static readonly Color Gr = Color.FromArgb(0, 150, 64);
        static readonly Color Rd = Color.FromArgb(210, 40, 40);
        static readonly Color Yl = Color.FromArgb(240, 180, 30);

        /// <summary>
        /// Returns a size by size icon for key. Size must be positive, because the Bitmap
        /// constructor rejects zero or negative dimensions. Repeat calls return the same instance.
        /// An unknown key, including null, matches no case in Paint, so it yields a fully
        /// transparent bitmap that is still cached.
        /// </summary>
        public static Bitmap Get(string key, int size = 32)
        {
            // The size is part of the key because the same drawing rendered at 16 and at 32 pixels
            // gives two different bitmaps.
            string ck = key + "@" + size;
            Bitmap b;
            // A cache hit returns the stored instance with no redraw; this is the only path that
            // skips Paint.
            if (cache.TryGetValue(ck, out b)) return b;
            b = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(b))
            {
                // Both hints apply to everything Paint draws, including the glyphs in badges and
                // labels, which sit on fractional coordinates after scaling.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Maps the 32-unit design grid onto the requested size. For size 16 the factor is
                // 0.5, so a point at (28, 28) lands on pixel (14, 14); for 48 the factor is 1.5.
                // Pen widths and pixel-unit font sizes scale by the same factor.
                g.ScaleTransform(size / 32f, size / 32f);
                // Any exception from drawing is swallowed. The bitmap keeps whatever was drawn
                // before the failure and is still cached under ck, so a repeat call does not
                // retry.
                try { Paint(g, key); }
                catch { }
            }
            // Uses indexer assignment rather than Add, so storing never throws on an existing key.
            cache[ck] = b;
            return b;
        }

        /// <summary>
        /// Builds a pen with round caps and round joins for softer stroke ends on arrows, plus
        /// signs and free lines. The caller owns the pen and disposes it in a using block. Shapes
        /// that need sharp corners, such as walls, create a Pen directly instead.
        /// </summary>
        static Pen P(Color c, float w) { return new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }; }

        // Бейдж с буквенной меткой формата поверх белого листа
        static void Badge(Graphics g, string text, Color c)
        {
            // Draws a 20 by 28 white sheet, then a coloured band 28 wide that overhangs the sheet
            // by 4 units on each side, then centres the label in that band. The band is drawn
            // after the sheet so it covers the sheet's lower part.
            using (SolidBrush b = new SolidBrush(Color.White)) g.FillRectangle(b, 6, 2, 20, 28);
            using (Pen p = new Pen(Color.FromArgb(140, 140, 140), 1.2f)) g.DrawRectangle(p, 6, 2, 20, 28);
            using (SolidBrush br = new SolidBrush(c)) g.FillRectangle(br, 2, 15, 28, 11);
            // Labels longer than three characters get a smaller font. "PDF" uses 7.5 pixels, while
            // the five-character "G-код" drops to 6.5 so it fits the 30-unit text box.
            using (Font f = new Font("Arial", text.Length > 3 ? 6.5f : 7.5f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(text, f, Brushes.White, new RectangleF(1, 15, 30, 11), sf);
        }

        // Чистый лист с загнутым уголком
        static void Page(Graphics g)
        {
            // Fills and then outlines the same five-point shape: a sheet from (7, 3) to (26, 29)
            // with its top-right corner cut from (20, 3) to (26, 9). The fill comes first so the
            // outline stays on top.
            using (SolidBrush b = new SolidBrush(Color.White))
                g.FillPolygon(b, new PointF[] { new PointF(7, 3), new PointF(20, 3), new PointF(26, 9), new PointF(26, 29), new PointF(7, 29) });
            using (Pen p = new Pen(Ink, 1.4f)) g.DrawPolygon(p, new PointF[] { new PointF(7, 3), new PointF(20, 3), new PointF(26, 9), new PointF(26, 29), new PointF(7, 29) });
            // Draws the folded corner as an L running from the top end of the cut, down and across
            // to its lower end.
            using (Pen p = new Pen(Ink, 1.2f)) g.DrawLines(p, new PointF[] { new PointF(20, 3), new PointF(20, 9), new PointF(26, 9) });
        }

        /// <summary>
        /// Draws the icon for key in design-grid units on g and relies on the transform that Get
        /// already set. Each case disposes the pens, brushes and fonts it creates. A nested Paint
        /// call for another key draws on the same Graphics, under the same transform, and is not
        /// cached under that other key.
        /// </summary>
        static void Paint(Graphics g, string key)
        {
            switch (key)
            {
                // ---------------- Файл ----------------
                case "new":
                    // The blank sheet goes first so the green plus lands on top of it.
                    Page(g);
                    using (Pen p = P(Gr, 2.5f)) { g.DrawLine(p, 16, 13, 16, 23); g.DrawLine(p, 11, 18, 21, 18); }
                    break;
                case "open":
                    // Draws the folder back first, then a lighter front flap slanted across it.
                    // Only the back outline is stroked.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(245, 200, 90))) g.FillPolygon(b, new PointF[] { new PointF(3, 8), new PointF(12, 8), new PointF(14, 11), new PointF(28, 11), new PointF(28, 27), new PointF(3, 27) });
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(250, 220, 130))) g.FillPolygon(b, new PointF[] { new PointF(7, 15), new PointF(31, 15), new PointF(27, 27), new PointF(3, 27) });
                    using (Pen p = new Pen(Color.FromArgb(170, 120, 20), 1.2f)) g.DrawPolygon(p, new PointF[] { new PointF(3, 8), new PointF(12, 8), new PointF(14, 11), new PointF(28, 11), new PointF(28, 27), new PointF(3, 27) });
                    break;
                case "save":
                    // Draws the blue body, then two white areas, then a blue slot painted back
                    // into the upper white area. Drawing the slot before the white area would hide
                    // it.
                    using (SolidBrush b = new SolidBrush(Bl)) g.FillRectangle(b, 4, 4, 24, 24);
                    using (SolidBrush b = new SolidBrush(Color.White)) { g.FillRectangle(b, 9, 4, 14, 9); g.FillRectangle(b, 8, 18, 16, 10); }
                    using (SolidBrush b = new SolidBrush(Bl)) g.FillRectangle(b, 18, 5, 3, 6);
                    break;
                case "saveas":
                    // Reuses the whole save picture and adds a yellow diagonal stroke across its
                    // lower-right corner.
                    Paint(g, "save");
                    using (Pen p = P(Yl, 3f)) g.DrawLine(p, 18, 28, 29, 17);
                    break;
                // These three keys share the printer body: paper above, grey housing, and an
                // output sheet below. The two ifs add a magnifier for preview or a red cross on
                // the output sheet for tiles; print gets neither.
                case "print":
                case "preview":
                case "tiles":
                    using (SolidBrush b = new SolidBrush(Color.White)) g.FillRectangle(b, 9, 3, 14, 10);
                    using (Pen p = new Pen(Ink, 1.3f)) g.DrawRectangle(p, 9, 3, 14, 10);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(110, 120, 135))) g.FillRectangle(b, 3, 12, 26, 11);
                    using (SolidBrush b = new SolidBrush(Color.White)) g.FillRectangle(b, 9, 19, 14, 10);
                    using (Pen p = new Pen(Ink, 1.3f)) g.DrawRectangle(p, 9, 19, 14, 10);
                    if (key == "preview") using (Pen p = P(Bl, 2.5f)) { g.DrawEllipse(p, 15, 13, 10, 10); g.DrawLine(p, 23, 21, 29, 28); }
                    if (key == "tiles") using (Pen p = new Pen(Rd, 1.4f)) { g.DrawLine(p, 16, 19, 16, 29); g.DrawLine(p, 9, 24, 23, 24); }
                    break;

                // ---------------- Правка ----------------
                case "undo":
                case "redo":
                    // Saves the transform so the mirroring for redo does not leak into later
                    // drawing. Restore returns to the scale Get set, not to identity.
                    var st = g.Save();
                    // Translating and then scaling by -1 maps x to 32 - x, so redo is undo
                    // mirrored left to right. For example, the arrowhead tip at x = 3 ends up at x
                    // = 29.
                    if (key == "redo") { g.TranslateTransform(32, 0); g.ScaleTransform(-1, 1); }
                    // The arc starts at 200 degrees and sweeps 250 degrees clockwise. The filled
                    // triangle near its start forms the arrowhead.
                    using (Pen p = P(Bl, 3f)) g.DrawArc(p, 8, 9, 18, 16, 200, 250);
                    using (SolidBrush b = new SolidBrush(Bl)) g.FillPolygon(b, new PointF[] { new PointF(3, 10), new PointF(13, 8), new PointF(9, 18) });
                    g.Restore(st);
                    break;
                case "copy":
                    // The back sheet is only outlined. The front sheet is filled white before its
                    // outline, so it hides the part of the back outline it overlaps.
                    using (Pen p = new Pen(Ink, 1.4f)) g.DrawRectangle(p, 5, 4, 14, 18);
                    using (SolidBrush b = new SolidBrush(Color.White)) g.FillRectangle(b, 12, 10, 14, 18);
                    using (Pen p = new Pen(Bl, 1.6f)) g.DrawRectangle(p, 12, 10, 14, 18);
                    break;
                case "paste":
                    // Draws a brown board, a grey clip on its top edge, then a white sheet
                    // outlined in blue over the lower right.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(190, 140, 80))) g.FillRectangle(b, 5, 6, 18, 23);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 120, 120))) g.FillRectangle(b, 10, 3, 8, 6);
                    using (SolidBrush b = new SolidBrush(Color.White)) g.FillRectangle(b, 14, 13, 14, 16);
                    using (Pen p = new Pen(Bl, 1.4f)) g.DrawRectangle(p, 14, 13, 14, 16);
                    break;
                case "cut":
                    // Two crossed blades with a handle ring at the lower end of each.
                    using (Pen p = P(Ink, 2f)) { g.DrawLine(p, 10, 4, 20, 22); g.DrawLine(p, 22, 4, 12, 22); g.DrawEllipse(p, 6, 21, 7, 7); g.DrawEllipse(p, 19, 21, 7, 7); }
                    break;
                case "delete":
                    // A thick red cross; clear further down draws the same cross with a thinner
                    // pen and adds a frame.
                    using (Pen p = P(Rd, 4f)) { g.DrawLine(p, 8, 8, 24, 24); g.DrawLine(p, 24, 8, 8, 24); }
                    break;
                case "select":
                    // The seven cursor points are listed twice, once to fill white and once to
                    // outline, so both lists must be edited together.
                    using (SolidBrush b = new SolidBrush(Color.White)) g.FillPolygon(b, new PointF[] { new PointF(8, 3), new PointF(24, 19), new PointF(17, 19), new PointF(21, 28), new PointF(17, 29), new PointF(13, 21), new PointF(8, 25) });
                    using (Pen p = new Pen(Ink, 1.5f)) g.DrawPolygon(p, new PointF[] { new PointF(8, 3), new PointF(24, 19), new PointF(17, 19), new PointF(21, 28), new PointF(17, 29), new PointF(13, 21), new PointF(8, 25) });
                    break;
                case "selectall":
                    // Draws the dashed frame first, then the select cursor over it through a
                    // nested Paint call.
                    using (Pen p = new Pen(Bl, 1.6f) { DashPattern = new float[] { 2f, 1.5f } }) g.DrawRectangle(p, 4, 4, 24, 24);
                    Paint(g, "select");
                    break;
                case "lineweight":
                    // Three horizontal strokes of growing width: 1, 2.5 and 4.5 units.
                    using (Pen p = new Pen(Ink, 1f)) g.DrawLine(p, 4, 8, 28, 8);
                    using (Pen p = new Pen(Ink, 2.5f)) g.DrawLine(p, 4, 16, 28, 16);
                    using (Pen p = new Pen(Ink, 4.5f)) g.DrawLine(p, 4, 25, 28, 25);
                    break;
                case "structure":
                    using (Pen p = new Pen(Ink, 1.3f))
                    {
                        // A vertical trunk with branches at y = 12, 20 and 26. Each branch ends at
                        // x = 14, just left of a blue node bar whose vertical centre matches the
                        // branch.
                        g.DrawLine(p, 7, 6, 7, 26);
                        g.DrawLine(p, 7, 12, 14, 12);
                        g.DrawLine(p, 7, 20, 14, 20);
                        g.DrawLine(p, 7, 26, 14, 26);
                    }
                    using (SolidBrush b = new SolidBrush(Bl))
                    {
                        g.FillRectangle(b, 4, 3, 7, 5);
                        g.FillRectangle(b, 15, 10, 12, 4);
                        g.FillRectangle(b, 15, 18, 12, 4);
                        g.FillRectangle(b, 15, 24, 12, 4);
                    }
                    break;

                // ---------------- Рисование ----------------
                case "line":
                    // Blue grip squares sit on the line's two end points, (5, 26) and (27, 6).
                    using (Pen p = P(Ink, 2.2f)) g.DrawLine(p, 5, 26, 27, 6);
                    using (SolidBrush b = new SolidBrush(Bl)) { g.FillRectangle(b, 3, 24, 5, 5); g.FillRectangle(b, 25, 4, 5, 5); }
                    break;
                case "polyline":
                    using (Pen p = P(Ink, 2.2f)) g.DrawLines(p, new PointF[] { new PointF(4, 26), new PointF(10, 8), new PointF(20, 22), new PointF(28, 6) });
                    break;
                case "arrow":
                    // A bent leader line with a filled triangular head at its lower-left end.
                    using (Pen p = P(Rd, 2f)) { g.DrawLine(p, 6, 26, 22, 10); g.DrawLine(p, 22, 10, 30, 10); }
                    using (SolidBrush b = new SolidBrush(Rd)) g.FillPolygon(b, new PointF[] { new PointF(3, 29), new PointF(5, 20), new PointF(12, 27) });
                    break;
                case "rect":
                    using (Pen p = new Pen(Ink, 2.2f)) g.DrawRectangle(p, 5, 8, 22, 16);
                    break;
                case "circle":
                    using (Pen p = new Pen(Ink, 2.2f)) g.DrawEllipse(p, 5, 5, 22, 22);
                    // The 4-unit dot at (14, 14) is centred on (16, 16), which is also the
                    // circle's centre.
                    using (SolidBrush b = new SolidBrush(Bl)) g.FillEllipse(b, 14, 14, 4, 4);
                    break;
                case "ellipse":
                    using (Pen p = new Pen(Ink, 2.2f)) g.DrawEllipse(p, 4, 8, 24, 16);
                    break;
                case "arc":
                    // Start 180 with sweep 180 draws the upper half of a 24-unit circle, because
                    // GDI+ angles run clockwise from the positive x axis with y pointing down.
                    using (Pen p = P(Ink, 2.2f)) g.DrawArc(p, 4, 6, 24, 24, 180, 180);
                    break;
                case "text":
                    // The font size is in design-grid pixels, so the letter scales with the icon
                    // just like the shapes.
                    using (Font f = new Font("Times New Roman", 24, FontStyle.Bold, GraphicsUnit.Pixel)) using (SolidBrush b = new SolidBrush(Ink)) g.DrawString("A", f, b, 5, 1);
                    break;
                case "dim":
                    using (Pen p = new Pen(Ink, 1.3f))
                    {
                        // Two extension lines, the dimension line at y = 20, and a short slanted
                        // tick through each crossing; the label sits above the dimension line.
                        g.DrawLine(p, 5, 8, 5, 26);
                        g.DrawLine(p, 27, 8, 27, 26);
                        g.DrawLine(p, 5, 20, 27, 20);
                        g.DrawLine(p, 3, 22, 7, 18);
                        g.DrawLine(p, 25, 22, 29, 18);
                    }
                    using (Font f = new Font("Arial", 8, GraphicsUnit.Pixel)) using (SolidBrush b = new SolidBrush(Bl)) g.DrawString("5.0", f, b, 9, 9);
                    break;
                case "wall":
                    // Square caps and mitre joins keep the wall corners sharp, unlike the rounded
                    // pens from P.
                    using (Pen p = new Pen(Color.Black, 5f) { LineJoin = LineJoin.Miter, StartCap = LineCap.Square, EndCap = LineCap.Square })
                        g.DrawLines(p, new PointF[] { new PointF(5, 6), new PointF(5, 26), new PointF(27, 26), new PointF(27, 14) });
                    break;
                case "door":
                    // Black wall stubs on both sides of the opening, then the door leaf standing
                    // upright at x = 8.
                    using (Pen p = new Pen(Color.Black, 4f)) { g.DrawLine(p, 2, 27, 8, 27); g.DrawLine(p, 26, 27, 30, 27); }
                    using (Pen p = new Pen(Ink, 2f)) g.DrawLine(p, 8, 27, 8, 9);
                    // The bounding box (-10, 9, 36, 36) centres the arc on the hinge at (8, 27)
                    // with radius 18. Sweeping from 270 to 360 degrees runs from the leaf top at
                    // (8, 9) to (26, 27), where the right wall stub begins.
                    using (Pen p = new Pen(Ink, 1.2f)) g.DrawArc(p, -10, 9, 36, 36, 270, 90);
                    break;
                case "window":
                    // Thick wall stubs end at x = 8 and 24; a thin frame with a centre line fills
                    // the gap between them.
                    using (Pen p = new Pen(Color.Black, 6f)) { g.DrawLine(p, 1, 16, 8, 16); g.DrawLine(p, 24, 16, 31, 16); }
                    using (Pen p = new Pen(Ink, 1.2f)) { g.DrawRectangle(p, 8, 13, 16, 6); g.DrawLine(p, 8, 16, 24, 16); }
                    break;
                case "stairs":
                    using (Pen p = new Pen(Ink, 1.5f))
                    {
                        g.DrawRectangle(p, 4, 8, 24, 16);
                        // For i from 1 to 5 the treads fall at x = 8, 12, 16, 20 and 24, splitting
                        // the 24-unit rectangle into six equal steps. A red line runs along the
                        // middle after them.
                        for (int i = 1; i < 6; i++) g.DrawLine(p, 4 + i * 4, 8, 4 + i * 4, 24);
                    }
                    using (Pen p = P(Rd, 1.5f)) g.DrawLine(p, 6, 16, 26, 16);
                    break;
                case "pathmain":
                case "pathres":
                    using (Pen p = P(Gr, 2.6f))
                    {
                        // Only pathres is dashed. The pattern is set on the pen before DrawLines,
                        // and the green arrowhead after this block is the same for both keys.
                        if (key == "pathres") p.DashPattern = new float[] { 2f, 1.2f };
                        g.DrawLines(p, new PointF[] { new PointF(4, 6), new PointF(4, 24), new PointF(22, 24) });
                    }
                    using (SolidBrush b = new SolidBrush(Gr)) g.FillPolygon(b, new PointF[] { new PointF(30, 24), new PointF(20, 18), new PointF(20, 30) });
                    break;
                case "image":
                    // Draws sky, hills and sun, then the frame last so it covers the fill edges.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(200, 225, 250))) g.FillRectangle(b, 3, 5, 26, 22);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(70, 150, 70))) g.FillPolygon(b, new PointF[] { new PointF(3, 27), new PointF(12, 14), new PointF(19, 22), new PointF(23, 18), new PointF(29, 27) });
                    using (SolidBrush b = new SolidBrush(Yl)) g.FillEllipse(b, 20, 8, 6, 6);
                    using (Pen p = new Pen(Ink, 1.3f)) g.DrawRectangle(p, 3, 5, 26, 22);
                    break;

                // ---------------- Просмотр ----------------
                case "lock":
                    // The shackle is drawn before the body so the yellow body hides its lower
                    // ends.
                    using (Pen p = P(Ink, 2.5f)) g.DrawArc(p, 9, 4, 14, 16, 180, 180);
                    using (SolidBrush b = new SolidBrush(Yl)) g.FillRectangle(b, 6, 13, 20, 15);
                    using (Pen p = new Pen(Ink, 1.3f)) g.DrawRectangle(p, 6, 13, 20, 15);
                    break;
                case "zoomin":
                case "zoomout":
                case "zoomsel":
                    // All three keys share this magnifier; only the blue marks inside differ.
                    using (Pen p = P(Ink, 2.5f)) { g.DrawEllipse(p, 4, 4, 18, 18); g.DrawLine(p, 20, 20, 28, 28); }
                    using (Pen p = P(Bl, 2.4f))
                    {
                        g.DrawLine(p, 9, 13, 17, 13);
                        // zoomin adds a vertical bar to make a plus; zoomout keeps only the minus.
                        if (key == "zoomin") g.DrawLine(p, 13, 9, 13, 17);
                        // zoomsel narrows the same pen to 1.5 for a small frame. The minus above
                        // was already drawn at 2.4, so its width does not change.
                        if (key == "zoomsel") { p.Width = 1.5f; g.DrawRectangle(p, 8, 8, 10, 10); }
                    }
                    break;
                case "fit":
                    using (Pen p = P(Ink, 2.2f))
                    {
                        // Four corner brackets, one per corner of the grid, around a blue square.
                        g.DrawLines(p, new PointF[] { new PointF(4, 11), new PointF(4, 4), new PointF(11, 4) });
                        g.DrawLines(p, new PointF[] { new PointF(21, 4), new PointF(28, 4), new PointF(28, 11) });
                        g.DrawLines(p, new PointF[] { new PointF(4, 21), new PointF(4, 28), new PointF(11, 28) });
                        g.DrawLines(p, new PointF[] { new PointF(21, 28), new PointF(28, 28), new PointF(28, 21) });
                    }
                    using (SolidBrush b = new SolidBrush(Bl)) g.FillRectangle(b, 10, 10, 12, 12);
                    break;
                case "layers":
                    // Rhombi are drawn from y = 18 up to y = 6, so each higher layer overlaps the
                    // one below it. y = 6 is blue, 12 green and 18 yellow. The float comparisons
                    // are exact because y only takes these literal values.
                    foreach (float y in new float[] { 18, 12, 6 })
                    {
                        // Each rhombus is 26 wide and 12 tall, from x = 3 to 29 and from y to y +
                        // 12.
                        PointF[] d = new PointF[] { new PointF(16, y), new PointF(29, y + 6), new PointF(16, y + 12), new PointF(3, y + 6) };
                        using (SolidBrush b = new SolidBrush(y == 6 ? Bl : (y == 12 ? Gr : Yl))) g.FillPolygon(b, d);
                        using (Pen p = new Pen(Color.White, 1f)) g.DrawPolygon(p, d);
                    }
                    break;
                case "bw":
                    // A pie that starts at 90 degrees and sweeps 180 fills the left half black,
                    // from the bottom through the left to the top. The outline completes the
                    // circle.
                    using (SolidBrush b = new SolidBrush(Color.Black)) g.FillPie(b, 4, 4, 24, 24, 90, 180);
                    using (Pen p = new Pen(Color.Black, 1.5f)) g.DrawEllipse(p, 4, 4, 24, 24);
                    break;
                case "dark":
                    using (SolidBrush b = new SolidBrush(Color.Black)) g.FillRectangle(b, 3, 5, 26, 22);
                    // A white zigzag on a black panel.
                    using (Pen p = new Pen(Color.White, 1.6f)) g.DrawLines(p, new PointF[] { new PointF(7, 22), new PointF(14, 10), new PointF(19, 18), new PointF(25, 9) });
                    break;
                case "grid":
                    using (Pen p = new Pen(Color.FromArgb(120, 140, 170), 1f))
                        for (int i = 0; i <= 4; i++) { g.DrawLine(p, 4 + i * 6, 4, 4 + i * 6, 28); g.DrawLine(p, 4, 4 + i * 6, 28, 4 + i * 6); }
                    break;
                case "measure":
                    using (SolidBrush b = new SolidBrush(Yl)) g.FillRectangle(b, 2, 11, 28, 10);
                    using (Pen p = new Pen(Ink, 1.2f))
                    {
                        g.DrawRectangle(p, 2, 11, 28, 10);
                        // Ticks fall at x = 6, 10 and so on up to 26. Even i reach down to y = 18
                        // and odd i only to 15, so long and short ticks alternate.
                        for (int i = 1; i < 7; i++) g.DrawLine(p, 2 + i * 4, 11, 2 + i * 4, i % 2 == 0 ? 18 : 15);
                    }
                    break;
                case "area":
                    // Alpha 120 makes the blue fill semi-transparent; the next line uses the same
                    // four points for the outline.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 0, 120, 255))) g.FillPolygon(b, new PointF[] { new PointF(4, 26), new PointF(8, 6), new PointF(26, 10), new PointF(28, 26) });
                    using (Pen p = new Pen(Bl, 1.8f)) g.DrawPolygon(p, new PointF[] { new PointF(4, 26), new PointF(8, 6), new PointF(26, 10), new PointF(28, 26) });
                    using (Font f = new Font("Arial", 9, FontStyle.Bold, GraphicsUnit.Pixel)) g.DrawString("м²", f, Brushes.White, 10, 12);
                    break;

                // ---------------- Файл: экспорт ----------------
                case "pdf": Badge(g, "PDF", Rd); break;
                // Each export key maps to Badge with its own label and colour; dxf and dxfin use
                // the same purple.
                case "png": Badge(g, "PNG", Bl); break;
                case "doc": Badge(g, "DOC", Color.FromArgb(40, 90, 180)); break;
                case "xls": Badge(g, "XLS", Color.FromArgb(30, 130, 70)); break;
                case "bmp": Badge(g, "BMP", Color.FromArgb(0, 130, 160)); break;
                case "emf": Badge(g, "EMF", Color.FromArgb(150, 90, 40)); break;
                case "svg": Badge(g, "SVG", Color.FromArgb(230, 120, 0)); break;
                case "plt": Badge(g, "PLT", Color.FromArgb(90, 90, 150)); break;
                // The label has five characters, so Badge picks the smaller font.
                case "gcode": Badge(g, "G-код", Color.FromArgb(40, 120, 60)); break;
                case "dxf": Badge(g, "DXF", Color.FromArgb(120, 60, 160)); break;
                case "dxfin":
                    // Draws the dxf badge, then a green downward arrow on the white sheet above
                    // the band.
                    Badge(g, "DXF", Color.FromArgb(120, 60, 160));
                    using (Pen p = P(Gr, 2.5f)) { g.DrawLine(p, 16, 4, 16, 12); g.DrawLine(p, 12, 9, 16, 13); g.DrawLine(p, 20, 9, 16, 13); }
                    break;
                case "evp": Badge(g, "EVP", Gr); break;
                case "frame":
                    // An outer frame, a dark bar near its top, and a grey inner panel.
                    using (Pen p = new Pen(Color.FromArgb(20, 40, 120), 2.5f)) g.DrawRectangle(p, 3, 5, 26, 22);
                    using (SolidBrush b = new SolidBrush(Ink)) g.FillRectangle(b, 9, 8, 14, 3);
                    using (Pen p = new Pen(Color.Gray, 1f)) g.DrawRectangle(p, 6, 14, 20, 10);
                    break;
                case "kit":
                    // Adds a red marker and a green marker on top of the frame picture.
                    Paint(g, "frame");
                    using (SolidBrush b = new SolidBrush(Rd)) g.FillRectangle(b, 5, 7, 5, 4);
                    using (SolidBrush b = new SolidBrush(Gr)) g.FillRectangle(b, 20, 20, 5, 4);
                    break;
                case "legend":
                    // Rows at y = 5, 14 and 23, each a 7-unit swatch in green, red or yellow. The
                    // line sits at y + 3.5, so it passes through the swatch's vertical centre.
                    for (int i = 0; i < 3; i++)
                    {
                        using (SolidBrush b = new SolidBrush(i == 0 ? Gr : (i == 1 ? Rd : Yl))) g.FillRectangle(b, 4, 5 + i * 9, 7, 7);
                        using (Pen p = new Pen(Ink, 1.6f)) g.DrawLine(p, 14, 8.5f + i * 9, 28, 8.5f + i * 9);
                    }
                    break;
                case "phones":
                    using (SolidBrush b = new SolidBrush(Rd)) g.FillRectangle(b, 2, 7, 28, 18);
                    // A red panel with white text drawn at a fixed position.
                    using (Font f = new Font("Arial", 9, FontStyle.Bold, GraphicsUnit.Pixel)) g.DrawString("112", f, Brushes.White, 7, 11);
                    break;
                case "actions":
                    // Numbers 1 to 3 at y = 6, 13 and 20, each with a grey line beside it 4 units
                    // lower, at 10, 17 and 24.
                    using (Pen p = new Pen(Ink, 1.3f)) g.DrawRectangle(p, 3, 4, 26, 24);
                    using (Font f = new Font("Arial", 8, FontStyle.Bold, GraphicsUnit.Pixel))
                        for (int i = 0; i < 3; i++) g.DrawString((i + 1).ToString(), f, Brushes.Black, 5, 6 + i * 7);
                    using (Pen p = new Pen(Color.Gray, 1.2f))
                        for (int i = 0; i < 3; i++) g.DrawLine(p, 12, 10 + i * 7, 26, 10 + i * 7);
                    break;
                case "header":
                    // A bold caption above two rules; the lower rule is shorter.
                    using (Font f = new Font("Arial", 9, FontStyle.Bold, GraphicsUnit.Pixel)) using (SolidBrush b = new SolidBrush(Ink)) g.DrawString("ПЛАН", f, b, 3, 6);
                    using (Pen p = new Pen(Ink, 1.5f)) { g.DrawLine(p, 6, 20, 26, 20); g.DrawLine(p, 9, 25, 23, 25); }
                    break;
                case "group":
                    // A dashed frame around a green square and a red circle that overlap.
                    using (Pen p = new Pen(Bl, 1.2f)) { p.DashPattern = new float[] { 2f, 1.5f }; g.DrawRectangle(p, 3, 3, 26, 26); }
                    using (SolidBrush b = new SolidBrush(Gr)) g.FillRectangle(b, 7, 7, 10, 10);
                    using (SolidBrush b = new SolidBrush(Rd)) g.FillEllipse(b, 14, 14, 12, 12);
                    break;
                case "ungroup":
                    // The same two shapes moved apart, each with its own dashed frame.
                    using (SolidBrush b = new SolidBrush(Gr)) g.FillRectangle(b, 3, 3, 11, 11);
                    using (SolidBrush b = new SolidBrush(Rd)) g.FillEllipse(b, 17, 17, 12, 12);
                    using (Pen p = new Pen(Bl, 1.2f)) { p.DashPattern = new float[] { 2f, 1.5f }; g.DrawRectangle(p, 1, 1, 15, 15); g.DrawRectangle(p, 15, 15, 16, 16); }
                    break;
                case "buy":
                    // One polyline forms the handle and base, then a green trapezoid, then two
                    // wheels.
                    using (Pen p = P(Ink, 2.2f)) g.DrawLines(p, new PointF[] { new PointF(2, 6), new PointF(7, 6), new PointF(11, 21), new PointF(26, 21) });
                    using (SolidBrush b = new SolidBrush(Gr)) g.FillPolygon(b, new PointF[] { new PointF(8.5f, 9), new PointF(29, 9), new PointF(26, 18), new PointF(11, 18) });
                    using (SolidBrush b = new SolidBrush(Ink)) { g.FillEllipse(b, 10, 23, 5, 5); g.FillEllipse(b, 22, 23, 5, 5); }
                    break;

                // ---------------- Правка ----------------
                case "rotate":
                    // The arc starts at -60 degrees and sweeps 290, which leaves a gap at the
                    // upper right where the arrowhead goes.
                    using (Pen p = P(Bl, 2.8f)) g.DrawArc(p, 6, 6, 20, 20, -60, 290);
                    using (SolidBrush b = new SolidBrush(Bl)) g.FillPolygon(b, new PointF[] { new PointF(21, 2), new PointF(28, 10), new PointF(19, 12) });
                    break;
                case "front":
                case "back":
                    // Both keys draw a grey square, then a second square overlapping it from (12,
                    // 12). For back, the first square is repainted blue and the overlapping one is
                    // pale. For front, the first stays grey and the overlapping one is blue.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(180, 190, 200))) g.FillRectangle(b, 4, 4, 16, 16);
                    if (key == "back") using (SolidBrush b = new SolidBrush(Bl)) g.FillRectangle(b, 4, 4, 16, 16);
                    using (SolidBrush b = new SolidBrush(key == "front" ? Bl : Color.FromArgb(220, 225, 230))) g.FillRectangle(b, 12, 12, 16, 16);
                    break;
                case "template":
                    // A cream sheet with an orange outline and a green plus.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(255, 240, 200))) g.FillRectangle(b, 4, 4, 24, 24);
                    using (Pen p = new Pen(Color.FromArgb(200, 150, 40), 1.5f)) g.DrawRectangle(p, 4, 4, 24, 24);
                    using (Pen p = P(Gr, 2.5f)) { g.DrawLine(p, 16, 9, 16, 23); g.DrawLine(p, 9, 16, 23, 16); }
                    break;
                case "props":
                    using (Pen p = new Pen(Ink, 1.4f))
                        for (int i = 0; i < 4; i++) { g.DrawRectangle(p, 4, 4 + i * 7, 6, 5); g.DrawLine(p, 13, 6.5f + i * 7, 28, 6.5f + i * 7); }
                    break;
                case "help":
                    using (SolidBrush b = new SolidBrush(Bl)) g.FillEllipse(b, 3, 3, 26, 26);
                    // A white question mark on a blue disc.
                    using (Font f = new Font("Arial", 18, FontStyle.Bold, GraphicsUnit.Pixel)) g.DrawString("?", f, Brushes.White, 9, 5);
                    break;
                case "sample":
                    // Draws exactly the evp badge.
                    Paint(g, "evp");
                    break;
                case "wallmat":
                    // Two swatches side by side, solid on the left and hatched on the right, both
                    // outlined with the same dark red pen.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(242, 128, 128))) g.FillRectangle(b, 3, 6, 12, 20);
                    using (HatchBrush h = new HatchBrush(HatchStyle.WideUpwardDiagonal, Color.FromArgb(170, 120, 60), Color.FromArgb(236, 206, 150))) g.FillRectangle(h, 17, 6, 12, 20);
                    using (Pen p = new Pen(Color.FromArgb(110, 30, 30), 1.4f)) { g.DrawRectangle(p, 3, 6, 12, 20); g.DrawRectangle(p, 17, 6, 12, 20); }
                    break;
                case "wallw":
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(242, 128, 128))) g.FillRectangle(b, 4, 10, 24, 12);
                    using (Pen p = new Pen(Color.FromArgb(110, 30, 30), 1.4f)) g.DrawRectangle(p, 4, 10, 24, 12);
                    // Blue arrows above and below the wall point at it from both sides, with heads
                    // at y = 9 and y = 23.
                    using (Pen p = P(Bl, 1.6f)) { g.DrawLine(p, 16, 2, 16, 9); g.DrawLine(p, 16, 23, 16, 30); g.DrawLine(p, 13, 6, 16, 9); g.DrawLine(p, 19, 6, 16, 9); g.DrawLine(p, 13, 26, 16, 23); g.DrawLine(p, 19, 26, 16, 23); }
                    break;
                case "opening":
                    // Wall stubs with green jambs at x = 9 and 23 and nothing drawn between them.
                    using (Pen p = new Pen(Color.Black, 5f)) { g.DrawLine(p, 1, 16, 9, 16); g.DrawLine(p, 23, 16, 31, 16); }
                    using (Pen p = new Pen(Gr, 1.5f)) { g.DrawLine(p, 9, 12, 9, 20); g.DrawLine(p, 23, 12, 23, 20); }
                    break;

                // ---------------- Помещения ----------------
                case "rooms":
                    // Three numbered rooms: the square is split at x = 16, and its left half is
                    // split again at y = 16.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(200, 235, 200))) g.FillRectangle(b, 3, 3, 26, 26);
                    using (Pen p = new Pen(Color.FromArgb(110, 30, 30), 2f)) { g.DrawRectangle(p, 3, 3, 26, 26); g.DrawLine(p, 16, 3, 16, 29); g.DrawLine(p, 3, 16, 16, 16); }
                    using (Font f = new Font("Arial", 7, FontStyle.Bold, GraphicsUnit.Pixel)) { g.DrawString("1", f, Brushes.Black, 7, 6); g.DrawString("2", f, Brushes.Black, 7, 19); g.DrawString("3", f, Brushes.Black, 20, 12); }
                    break;
                case "roomauto":
                    // A semi-transparent green fill inset one unit inside the thick outline, with
                    // a number above a rule and a second label below it.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(150, 80, 200, 80))) g.FillRectangle(b, 5, 5, 22, 22);
                    using (Pen p = new Pen(Color.FromArgb(110, 30, 30), 2.4f)) g.DrawRectangle(p, 4, 4, 24, 24);
                    using (Font f = new Font("Arial", 8, FontStyle.Bold, GraphicsUnit.Pixel)) { g.DrawString("1", f, Brushes.Black, 12, 6); g.DrawLine(Pens.Black, 9, 16, 23, 16); g.DrawString("12,5", f, Brushes.Black, 7, 17); }
                    break;
                case "roompoly":
                    // An L-shaped polygon filled with the same semi-transparent blue as area.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 0, 120, 255))) g.FillPolygon(b, new PointF[] { new PointF(4, 4), new PointF(28, 4), new PointF(28, 16), new PointF(16, 16), new PointF(16, 28), new PointF(4, 28) });
                    using (Pen p = new Pen(Bl, 1.8f)) g.DrawPolygon(p, new PointF[] { new PointF(4, 4), new PointF(28, 4), new PointF(28, 16), new PointF(16, 16), new PointF(16, 28), new PointF(4, 28) });
                    break;
                case "apt":
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(255, 230, 160))) g.FillRectangle(b, 3, 3, 26, 26);
                    // The line at y = 15 splits the plan, and the short line at x = 16 divides the
                    // upper part in two; the text label sits in the lower part.
                    using (Pen p = new Pen(Ink, 1.6f)) { g.DrawRectangle(p, 3, 3, 26, 26); g.DrawLine(p, 3, 15, 29, 15); g.DrawLine(p, 16, 3, 16, 15); }
                    using (Font f = new Font("Arial", 8, FontStyle.Bold, GraphicsUnit.Pixel)) g.DrawString("кв", f, Brushes.Black, 9, 17);
                    break;
                case "floor":
                    // Three stacked bands at y = 4, 12.5 and 21, each 7 tall. The blue fill sits
                    // inside the lowest band.
                    using (Pen p = new Pen(Ink, 1.6f)) for (int i = 0; i < 3; i++) g.DrawRectangle(p, 4, 4 + i * 8.5f, 24, 7);
                    using (SolidBrush b = new SolidBrush(Bl)) g.FillRectangle(b, 5, 21.5f, 23, 6);
                    break;
                case "table":
                    using (SolidBrush b = new SolidBrush(Color.White)) g.FillRectangle(b, 3, 4, 26, 24);
                    // Row lines at y = 10, 16 and 22 and column lines at x = 12 and 21 make a grid
                    // of four rows and three columns.
                    using (Pen p = new Pen(Ink, 1.2f)) { g.DrawRectangle(p, 3, 4, 26, 24); for (int i = 1; i < 4; i++) g.DrawLine(p, 3, 4 + i * 6, 29, 4 + i * 6); g.DrawLine(p, 12, 4, 12, 28); g.DrawLine(p, 21, 4, 21, 28); }
                    // A semi-transparent blue band inset slightly over the first row; coords
                    // writes white text into this band.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 0, 110, 200))) g.FillRectangle(b, 3.6f, 4.6f, 25, 5.4f);
                    break;
                case "report":
                case "explication":
                    Page(g);
                    // report draws blue lines and explication green ones, four of each at y = 13,
                    // 17, 21 and 25. explication also adds two column dividers.
                    using (Pen p = new Pen(key == "report" ? Bl : Gr, 1.4f)) for (int i = 0; i < 4; i++) g.DrawLine(p, 10, 13 + i * 4, 23, 13 + i * 4);
                    if (key == "explication") using (Pen p = new Pen(Ink, 1f)) { g.DrawLine(p, 15, 11, 15, 27); g.DrawLine(p, 19, 11, 19, 27); }
                    break;
                case "plot":
                    // The same four corners are used to fill, to outline, and to place 4-unit
                    // dots, each centred by subtracting 2 from both coordinates.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(70, 255, 200, 0))) g.FillPolygon(b, new PointF[] { new PointF(4, 8), new PointF(26, 4), new PointF(29, 25), new PointF(7, 28) });
                    using (Pen p = new Pen(Color.FromArgb(200, 0, 0), 2f)) g.DrawPolygon(p, new PointF[] { new PointF(4, 8), new PointF(26, 4), new PointF(29, 25), new PointF(7, 28) });
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(200, 0, 0))) foreach (PointF pt in new PointF[] { new PointF(4, 8), new PointF(26, 4), new PointF(29, 25), new PointF(7, 28) }) g.FillEllipse(b, pt.X - 2, pt.Y - 2, 4, 4);
                    break;
                case "coords":
                    Paint(g, "table");
                    // Writes the label in white inside the header band of the table picture.
                    using (Font f = new Font("Arial", 7, FontStyle.Bold, GraphicsUnit.Pixel)) g.DrawString("XY", f, Brushes.White, 5, 4);
                    break;
                case "well":
                    // A white disc, a brown ring, then a smaller brown centre.
                    using (SolidBrush b = new SolidBrush(Color.White)) g.FillEllipse(b, 5, 5, 22, 22);
                    using (Pen p = new Pen(Color.FromArgb(120, 70, 30), 2.5f)) g.DrawEllipse(p, 5, 5, 22, 22);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 70, 30))) g.FillEllipse(b, 12, 12, 8, 8);
                    break;

                // ---------------- 3D ----------------
                case "2d":
                    // Flat outline shapes drawn with one blue pen.
                    using (Pen p = new Pen(Bl, 1.6f)) { g.DrawRectangle(p, 4, 6, 24, 20); g.DrawLine(p, 4, 6, 28, 26); g.DrawEllipse(p, 10, 10, 12, 12); }
                    break;
                case "3d":
                    // A cube whose top, left and right faces are three shades of blue, darkest on
                    // the left. The faces share the edge from (16, 15) to (16, 29).
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(90, 140, 220))) g.FillPolygon(b, new PointF[] { new PointF(16, 3), new PointF(28, 9), new PointF(16, 15), new PointF(4, 9) });
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(40, 90, 170))) g.FillPolygon(b, new PointF[] { new PointF(4, 9), new PointF(16, 15), new PointF(16, 29), new PointF(4, 23) });
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(60, 115, 200))) g.FillPolygon(b, new PointF[] { new PointF(28, 9), new PointF(16, 15), new PointF(16, 29), new PointF(28, 23) });
                    break;
                case "wire":
                    // A hexagonal outline plus three inner edges meeting at (16, 15), using the
                    // same corner points as the 3d cube.
                    using (Pen p = new Pen(Ink, 1.3f)) { g.DrawPolygon(p, new PointF[] { new PointF(16, 3), new PointF(28, 9), new PointF(28, 23), new PointF(16, 29), new PointF(4, 23), new PointF(4, 9) }); g.DrawLine(p, 16, 15, 16, 29); g.DrawLine(p, 4, 9, 16, 15); g.DrawLine(p, 28, 9, 16, 15); }
                    break;
                case "section":
                    Paint(g, "3d");
                    // Overlays a semi-transparent yellow band across the cube, with a red line
                    // along its middle at y = 17.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(160, 240, 200, 60))) g.FillPolygon(b, new PointF[] { new PointF(2, 14), new PointF(30, 14), new PointF(30, 20), new PointF(2, 20) });
                    using (Pen p = new Pen(Rd, 1.5f)) g.DrawLine(p, 1, 17, 31, 17);
                    break;
                case "views":
                    Paint(g, "wire");
                    // The wireframe plus a green stroke from the inner corner down to the right.
                    using (Pen p = P(Gr, 2f)) g.DrawLine(p, 16, 15, 26, 27);
                    break;
                case "fragment":
                    // A dashed frame with short diagonal strokes at two opposite corners.
                    using (Pen p = new Pen(Bl, 1.5f) { DashPattern = new float[] { 2f, 1.5f } }) g.DrawRectangle(p, 6, 6, 20, 20);
                    using (Pen p = P(Ink, 1.6f)) { g.DrawLine(p, 2, 10, 10, 2); g.DrawLine(p, 22, 30, 30, 22); }
                    break;

                // ---------------- Помощь ----------------
                case "showpoint":
                    // A circle and two full-width lines crossing at (16, 16).
                    using (Pen p = P(Rd, 2f)) { g.DrawEllipse(p, 8, 8, 16, 16); g.DrawLine(p, 16, 2, 16, 30); g.DrawLine(p, 2, 16, 30, 16); }
                    break;
                case "findtext":
                    // A smaller letter than in the text case, with a magnifier over its lower
                    // right.
                    using (Font f = new Font("Times New Roman", 18, FontStyle.Bold, GraphicsUnit.Pixel)) using (SolidBrush b = new SolidBrush(Ink)) g.DrawString("A", f, b, 2, 2);
                    using (Pen p = P(Bl, 2.5f)) { g.DrawEllipse(p, 13, 11, 12, 12); g.DrawLine(p, 23, 21, 30, 29); }
                    break;
                case "compare":
                    using (Pen p = new Pen(Ink, 1.3f))
                    {
                        // The left panel holds a red stroke above a blue one; the right panel
                        // holds a blue stroke above a green one.
                        g.DrawRectangle(p, 2, 5, 13, 22);
                        g.DrawRectangle(p, 17, 5, 13, 22);
                    }
                    using (Pen p = P(Rd, 2f)) g.DrawLine(p, 5, 12, 12, 12);
                    using (Pen p = P(Gr, 2f)) g.DrawLine(p, 20, 18, 27, 18);
                    using (Pen p = P(Bl, 2f))
                    {
                        g.DrawLine(p, 5, 21, 12, 21);
                        g.DrawLine(p, 20, 11, 27, 11);
                    }
                    break;
                case "batch":
                    // Sheets are offset by 4 units for i = 0, 1 and 2, and each is filled before
                    // it is outlined, so later sheets cover earlier ones. The green arrow is drawn
                    // last, over the front sheet.
                    for (int i = 0; i < 3; i++)
                    {
                        using (SolidBrush b = new SolidBrush(Color.White)) g.FillRectangle(b, 3 + i * 4, 3 + i * 4, 16, 20);
                        using (Pen p = new Pen(Ink, 1.2f)) g.DrawRectangle(p, 3 + i * 4, 3 + i * 4, 16, 20);
                    }
                    using (Pen p = P(Gr, 2.5f)) { g.DrawLine(p, 18, 24, 29, 24); g.DrawLine(p, 25, 20, 29, 24); g.DrawLine(p, 25, 28, 29, 24); }
                    break;
                case "thumbs":
                    for (int i = 0; i < 4; i++)
                    {
                        // i % 2 picks the column and i / 2 the row, so i = 0 to 3 place 12-unit
                        // tiles at (3, 3), (17, 3), (3, 17) and (17, 17). The fill colour
                        // alternates by column.
                        using (SolidBrush b = new SolidBrush(i % 2 == 0 ? Color.FromArgb(200, 225, 250) : Color.FromArgb(220, 240, 210))) g.FillRectangle(b, 3 + i % 2 * 14, 3 + i / 2 * 14, 12, 12);
                        using (Pen p = new Pen(Ink, 1f)) g.DrawRectangle(p, 3 + i % 2 * 14, 3 + i / 2 * 14, 12, 12);
                    }
                    break;
                case "cmdline":
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(40, 44, 52))) g.FillRectangle(b, 2, 6, 28, 20);
                    // Prompt glyphs in light green on a dark panel.
                    using (Font f = new Font("Consolas", 10, FontStyle.Bold, GraphicsUnit.Pixel)) g.DrawString(">_", f, Brushes.LightGreen, 5, 10);
                    break;
                case "polylen":
                    using (Pen p = P(Ink, 2f)) g.DrawLines(p, new PointF[] { new PointF(3, 24), new PointF(11, 10), new PointF(20, 20), new PointF(29, 6) });
                    // Red dots of radius 2.5 centred on each vertex. The vertex list repeats the
                    // polyline's points, so both lists must change together.
                    using (SolidBrush b = new SolidBrush(Rd)) foreach (PointF pt in new PointF[] { new PointF(3, 24), new PointF(11, 10), new PointF(20, 20), new PointF(29, 6) }) g.FillEllipse(b, pt.X - 2.5f, pt.Y - 2.5f, 5, 5);
                    break;
                case "angle":
                    using (Pen p = P(Ink, 2f)) { g.DrawLine(p, 4, 27, 29, 27); g.DrawLine(p, 4, 27, 22, 6); }
                    // The box (-8, 15, 24, 24) centres the arc on the vertex (4, 27) with radius
                    // 12. It sweeps from -50 to 0 degrees, and the slanted side towards (22, 6)
                    // rises about 49 degrees, so the arc spans the gap between the two sides.
                    using (Pen p = P(Rd, 1.6f)) g.DrawArc(p, -8, 15, 24, 24, -50, 50);
                    break;
                case "object":
                    // A circle with a red radius from its centre (16, 16) to the rim at x = 27,
                    // plus a dot on the centre.
                    using (Pen p = new Pen(Bl, 2f)) g.DrawEllipse(p, 5, 5, 22, 22);
                    using (Pen p = P(Rd, 1.5f)) g.DrawLine(p, 16, 16, 27, 16);
                    using (SolidBrush b = new SolidBrush(Rd)) g.FillEllipse(b, 14, 14, 4, 4);
                    break;
                case "cloud":
                    using (Pen p = new Pen(Rd, 1.8f))
                        for (int i = 0; i < 4; i++) { g.DrawArc(p, 3 + i * 6.5f, 6, 8, 8, 180, 180); g.DrawArc(p, 3 + i * 6.5f, 19, 8, 8, 0, 180); }
                    // Two taller half-ellipses close the left and right sides between the two rows
                    // of bumps.
                    using (Pen p = new Pen(Rd, 1.8f)) { g.DrawArc(p, 0, 10, 7, 13, 90, 180); g.DrawArc(p, 25, 10, 7, 13, -90, 180); }
                    break;
                case "markrect":
                    // A plain red rectangle.
                    using (Pen p = new Pen(Rd, 2f)) g.DrawRectangle(p, 4, 7, 24, 18);
                    break;
                case "marktext":
                    using (Font f = new Font("Arial", 18, FontStyle.Bold, GraphicsUnit.Pixel)) using (SolidBrush b = new SolidBrush(Rd)) g.DrawString("T", f, b, 7, 4);
                    break;
                case "freehand":
                    // A single cubic Bezier whose control points at (10, 2) and (18, 30) pull the
                    // curve up and then down into an S shape.
                    using (Pen p = P(Rd, 2f)) g.DrawBezier(p, 3, 24, 10, 2, 18, 30, 29, 8);
                    break;
                case "move":
                    using (Pen p = P(Bl, 2.2f))
                    {
                        // A cross with a V-shaped arrowhead on each of its four ends.
                        g.DrawLine(p, 16, 3, 16, 29); g.DrawLine(p, 3, 16, 29, 16);
                        g.DrawLines(p, new PointF[] { new PointF(12, 7), new PointF(16, 3), new PointF(20, 7) });
                        g.DrawLines(p, new PointF[] { new PointF(12, 25), new PointF(16, 29), new PointF(20, 25) });
                        g.DrawLines(p, new PointF[] { new PointF(7, 12), new PointF(3, 16), new PointF(7, 20) });
                        g.DrawLines(p, new PointF[] { new PointF(25, 12), new PointF(29, 16), new PointF(25, 20) });
                    }
                    break;
                case "scale":
                    // A small square sharing its lower-left corner (3, 26) with a larger one, and
                    // a blue arrow from the small square's corner towards the upper right.
                    using (Pen p = new Pen(Ink, 1.3f)) { g.DrawRectangle(p, 3, 15, 11, 11); g.DrawRectangle(p, 3, 4, 25, 22); }
                    using (Pen p = P(Bl, 2f))
                    {
                        g.DrawLine(p, 12, 17, 25, 7);
                        g.DrawLines(p, new PointF[] { new PointF(19, 7), new PointF(25, 7), new PointF(25, 13) });
                    }
                    break;
                case "pan":
                    // The palm is filled and then outlined; four finger strokes rise from y = 12
                    // at x = 10, 14, 18 and 22.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(250, 220, 180))) g.FillEllipse(b, 7, 9, 18, 18);
                    using (Pen p = P(Ink, 1.5f))
                    {
                        g.DrawEllipse(p, 7, 9, 18, 18);
                        for (int i = 0; i < 4; i++) g.DrawLine(p, 10 + i * 4, 12, 10 + i * 4, 3);
                    }
                    break;
                case "zoomwin":
                    // The full zoomin picture plus a dashed red frame at the edge of the grid.
                    Paint(g, "zoomin");
                    using (Pen p = new Pen(Rd, 1.2f) { DashPattern = new float[] { 2f, 1f } }) g.DrawRectangle(p, 1, 1, 30, 30);
                    break;
                case "clear":
                    // The same cross as delete with a 3-unit pen, plus a frame around it.
                    using (Pen p = P(Rd, 3f)) { g.DrawLine(p, 8, 8, 24, 24); g.DrawLine(p, 24, 8, 8, 24); }
                    using (Pen p = new Pen(Ink, 1f)) g.DrawRectangle(p, 3, 3, 26, 26);
                    break;
                case "layout":
                    // A white sheet with two inner frames of different sizes.
                    using (SolidBrush b = new SolidBrush(Color.White)) g.FillRectangle(b, 3, 6, 26, 20);
                    using (Pen p = new Pen(Ink, 1.3f))
                    {
                        g.DrawRectangle(p, 3, 6, 26, 20);
                        g.DrawRectangle(p, 6, 9, 14, 12);
                        g.DrawRectangle(p, 21, 18, 6, 6);
                    }
                    break;
            }
        }
    }
}
