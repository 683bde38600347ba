/*
 * Checks opening of bitmaps and plotter files through Importers.Open. A PNG is drawn with GDI+,
 * then read back as a raster document holding a single image entity. A PLT is written by
 * Exporter.Save from the sample bracket and read back. A hand-written HPGL string tests relative
 * moves, pen selection and unknown commands.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace CadView.Tests
{
    /// <summary>Открытие растровых изображений и PLT/HPGL.</summary>
    public class RasterPltTests
    {
        [Fact]
        public void PngOpensAsARasterDocumentWithOneImage()
        {
            string f = Path.Combine(Util.Dir(), "pic.png");
            using (var b = new Bitmap(120, 80)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Teal); b.Save(f); }
            var d = Importers.Open(f);
            // Pixels are read at the GetPixel assert only after deletion, so the loaded image must
            // not depend on the file still existing.
            File.Delete(f);                                   // файл не занят
            Assert.True(d.IsRaster);
            var im = (ImageE)d.Layouts[0].Entities.Single();
            Assert.Equal(new Pt(120, 80), im.Size);
            Assert.Equal(Color.Teal.ToArgb(), im.Bmp.GetPixel(5, 5).ToArgb());
            var e = d.Extents(0);
            // Extents equal the pixel size, so one pixel maps to one drawing unit.
            Assert.Equal(120, e.Width, 6); Assert.Equal(80, e.Height, 6);
        }

        [Fact]
        public void ExportedPltOpensOnPenLayersInsideThePage()
        {
            string f = Path.Combine(Util.Dir(), "b.plt");
            Exporter.Save(Samples.Bracket(), 0, f, new ExportOptions { PageW = 297, PageH = 210 });
            var d = Importers.Open(f);
            var ents = d.Layouts[0].Entities;
            Assert.Contains(ents, x => x is LwPolyE);
            Assert.All(ents, x => Assert.StartsWith("Перо ", x.Layer));
            // Alpha is masked off because TrueColor holds only 24-bit RGB: 0,160,0 gives 0x00A000.
            Assert.Equal(Color.FromArgb(0, 160, 0).ToArgb() & 0xFFFFFF, d.Layers["Перо 3"].TrueColor);   // зелёные размеры
            var e = d.Extents(0);
            // The page is 297×210. A height above 190 shows the drawing was fitted to fill most of
            // the page, not merely clipped inside it.
            Assert.True(e.MinX >= 0 && e.MinY >= 0 && e.MaxX <= 297 && e.MaxY <= 210 && e.Height > 190);
        }

        [Fact]
        public void RelativeMovesAndUnknownInstructionsInHpgl()
        {
            string f = Path.Combine(Util.Dir(), "r.hpgl");
            // Coordinates are in plotter units, 40 per drawing unit (400 → 10). PR steps from
            // 400,400 by +400,0 to 800,400 (20;10), then by 0,+400 to 800,800 (20;20). LT1 and
            // XX9,9 must add nothing, and the newline between PU and PA must act as a separator.
            File.WriteAllText(f, "IN;SP2;PU400,400;PD;PR400,0,0,400;LT1;PU\nPA0,0;PD800,0;XX9,9;PU;");
            var d = Importers.Open(f);
            var pl = (LwPolyE)d.Layouts[0].Entities[0];
            Assert.Equal(new[] { new Pt(10, 10), new Pt(20, 10), new Pt(20, 20) }, pl.V.Select(v => v.P));
            var ln = (LineE)d.Layouts[0].Entities[1];
            Assert.Equal(new Pt(20, 0), ln.P2);
            Assert.Equal("Перо 2", ln.Layer);
            Assert.Equal(2, d.Layouts[0].Entities.Count);
        }
    }
}
