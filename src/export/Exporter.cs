/*
 * Saves one layout, or with the AllLayouts option every layout of a PDF, in the format chosen by
 * the target extension. Vector formats run Fit to map world coordinates onto a sheet in
 * millimetres, then pass a format-specific renderer to CadDoc.RenderLayout. Raster and EMF output
 * instead go through Draw, which fits the extents into a pixel size derived by RasterSize. G-code
 * collects geometry with a CollectRenderer and turns each collected path into a tool contour.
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
    /// <summary>Сохранение и экспорт листа: PDF, DXF R12, SVG, растр, EMF, PLT, G-код.</summary>
    public static class Exporter
    {
        /// <summary>
        /// Entries are label|pattern pairs in save-dialog order; ExtOf maps a filter index back to
        /// the extension, so ExtOf(0) is ".pdf".
        /// </summary>
        public static readonly string[] Formats =
        {
            "PDF|*.pdf", "DXF R12|*.dxf", "SVG|*.svg", "PNG|*.png", "JPG|*.jpg", "BMP|*.bmp",
            "TIFF|*.tif", "GIF|*.gif", "EMF|*.emf", "PLT|*.plt", "G-код|*.nc"
        };

        public static string FilterAll { get { return string.Join("|", Formats); } }

        public static string ExtOf(int i) { return Formats[i].Split('|')[1].TrimStart('*'); }

        public static void Save(CadDoc doc, int layout, string path, ExportOptions o)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".pdf": SavePdf(doc, layout, path, o); break;
                case ".dxf": new DxfOut(doc).Save(path, layout); break;
                case ".svg": SaveSvg(doc, layout, path, o); break;
                case ".png": case ".jpg": case ".jpeg": case ".bmp": case ".tif": case ".tiff": case ".gif": SaveRaster(doc, layout, path, o); break;
                case ".emf": SaveEmf(doc, layout, path, o); break;
                case ".plt": SavePlt(doc, layout, path, o); break;
                case ".nc": SaveGcode(doc, layout, path, o); break;
                default: throw new NotSupportedException("Формат «" + ext + "» не поддерживается для сохранения.");
            }
        }

        /// <summary>Лист в мм (w × h) и перевод мира в мм листа: x·k + ox, y·k + oy. PageW = 0 — лист по чертежу.</summary>
        static void Fit(BBox b, ExportOptions o, out double w, out double h, out double k, out double ox, out double oy)
        {
            // An empty drawing is treated as a 1×1 box at the origin, so the scale and centre stay
            // finite.
            if (!b.Valid) b = new BBox { MinX = 0, MinY = 0, MaxX = 1, MaxY = 1, Valid = true };
            double bw = Math.Max(b.Width, 1e-9), bh = Math.Max(b.Height, 1e-9);
            if (o.PageW > 0 && o.PageH > 0)
            {
                w = o.Landscape ? Math.Max(o.PageW, o.PageH) : Math.Min(o.PageW, o.PageH);
                h = o.Landscape ? Math.Min(o.PageW, o.PageH) : Math.Max(o.PageW, o.PageH);
                // With a page size, the page is oriented by the Landscape flag, for example
                // 210×297 landscape gives w=297, h=210. Without a 1:N scale, the drawing is fitted
                // inside the margins: a 100×50 box with a 10 mm margin gets k = min(277/100,
                // 190/50) = 2.77.
                k = o.Scale1to > 0 ? 1 / o.Scale1to : Math.Min((w - 2 * o.Margin) / bw, (h - 2 * o.Margin) / bh);
            }
            else
            {
                // Without a page, the sheet grows to the drawing at 1:1, or 1:N when set, plus the
                // margin on each side.
                k = o.Scale1to > 0 ? 1 / o.Scale1to : 1;
                w = bw * k + 2 * o.Margin; h = bh * k + 2 * o.Margin;
            }
            // The offsets put the centre of the extents at the centre of the sheet.
            ox = w / 2 - b.Center.X * k; oy = h / 2 - b.Center.Y * k;
        }

        /// <summary>Фон листа, если он не белый (в координатах мира).</summary>
        static void Background(Renderer r, RenderOptions ro, double w, double h, double k, double ox, double oy)
        {
            if (ro.Bg.ToArgb() == Color.White.ToArgb()) return;
            // Sheet corners are mapped back to world coordinates with the inverse of x·k + ox,
            // because renderers take world geometry.
            Func<double, double, Pt> p = (x, y) => new Pt((x - ox) / k, (y - oy) / k);
            r.Fill(new List<List<Pt>> { new List<Pt> { p(0, 0), p(w, 0), p(w, h), p(0, h) } }, ro.Bg);
        }

        static void SavePdf(CadDoc doc, int layout, string path, ExportOptions o)
        {
            var pdf = new PdfWriter();
            var ro = o.Render();
            // Each layout gets its own page, fitted to that layout's own extents.
            foreach (int li in o.AllLayouts ? Enumerable.Range(0, doc.Layouts.Count) : new[] { layout })
            {
                Fit(doc.Extents(li), o, out double w, out double h, out double k, out double ox, out double oy);
                var r = new PdfRenderer(pdf.AddPage(w, h), k, ox, oy, h) { UseLw = o.UseLineWeights };
                Background(r, ro, w, h, k, ox, oy);
                doc.RenderLayout(r, li, ro);
            }
            pdf.Save(path);
        }

        static void SaveSvg(CadDoc doc, int layout, string path, ExportOptions o)
        {
            Fit(doc.Extents(layout), o, out double w, out double h, out double k, out double ox, out double oy);
            var r = new SvgRenderer(k, ox, oy, h) { UseLw = o.UseLineWeights };
            var ro = o.Render();
            Background(r, ro, w, h, k, ox, oy);
            doc.RenderLayout(r, layout, ro);
            string ws = w.ToString("0.###", CultureInfo.InvariantCulture), hs = h.ToString("0.###", CultureInfo.InvariantCulture);
            // Width and height carry mm units while the viewBox uses the same numbers, so one user
            // unit is one millimetre. The file is written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"" + ws + "mm\" height=\"" + hs +
                "mm\" viewBox=\"0 0 " + ws + " " + hs + "\">\n" + r.Body + "</svg>\n", new UTF8Encoding(false));
        }

        static void SavePlt(CadDoc doc, int layout, string path, ExportOptions o)
        {
            Fit(doc.Extents(layout), o, out double w, out double h, out double k, out double ox, out double oy);
            // PixelSize is 0.08 mm on the sheet expressed in world units, since k converts world
            // units to millimetres.
            var r = new HpglRenderer(k, ox, oy) { PixelSize = 0.08 / k };
            doc.RenderLayout(r, layout, o.Render());
            // The file starts with IN; and ends by lifting the pen and selecting pen 0.
            File.WriteAllText(path, "IN;\n" + r.Body + "PU;SP0;\n", Encoding.ASCII);
        }

        /// <summary>G-код: каждая полилиния и каждое кольцо заливки — контур; мм, абсолютные координаты × GScale.</summary>
        static void SaveGcode(CadDoc doc, int layout, string path, ExportOptions o)
        {
            // The collection tolerance is 1/4000 of the drawing diagonal, so it scales with the
            // drawing.
            var r = new CollectRenderer { TextAsOutlines = o.GText, PixelSize = doc.Diag / 4000 };
            doc.RenderLayout(r, layout, o.Render());
            var contours = new List<List<Pt>>();
            foreach (var it in r.Items)
            {
                // Closed polylines with more than two points get their first point repeated to
                // close the contour; fill rings are always closed this way, and rings of two
                // points or fewer are skipped.
                if (it.Pts != null && it.Pts.Count > 0) contours.Add(it.Closed && it.Pts.Count > 2 ? it.Pts.Concat(new[] { it.Pts[0] }).ToList() : it.Pts);
                if (it.Rings != null) contours.AddRange(it.Rings.Where(x => x.Count > 2).Select(x => x.Concat(new[] { x[0] }).ToList()));
            }
            var inv = CultureInfo.InvariantCulture;
            Func<double, string> f = v => v.ToString("0.###", inv);
            Func<Pt, string> xy = p => "X" + f(p.X * o.GScale) + " Y" + f(p.Y * o.GScale);
            // G21 sets millimetres and G90 absolute coordinates for the whole program.
            var sb = new StringBuilder("G21\nG90\n");
            foreach (var c in contours)
            {
                // For one milling contour the sequence is: rise to SafeZ, rapid to the start,
                // plunge to CutZ at PlungeFeed, cut through the points, rise again. Laser and
                // plasma instead switch on with M3, plasma also dwells for PierceDelay, and M5
                // switches off.
                if (o.Machine == GcodeMachine.Фрезерный_станок) sb.Append("G0 Z").Append(f(o.SafeZ)).Append('\n');
                sb.Append("G0 ").Append(xy(c[0])).Append('\n');
                switch (o.Machine)
                {
                    case GcodeMachine.Фрезерный_станок: sb.Append("G1 Z").Append(f(o.CutZ)).Append(" F").Append(f(o.PlungeFeed)).Append('\n'); break;
                    case GcodeMachine.Лазер: sb.Append("M3 S").Append(f(o.PowerS)).Append('\n'); break;
                    case GcodeMachine.Плазма: sb.Append("M3\nG4 P").Append(f(o.PierceDelay)).Append('\n'); break;
                }
                // The feed rate is emitted only on the first cutting move of each contour;
                // following G1 lines reuse it.
                for (int i = 1; i < c.Count; i++) sb.Append("G1 ").Append(xy(c[i])).Append(i == 1 ? " F" + f(o.Feed) : "").Append('\n');
                sb.Append(o.Machine == GcodeMachine.Фрезерный_станок ? "G0 Z" + f(o.SafeZ) : "M5").Append('\n');
            }
            sb.Append("M30\n");
            File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
        }

        /// <summary>Растр шириной RasterWidth, высота — по пропорциям чертежа.</summary>
        public static void SaveRaster(CadDoc doc, int layout, string path, ExportOptions o)
        {
            var sz = RasterSize(doc, layout, o);
            ImageFormat f;
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": f = ImageFormat.Jpeg; break;
                case ".bmp": f = ImageFormat.Bmp; break;
                case ".tif": case ".tiff": f = ImageFormat.Tiff; break;
                case ".gif": f = ImageFormat.Gif; break;
                default: f = ImageFormat.Png; break;
            }
            using (var bmp = RenderBitmap(doc, layout, sz.Width, sz.Height, o)) bmp.Save(path, f);
        }

        // ширина RasterWidth, высота по пропорциям чертежа
        static Size RasterSize(CadDoc doc, int layout, ExportOptions o)
        {
            var b = doc.Extents(layout);
            int w = Math.Max(1, o.RasterWidth);
            // The width is at least 1 and the height follows the drawing's aspect ratio, clamped
            // to 1..20000; a width of 2000 on a 100×50 drawing gives 1000. An empty drawing gets a
            // square image.
            return new Size(w, b.Valid && b.Width > 0 ? (int)Math.Max(1, Math.Min(20000, Math.Round(w * b.Height / b.Width))) : w);
        }

        /// <summary>Лист (или область region) вписанным и по центру в картинку w × h на фоне параметров.</summary>
        public static Bitmap RenderBitmap(CadDoc doc, int layout, int w, int h, ExportOptions o, BBox? region = null)
        {
            // Each dimension is at least 1 pixel, so a zero size still yields a bitmap.
            var bmp = new Bitmap(Math.Max(1, w), Math.Max(1, h));
            using (var g = Graphics.FromImage(bmp)) Draw(g, doc, layout, bmp.Width, bmp.Height, o, region);
            return bmp;
        }

        static void Draw(Graphics g, CadDoc doc, int layout, int w, int h, ExportOptions o, BBox? region = null)
        {
            var ro = o.Render();
            g.Clear(ro.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            var b = region ?? doc.Extents(layout);
            // Without valid extents, the image stays filled with the background colour only.
            if (!b.Valid) return;
            // The smaller axis ratio fits the whole box, and 0.98 leaves about 1% on each side; a
            // 1000×500 image of a 100×100 box gives s = min(10, 5) × 0.98 = 4.9.
            double s = Math.Min(w / Math.Max(b.Width, 1e-9), h / Math.Max(b.Height, 1e-9)) * 0.98;
            var r = new GdiRenderer(g, s, b.Center.X, b.Center.Y, w / 2.0, h / 2.0, new RectangleF(0, 0, w, h)) { ShowLw = ro.ShowLw, Background = ro.Bg };
            doc.RenderLayout(r, layout, ro);
            r.Dispose();
        }

        /// <summary>EMF (вектор GDI+): работает только в Windows — libgdiplus метафайлы не записывает.</summary>
        public static void SaveEmf(CadDoc doc, int layout, string path, ExportOptions o)
        {
            var sz = RasterSize(doc, layout, o);
            using (var screen = new Bitmap(1, 1))
            using (var sg = Graphics.FromImage(screen))
            {
                // The metafile takes its reference resolution from a screen-compatible device
                // context borrowed from a 1×1 bitmap. The context must be released in finally
                // before the Graphics is disposed.
                IntPtr hdc = sg.GetHdc();
                try
                {
                    // EmfPlusDual writes both EMF+ and plain EMF records. The frame is in pixels
                    // of the raster size, and the metafile is written when it is disposed.
                    using (var mf = new Metafile(path, hdc, new RectangleF(0, 0, sz.Width, sz.Height), MetafileFrameUnit.Pixel, EmfType.EmfPlusDual))
                    using (var g = Graphics.FromImage(mf)) Draw(g, doc, layout, sz.Width, sz.Height, o);
                }
                finally { sg.ReleaseHdc(hdc); }
            }
        }
    }
}
