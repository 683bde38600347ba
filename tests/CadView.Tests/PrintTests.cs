/*
 * Checks CadPrinter page counts and content by printing into a PreviewPrintController, which turns
 * every page into an image instead of sending it out. Jobs name a document and a layout, and Mode
 * together with Cols/Rows, ScaleN or a job's Region decides how the drawing is spread over sheets.
 * Test documents are either the bracket sample or a single line from Strip.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using Xunit;

namespace CadView.Tests
{
    /// <summary>Печать через CadPrinter в просмотр (PreviewPrintController); нужен принтер CUPS (.ci/run ставит PDF).</summary>
    public class PrintTests
    {
        /// <summary>
        /// The controller must be attached before Print, and the previews are collected afterwards,
        /// one per printed page.
        /// </summary>
        static PreviewPageInfo[] Print(CadPrinter p)
        {
            var c = new PreviewPrintController();
            p.PrintController = c;
            p.Print();
            return c.GetPreviewPageInfo();
        }

        /// <summary>
        /// A document with one line from (0,0) to (w,h), so its extents are exactly w × h.
        /// </summary>
        static CadDoc Strip(double w, double h)
        {
            var d = new CadDoc();
            d.Layouts[0].Entities.Add(new LineE { P1 = new Pt(0, 0), P2 = new Pt(w, h) });
            d.Prepare();
            return d;
        }

        [Fact]
        public void FitSheetAndTiles()
        {
            var p = new CadPrinter();
            p.Jobs.Add(new CadPrinter.Job { Doc = Samples.Bracket(), Layout = 0 });
            Assert.Single(Print(p));
            p.Mode = PrintMode.На_нескольких_листах; p.Cols = 3; p.Rows = 2;
            // Tile mode with 3 columns and 2 rows prints 3 × 2 = 6 sheets.
            Assert.Equal(6, Print(p).Length);
        }

        [Fact]
        public void ScaleNeedsAsManySheetsAsTheDrawing()
        {
            var p = new CadPrinter { Mode = PrintMode.Масштаб, ScaleN = 1 };
            p.Jobs.Add(new CadPrinter.Job { Doc = Strip(1000, 100), Layout = 0 });
            var s = p.DefaultPageSettings;
            // PaperSize and Margins are in hundredths of an inch, and × 0.254 converts them to
            // millimetres. For a printable area of 190 × 277 mm, the 1000 × 100 mm strip at 1:1
            // needs 6 × 1 = 6 sheets.
            double w = (s.PaperSize.Width - s.Margins.Left - s.Margins.Right) * 0.254, h = (s.PaperSize.Height - s.Margins.Top - s.Margins.Bottom) * 0.254;   // книжная
            Assert.Equal((int)Math.Ceiling(1000 / w) * (int)Math.Ceiling(100 / h), Print(p).Length);
            p.ScaleN = 100;
            // At 1:100 the strip shrinks to 10 × 1 mm and fits on one sheet.
            Assert.Single(Print(p));
        }

        [Fact]
        public void TwoJobsPrintThePagesOfBoth()
        {
            var p = new CadPrinter { Mode = PrintMode.На_нескольких_листах, Cols = 2, Rows = 1 };
            p.Jobs.Add(new CadPrinter.Job { Doc = Samples.Bracket(), Layout = 0 });
            p.Jobs.Add(new CadPrinter.Job { Doc = Samples.Bracket(), Layout = 1 });
            // Each job is split into 2 × 1 tiles, so two jobs give four pages.
            Assert.Equal(4, Print(p).Length);
        }

        [Fact]
        public void CurrentViewPrintsTheRegion()
        {
            var d = Strip(10, 0);                                                        // два штриха с промежутком
            d.Layouts[0].Entities.Add(new LineE { P1 = new Pt(90, 0), P2 = new Pt(100, 0) });
            d.Prepare();
            var p = new CadPrinter { Mode = PrintMode.Текущий_вид };
            p.Jobs.Add(new CadPrinter.Job { Doc = d, Layout = 0 });
            // Fitting the whole 0..100 drawing leaves the middle of the page in the gap between
            // the strokes, so nothing is drawn there.
            Assert.False(InkMidColumn(Print(p).Single()));
            p.Jobs[0].Region = new BBox { MinX = 0, MinY = -1, MaxX = 10, MaxY = 1, Valid = true };   // вид на первый штрих
            // With the region set to the first stroke, that stroke fills the width and crosses the
            // middle column.
            Assert.True(InkMidColumn(Print(p).Single()));
        }

        // есть ли нарисованное в средней колонке страницы просмотра
        static bool InkMidColumn(PreviewPageInfo pg)
        {
            // A pixel counts as ink when it is not transparent and R + G + B is below 600 out of
            // 765, which excludes near-white paper.
            using (var b = new Bitmap(pg.Image))
                return Enumerable.Range(0, b.Height).Select(y => b.GetPixel(b.Width / 2, y)).Any(c => c.A > 0 && c.R + c.G + c.B < 600);
        }
    }
}
