/*
 * Prints a list of jobs as a PrintDocument, each job a document layout or an explicit region,
 * scaled into the page margins according to Mode. In the multi-sheet and scale modes one drawing
 * is tiled across several pages. OnPrintPage keeps job and page counters between calls, works out
 * the tile count on the first page of each job, renders that tile through a GdiRenderer clipped to
 * the margins, and then advances. Setup is a modal dialog that edits the printing fields and the
 * orientation before printing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace CadView
{
    /// <summary>
    /// The order matters: Setup casts the combo index to this enum and shows the names with
    /// underscores replaced by spaces. OnPrintPage treats every mode except multi-sheet and scale
    /// as fit to margins.
    /// </summary>
    public enum PrintMode { На_весь_лист, На_всю_страницу, На_части_страницы, На_нескольких_листах, Масштаб, Текущий_вид }

    public class CadPrinter : PrintDocument
    {
        /// <summary>
        /// When Region is set, it replaces the layout extents as the area printed.
        /// </summary>
        public class Job { public CadDoc Doc; public int Layout; public BBox? Region; }
        public readonly List<Job> Jobs = new List<Job>();
        public PrintMode Mode = PrintMode.На_весь_лист;
        public Palette Palette;
        public int Cols = 1, Rows = 1;   // для PrintMode.На_нескольких_листах
        public double ScaleN = 100;      // для PrintMode.Масштаб (1:ScaleN)
        public bool Lw = true;

        /// <summary>
        /// job indexes Jobs and page counts tiles within the current job. pagesInJob is -1 until
        /// the current job's tile count is computed.
        /// </summary>
        int job, page, pagesInJob;

        public CadPrinter() { DocumentName = "CADView"; }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            // Resetting here makes a repeated Print start again from the first job.
            job = 0; page = 0; pagesInJob = -1;
            base.OnBeginPrint(e);
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.PageUnit = GraphicsUnit.Millimeter;
            Job jb = Jobs[job];
            // Margins come in hundredths of an inch, and 0.254 converts them to millimetres. The
            // hard margin is subtracted because drawing coordinates start at the printable corner.
            // For example, MarginBounds.X = 100 and HardMarginX = 25 give pX = 25.4 − 6.35 = 19.05
            // mm.
            float oxMm = e.PageSettings.HardMarginX * 0.254f, oyMm = e.PageSettings.HardMarginY * 0.254f;
            Rectangle m = e.MarginBounds;
            float pX = m.X * 0.254f - oxMm, pY = m.Y * 0.254f - oyMm, pW = m.Width * 0.254f, pH = m.Height * 0.254f;

            BBox bb = jb.Region ?? jb.Doc.Extents(jb.Layout);
            // An empty layout gets a unit box, so the scale stays finite.
            if (!bb.Valid) bb = new BBox { MinX = 0, MinY = 0, MaxX = 1, MaxY = 1, Valid = true };
            // The 1e-9 floor avoids dividing by zero for a drawing with no width or no height,
            // such as a single horizontal line.
            double cw = Math.Max(bb.Width, 1e-9), ch = Math.Max(bb.Height, 1e-9);

            int cols = 1, rows = 1; double s;
            if (Mode == PrintMode.На_нескольких_листах)
            {
                cols = Math.Max(1, Cols); rows = Math.Max(1, Rows);
                // Fits the whole drawing into the cols×rows area. For example, cw=1000, ch=500,
                // pW=190, pH=277 and 2×1 sheets give s = min(0.38, 0.554) = 0.38.
                s = Math.Min(cols * pW / cw, rows * pH / ch);
            }
            else if (Mode == PrintMode.Масштаб)
            {
                // s is paper millimetres per drawing unit, so ScaleN=100 with cw=42000 gives 420
                // mm, and 420/190 ≈ 2.21 rounds up to 3 columns. The −1e-6 keeps a width that is
                // exactly 2.0 pages from becoming 3 through rounding noise.
                s = 1.0 / Math.Max(ScaleN, 1e-9);
                cols = Math.Max(1, (int)Math.Ceiling(cw * s / pW - 1e-6));
                rows = Math.Max(1, (int)Math.Ceiling(ch * s / pH - 1e-6));
            }
            else s = Math.Min(pW / cw, pH / ch);

            // Computed only on a job's first tile, after a reset to -1, so every tile of that job
            // uses the same count.
            if (pagesInJob < 0) pagesInJob = cols * rows;
            // Tiles go row by row. With cols=3, page 4 is column 1 of row 1.
            int col = page % cols, row = page / cols;

            double totW = cols * pW, totH = rows * pH;
            if (cols * rows == 1) { totW = pW; totH = pH; }     // одиночный лист — без расширения
            GraphicsState st = g.Save();
            g.SetClip(new RectangleF(pX, pY, pW, pH));
            // The drawing centre is placed at the centre of the whole tiled area, shifted left by
            // col·pW and up by row·pH, so each page shows its own tile.
            var R = new GdiRenderer(g, s, bb.Center.X, bb.Center.Y, totW / 2 - col * pW + pX, totH / 2 - row * pH + pY,
                new RectangleF(pX, pY, pW, pH)) { LwPerMm = 1, MinPen = 0.1f, ShowLw = Lw };
            var opt = new RenderOptions { Bg = Color.White,
                Mono = Palette == Palette.Чёрно_белая, Gray = Palette == Palette.Оттенки_серого, ShowLw = Lw };
            jb.Doc.RenderLayout(R, jb.Layout, opt);
            R.Dispose();
            // Restoring removes the clip and any state the renderer changed before the caption is
            // drawn.
            g.Restore(st);
            // A caption is added only to jobs split over several sheets, 4 mm above the bottom of
            // the margins.
            if (cols * rows > 1)
                using (var f = new Font("Arial", 2.5f, GraphicsUnit.Millimeter))
                    g.DrawString(jb.Doc.Title + " — лист " + (page + 1) + "/" + (cols * rows) + " (ряд " + (row + 1) + ", колонка " + (col + 1) + ")",
                        f, Brushes.Gray, pX + 1, pY + pH - 4);

            page++;
            // After the last tile, the counters move to the next job's first tile.
            if (page >= pagesInJob) { job++; page = 0; pagesInJob = -1; }
            e.HasMorePages = job < Jobs.Count;
            // Counters are reset at the end as well, so the document is ready for the next print.
            if (!e.HasMorePages) { job = 0; page = 0; }
        }

        /// <summary>Диалог параметров печати (режим, масштаб, листов, палитра, веса).</summary>
        public static bool Setup(IWin32Window owner, CadPrinter p)
        {
            using (Form f = FormUtil.Dialog("Параметры печати", 400, 300))
            {
                var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 170, Top = 12, Width = 200 };
                mode.Items.AddRange(Enum.GetNames(typeof(PrintMode)).Select(x => x.Replace('_', ' ')).ToArray());
                mode.SelectedIndex = (int)p.Mode;
                FormUtil.L(f, "Режим:", 12, 12, 150);
                // Value is set after the limits, so ScaleN must lie within 1..100000 here, just as
                // Cols and Rows must lie within 1..20 below.
                var ns = new NumericUpDown { Left = 170, Top = 46, Width = 100, Minimum = 1, Maximum = 100000, Value = (decimal)p.ScaleN };
                FormUtil.L(f, "Масштаб 1:", 12, 46, 150);
                var cols = new NumericUpDown { Left = 170, Top = 80, Width = 60, Minimum = 1, Maximum = 20, Value = p.Cols };
                var rows = new NumericUpDown { Left = 260, Top = 80, Width = 60, Minimum = 1, Maximum = 20, Value = p.Rows };
                FormUtil.L(f, "Листов (кол. × ряд.):", 12, 80, 150);
                FormUtil.L(f, "×", 238, 80, 20);
                var pal = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 170, Top = 114, Width = 200 };
                pal.Items.AddRange(new object[] { "Цветная", "Чёрно-белая", "Оттенки серого" });
                // Palette is mapped by index, so its enum order must match these three labels.
                pal.SelectedIndex = (int)p.Palette;
                FormUtil.L(f, "Палитра:", 12, 114, 150);
                var lw = new CheckBox { Text = "Печатать веса линий", Left = 12, Top = 148, Width = 250, Checked = p.Lw };
                // The orientation is kept in DefaultPageSettings and applies to every page
                // printed.
                var land = new CheckBox { Text = "Альбомная ориентация", Left = 12, Top = 174, Width = 250, Checked = p.DefaultPageSettings.Landscape };
                f.Controls.AddRange(new Control[] { mode, ns, cols, rows, pal, lw, land });
                FormUtil.OkCancel(f, 222, "OK");
                // Cancelling leaves every field of p unchanged.
                if (f.ShowDialog(owner) != DialogResult.OK) return false;
                p.Mode = (PrintMode)mode.SelectedIndex; p.ScaleN = (double)ns.Value;
                p.Cols = (int)cols.Value; p.Rows = (int)rows.Value; p.Palette = (Palette)pal.SelectedIndex;
                p.Lw = lw.Checked; p.DefaultPageSettings.Landscape = land.Checked;
                return true;
            }
        }
    }
}
