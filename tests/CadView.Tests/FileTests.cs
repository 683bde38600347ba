/*
 * Exercises the file side of the viewer: importing text DXF (including UTF-8 with a byte-order
 * mark and binary DXF) and PDF, refusing unknown extensions, exporting to PDF, SVG, PNG/JPEG, PLT
 * and the refused DXF, batch conversion through BatchForm, and the command-line modes run via
 * Util.Cli. Inputs are written into a directory from Util.Dir, and DXF text is built by Util.Dxf
 * from alternating group codes and values. Most tests then reopen the output with Importers.Open
 * and check what survived the round trip. Private members of forms and writers are reached through
 * Util.Field and Util.Call.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace CadView.Tests
{
    /// <summary>Открытие, экспорт, групповая обработка и режимы командной строки (за демо-блокировкой).</summary>
    public class FileTests
    {
        /// <summary>
        /// Writes plate.dxf into dir and returns its path. It holds two layers (Контур with color
        /// 1, Текст with color 5) and a block МЕТКА whose flag 70 = 2 marks attribute definitions;
        /// the block holds a circle and the attribute definition НОМЕР. In the model are two lines
        /// tracing an L from (0,0) via (100,0) to (100,50), an insert of МЕТКА at (50,25) carrying
        /// attribute value П-7, and the text ПЛИТА, giving four model-space entities in total.
        /// </summary>
        static string SampleDxf(string dir)
        {
            // Pairs follow DXF group codes: 0 is the entity or section type, 2 a name, 8 the
            // layer, 10/20/30 and 11/21/31 points, 40 a height or radius, 62 a color, and 66 = 1
            // says attributes follow up to SEQEND.
            return Util.Dxf(Path.Combine(dir, "plate.dxf"),
                0, "SECTION", 2, "HEADER", 9, "$ACADVER", 1, "AC1009", 0, "ENDSEC",
                0, "SECTION", 2, "TABLES", 0, "TABLE", 2, "LAYER",
                0, "LAYER", 2, "Контур", 70, 0, 62, 1, 6, "CONTINUOUS",
                0, "LAYER", 2, "Текст", 70, 0, 62, 5, 6, "CONTINUOUS", 0, "ENDTAB", 0, "ENDSEC",
                0, "SECTION", 2, "BLOCKS", 0, "BLOCK", 8, "0", 2, "МЕТКА", 70, 2, 10, 0, 20, 0, 30, 0,
                0, "CIRCLE", 8, "0", 10, 0, 20, 0, 30, 0, 40, 5,
                0, "ATTDEF", 8, "0", 10, 6, 20, 0, 30, 0, 40, 2.5, 1, "", 2, "НОМЕР", 3, "Номер", 70, 0,
                0, "ENDBLK", 8, "0", 0, "ENDSEC",
                0, "SECTION", 2, "ENTITIES",
                0, "LINE", 8, "Контур", 10, 0, 20, 0, 30, 0, 11, 100, 21, 0, 31, 0,
                0, "LINE", 8, "Контур", 10, 100, 20, 0, 30, 0, 11, 100, 21, 50, 31, 0,
                0, "INSERT", 8, "Контур", 66, 1, 2, "МЕТКА", 10, 50, 20, 25, 30, 0,
                0, "ATTRIB", 8, "Контур", 10, 56, 20, 25, 30, 0, 40, 2.5, 1, "П-7", 2, "НОМЕР", 70, 0,
                0, "SEQEND", 8, "Контур",
                0, "TEXT", 8, "Текст", 10, 10, 20, 40, 30, 0, 40, 5, 1, "ПЛИТА",
                0, "ENDSEC", 0, "EOF");
        }

        [Fact]
        public void OpensDxfWithLayersBlockAttributeAndText()
        {
            string f = SampleDxf(Util.Dir());
            Assert.True(Importers.Supported(f));
            var d = Importers.Open(f);
            Assert.Equal(f, d.FileName);
            Assert.Equal(5, d.Layers["Текст"].Color);
            var ents = d.Layouts[0].Entities;
            var ins = ents.OfType<InsertE>().Single();
            Assert.Equal("МЕТКА", ins.Name);
            Assert.Equal("П-7", ins.Attribs.Single().Value);
            // Instances of AttribE are excluded, so only the standalone TEXT entity can match
            // Single.
            Assert.Equal("ПЛИТА", ents.OfType<TextE>().Single(t => !(t is AttribE)).Value);
            var e = d.Extents(0);
            // The extents come from the two lines alone. The circle (radius 5 around 50,25) and
            // the text at (10,40) both lie inside 0..100 × 0..50.
            Assert.Equal(0, e.MinX, 1); Assert.Equal(100, e.MaxX, 1);
            Assert.Equal(0, e.MinY, 1); Assert.Equal(50, e.MaxY, 1);

            string bom = Path.Combine(Path.GetDirectoryName(f), "bom.dxf");      // UTF-8 с меткой порядка байтов
            // The file is read back as code page 1251 so the Cyrillic names decode correctly, then
            // rewritten as UTF-8 with a BOM. The importer has to detect that mark, or the layer
            // name Текст would not match.
            File.WriteAllText(bom, File.ReadAllText(f, Encoding.GetEncoding(1251)), new UTF8Encoding(true));
            var b = Importers.Open(bom);
            Assert.Equal("AC1009", b.Version);
            Assert.Equal(5, b.Layers["Текст"].Color);

            var bin = new MemoryStream();                   // двоичный DXF 2007: строки в UTF-8
            // The binary sentinel is 22 bytes: 18 characters of text, then CR, LF, 0x1A and a
            // terminating zero.
            bin.Write(Encoding.ASCII.GetBytes("AutoCAD Binary DXF\r\n\x1a\0"), 0, 22);
            foreach (var (code, val) in new[] { (0, "SECTION"), (2, "HEADER"), (9, "$ACADVER"), (1, "AC1021"), (0, "ENDSEC"),
                (0, "SECTION"), (2, "ENTITIES"), (0, "TEXT"), (8, "Текст"), (1, "ПЛИТА"), (0, "ENDSEC"), (0, "EOF") })
            {
                // Each group code is written as a two-byte short from BitConverter, followed by
                // its value as a zero-terminated UTF-8 string.
                bin.Write(BitConverter.GetBytes((short)code), 0, 2);
                var v = Encoding.UTF8.GetBytes(val + "\0"); bin.Write(v, 0, v.Length);
            }
            // The binary content overwrites bom.dxf under the same .dxf extension, so the reader
            // must tell binary from text by the content itself.
            File.WriteAllBytes(bom, bin.ToArray());
            var bt = (TextE)Importers.Open(bom).Layouts[0].Entities.Single();
            Assert.Equal("ПЛИТА", bt.Value); Assert.Equal("Текст", bt.Layer);
        }

        [Fact]
        public void NegativeZInsertAndTextAreMirroredAboutTheYAxis()
        {
            // All three entities carry the extrusion direction (0,0,-1) in codes 210/220/230. The
            // insert sits at (100,0) and the text at (100,-40), both rotated 30°, and the
            // LWPOLYLINE has elevation 5 in code 38.
            string f = Util.Dxf(Path.Combine(Util.Dir(), "negz.dxf"),
                0, "SECTION", 2, "BLOCKS", 0, "BLOCK", 8, "0", 2, "Ф", 70, 0, 10, 0, 20, 0, 30, 0,
                0, "LINE", 8, "0", 10, 0, 20, 0, 30, 0, 11, 40, 21, 0, 31, 0, 0, "ENDBLK", 8, "0", 0, "ENDSEC",
                0, "SECTION", 2, "ENTITIES",
                0, "INSERT", 8, "0", 2, "Ф", 10, 100, 20, 0, 30, 0, 50, 30, 210, 0, 220, 0, 230, -1,
                0, "TEXT", 8, "0", 10, 100, 20, -40, 30, 0, 40, 8, 1, "Т", 50, 30, 210, 0, 220, 0, 230, -1,
                0, "LWPOLYLINE", 8, "0", 90, 2, 38, 5, 10, 0, 20, 0, 10, 10, 20, 0, 210, 0, 220, 0, 230, -1,
                0, "ENDSEC", 0, "EOF");
            var d = Importers.Open(f);
            var ins = d.Layouts[0].Entities.OfType<InsertE>().Single();
            var ocs = new Pt(0, 0, -1);
            // c is rounded to nine digits to match the Math.Round(x, 9) comparison used for the
            // text frame further down.
            double c = Math.Round(Math.Cos(Math.PI / 6), 9), s = 0.5;     // 30°
            foreach (var q in new[] { new Pt(40, 0), new Pt(0, 20) })
            {
                // Expected point: rotate q by 30° in the object system, shift by the insertion
                // point (100,0), and only then map to world coordinates. For q = (40,0) the
                // object-system point is (100 + 40c, 20).
                var want = G.OcsToWcs(new Pt(100 + q.X * c - q.Y * s, q.X * s + q.Y * c), ocs);
                var got = ins.BlockMatrix(d.Blocks["Ф"]).Apply(q);
                Assert.Equal(want.X, got.X, 6); Assert.Equal(want.Y, got.Y, 6);
            }
            var t = d.Layouts[0].Entities.OfType<TextE>().Single();
            var ctx = new DrawCtx { R = new BoundsRenderer(), Doc = d, Opt = new RenderOptions() };
            var fr = t.Run(ctx).Frame;                      // ось X текста — зеркальная к 30°, буквы отражены
            // The frame is an affine matrix. Unmirrored 30° text would have A = c, B = s, C = -s,
            // D = c. Negating the X row gives -c, s, s, c with determinant -c² - s² = -1, which is
            // the reflection, and the origin (100,-40) becomes (-100,-40).
            Assert.Equal(new[] { -c, s, s, c, -100, -40 }, new[] { fr.A, fr.B, fr.C, fr.D, fr.E, fr.F }.Select(x => Math.Round(x, 9)));
            t.Transform(M2.Translate(5, 5));                // перенос зеркального текста его не поворачивает
            fr = t.Run(ctx).Frame;
            // A world shift of (5,5) adds 5 to E and F only (-100 → -95, -40 → -35). The linear
            // part stays as it was.
            Assert.Equal(new[] { -c, s, s, c, -95, -35 }, new[] { fr.A, fr.B, fr.C, fr.D, fr.E, fr.F }.Select(x => Math.Round(x, 9)));
            Assert.Equal(-5, d.Layouts[0].Entities.OfType<LwPolyE>().Single().Elevation);   // уровень 5 вдоль -Z — это z = -5
        }

        [Fact]
        public void MTextParagraphBeforeAFormatCodeKeepsItsText()
        {
            // \P splits the string into paragraphs and the \H5; height code is dropped. The text
            // "вторая " that precedes the code stays and joins "крупно" on the same line.
            Assert.Equal(new[] { "Строка", "вторая крупно" }, G.MTextPlain("Строка\\Pвторая \\H5;крупно"));
        }

        [Fact]
        public void UnknownFormatIsRefusedInRussian()
        {
            Assert.False(Importers.Supported("a.xyz"));
            var ex = Assert.ThrowsAny<Exception>(() => Importers.Open("a.xyz"));
            Assert.Contains("не поддерживается", ex.Message);
        }

        [Fact]
        public void PdfExportWithAllLayoutsOpensBackAsPages()
        {
            string f = Path.Combine(Util.Dir(), "b.pdf");
            var doc = Samples.Bracket();
            Exporter.Save(doc, 0, f, new ExportOptions { PageW = 297, PageH = 210, AllLayouts = true });
            string txt = File.ReadAllText(f);
            Assert.StartsWith("%PDF-", txt);
            // \b keeps the pattern from also matching "/Type /Pages", so the count equals the
            // number of layouts exactly.
            Assert.Equal(doc.Layouts.Count, Regex.Matches(txt, @"/Type /Page\b").Count);
            // The page is in points: 297 mm × 72 / 25.4 = 841.89 and 210 mm × 72 / 25.4 = 595.276.
            Assert.Contains("/MediaBox [0 0 841.89 595.276]", txt);
            var back = Importers.Open(f);
            Assert.Equal(f, back.FileName);
            Assert.Equal(doc.Layouts.Count, back.Layouts.Count);
            var e = back.Extents(0);
            // Read back, the coordinates are in millimetres and must lie within the 297 × 210
            // sheet.
            Assert.True(e.Valid && e.MinX >= 0 && e.MaxX <= 297 && e.MinY >= 0 && e.MaxY <= 210);
            Assert.True(e.Width > 250 || e.Height > 190);      // вписан в лист с полями
            Assert.Contains(back.Layouts[0].Entities, x => x is HatchE);   // текст — контурами

            string content = "BT /F1 10 Tf 10 10 Td (AB) Tj ( ) Tj (CD) Tj ET";     // пробел — отдельной строкой
            // This builds a minimal one-page PDF by hand. /Length uses content.Length, which
            // equals the byte count here because the stream is plain ASCII.
            File.WriteAllText(f, "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n" +
                "3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 4 0 R >> endobj\n" +
                "4 0 obj << /Length " + content.Length + " >>\nstream\n" + content + "\nendstream\nendobj\ntrailer << /Root 1 0 R >>\n%%EOF\n");
            var words = Importers.Open(f).Layouts[0].Entities.Cast<TextE>().ToList();
            Assert.Equal(new[] { "AB", "CD" }, words.Select(x => x.Value));
            double h = words[0].Height;
            // The second word starts exactly one "AB " width after the first at the same height,
            // so the single-space run advances the position without becoming a word of its own.
            Assert.Equal(TextGeom.Width("AB ", "Arial", false, false, h), words[1].Pos.X - words[0].Pos.X, 6);
        }

        [Fact]
        public void PdfPageFitsTheDrawingAtScale()
        {
            string f = Path.Combine(Util.Dir(), "s.pdf");
            var doc = new CadDoc();
            doc.Layouts[0].Entities.Add(new LineE { P1 = new Pt(0, 0), P2 = new Pt(200, 100) });
            var wide = new LwPolyE { ConstWidth = 4 };
            wide.V.Add(new Vertex { P = new Pt(10, 50) }); wide.V.Add(new Vertex { P = new Pt(90, 50) });
            doc.Layouts[0].Entities.Add(wide);
            doc.Layouts[0].Entities.Add(new LineE { P1 = new Pt(10, 20), P2 = new Pt(90, 20) });
            doc.Prepare();
            // At 1:2 the 200 × 100 drawing becomes 100 × 50 mm, and a 5 mm margin on every side
            // gives 110 × 60 mm. That is 311.811 × 170.079 pt.
            Exporter.Save(doc, 0, f, new ExportOptions { Scale1to = 2, Margin = 5 });
            string txt = File.ReadAllText(f);
            Assert.Contains("/MediaBox [0 0 311.811 170.079]", txt);   // (100+10) × (50+10) мм
            // In the content stream, "1 J 1 j" switches to round caps and joins and "0 J 0 j"
            // switches back. The pattern allows a single m/l/S segment between them, which is the
            // wide polyline.
            Assert.Matches(@"1 J 1 j\n[\d. ]+ m [\d. ]+ l S\n0 J 0 j\n", txt);    // скруглённые концы — у широкой линии, и только у неё
        }

        [Fact]
        public void SvgIsSizedInMillimetres()
        {
            string f = Path.Combine(Util.Dir(), "b.svg");
            // With Landscape = false the sheet is written with the shorter 210 side as its width,
            // even though PageW is given as 297.
            Exporter.Save(Samples.Bracket(), 0, f, new ExportOptions { PageW = 297, PageH = 210, Landscape = false });
            var x = System.Xml.Linq.XDocument.Load(f).Root;
            Assert.Equal("210mm", (string)x.Attribute("width"));
            Assert.Equal("297mm", (string)x.Attribute("height"));
            Assert.True(x.Elements().Count(e => e.Name.LocalName == "polyline" || e.Name.LocalName == "polygon") > 10);
            Assert.Contains(x.Elements(), e => e.Name.LocalName == "text");
        }

        [Fact]
        public void RasterHasItsWidthAndTheDrawingsProportions()
        {
            string f = Path.Combine(Util.Dir(), "b.png");
            var doc = Samples.Bracket();
            Exporter.Save(doc, 0, f, new ExportOptions { RasterWidth = 640 });
            var e = doc.Extents(0);
            using (var b = new Bitmap(f))
            {
                Assert.Equal(640, b.Width);
                // Height follows the drawing's aspect ratio: round(640 × height / width) of its
                // extents.
                Assert.Equal((int)Math.Round(640 * e.Height / e.Width), b.Height);
            }
            string j = Path.Combine(Util.Dir(), "b.jpg");
            Exporter.Save(doc, 0, j, new ExportOptions { RasterWidth = 300 });
            // The format comes from the .jpg extension and is checked through the encoded image's
            // format GUID.
            using (var b = Image.FromFile(j)) Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, b.RawFormat.Guid);

            using (var b = new Bitmap(10, 10))              // типы линий, у которых совпадает лишь первый штрих, рисуются своим пером
            using (var g = Graphics.FromImage(b))
            {
                // Both dash arrays share the first dash of 10, and negative entries are gaps. Only
                // the third entry, 2 or 6, tells them apart, so the pens must still differ.
                var r = new GdiRenderer(g, 1, 0, 0, 0, 0, new RectangleF(0, 0, 10, 10));
                var p1 = (Pen)Util.Call(r, "GetPen", new Style { Color = Color.Black, Dash = new[] { 10.0, -2, 2, -2 } });
                var p2 = (Pen)Util.Call(r, "GetPen", new Style { Color = Color.Black, Dash = new[] { 10.0, -2, 6, -2 } });
                Assert.NotEqual(p1.DashPattern, p2.DashPattern);
            }
        }

        [Fact]
        public void PltDrawsInsideThePage()
        {
            string f = Path.Combine(Util.Dir(), "b.plt");
            Exporter.Save(Samples.Bracket(), 0, f, new ExportOptions { PageW = 297, PageH = 210 });
            string t = File.ReadAllText(f);
            // In the HP-GL output, IN initialises the plotter and the closing PU;SP0; lifts the
            // pen and puts it away.
            Assert.StartsWith("IN;", t);
            Assert.EndsWith("PU;SP0;\n", t);
            // Gathers every number after each PD (pen down) command. They are read as alternating
            // x, y pairs in plotter units.
            var moves = Regex.Matches(t, @"PD([-\d,]+);").Cast<Match>().SelectMany(m => m.Groups[1].Value.Split(',').Select(int.Parse)).ToList();
            Assert.True(moves.Count > 100);
            for (int i = 0; i + 1 < moves.Count; i += 2)
            {
                // At 40 units per millimetre the 297 × 210 mm page allows x up to 11880 and y up
                // to 8400.
                Assert.InRange(moves[i], 0, 297 * 40);
                Assert.InRange(moves[i + 1], 0, 210 * 40);
            }
        }

        [Fact]
        public void DxfSaveEndsInTheDemoRefusal()
        {
            // Saving to .dxf is refused with InvalidOperationException, even though the format
            // remains listed.
            var ex = Assert.Throws<InvalidOperationException>(() => Exporter.Save(Samples.Bracket(), 0, Path.Combine(Util.Dir(), "b.dxf"), new ExportOptions()));
            Assert.Contains("Демо-версия", ex.Message);
            Assert.Equal(".dxf", Exporter.ExtOf(1));
            // Entries 2 and 3 of the '|'-separated filter string are the second filter, which
            // matches format index 1 in ExtOf.
            Assert.Equal("DXF R12|*.dxf", Exporter.FilterAll.Split('|').Skip(2).Take(2).Aggregate((a, b) => a + "|" + b));

            // DxfOut collects its output in the private StringBuilder sb. Below, that text is
            // wrapped in an ENTITIES section and opened again.
            var w = new DxfOut(new CadDoc());                // объекты пишутся и за блокировкой: TEXT с выравниванием по середине
            new TextE { Value = "Т", Pos = new Pt(1, 2), Align = new Pt(5, 2), HAlign = 1, VAlign = 2 }.Write(w);
            new SolidE { IsTrace = true, P = new[] { new Pt(0, 0), new Pt(1, 0), new Pt(0, 1), new Pt(1, 1) } }.Write(w);
            new MeshE { Pts = { new Pt(0, 0), new Pt(1, 0), new Pt(1, 1) }, Faces = { new[] { 1, 2, 3, 9 } } }.Write(w);   // индекс 9 — мимо вершин
            string f = Path.Combine(Util.Dir(), "t.dxf");
            File.WriteAllText(f, "0\r\nSECTION\r\n2\r\nENTITIES\r\n" + Util.Field<StringBuilder>(w, "sb") + "0\r\nENDSEC\r\n0\r\nEOF\r\n", Encoding.GetEncoding(1251));
            var es = Importers.Open(f).Layouts[0].Entities;
            var t = (TextE)es[0];
            Assert.Equal(1, t.HAlign); Assert.Equal(2, t.VAlign);
            // The sequence comparison also fixes the count at three: the trace comes back as
            // TRACE, and the mesh's one face, despite its out-of-range index 9, comes back as a
            // single 3DFACE.
            Assert.Equal(new[] { "TEXT", "TRACE", "3DFACE" }, es.Select(e => e.Type));
        }

        [Fact]
        public void BatchConvertsFilesIntoAFolder()
        {
            string dir = Util.Dir(), outDir = Path.Combine(dir, "out");
            // a and a2 are both named plate.dxf but sit in different folders, which makes the
            // outputs collide by name.
            string a = SampleDxf(dir), b = Path.Combine(dir, "bracket.pdf"), a2 = SampleDxf(Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName);
            Exporter.Save(Samples.Bracket(), 0, b, new ExportOptions { PageW = 297, PageH = 210 });
            using (var f = new BatchForm(new[] { a, b, a2 }))
            {
                Util.Field<TextBox>(f, "outDir").Text = outDir;
                // The output format is chosen by its position in Exporter.Formats, not by its
                // text.
                Util.Field<ComboBox>(f, "format").SelectedIndex = Array.IndexOf(Exporter.Formats, "SVG|*.svg");
                Util.Call(f, "Run");
                var w = Util.Field<System.ComponentModel.BackgroundWorker>(f, "worker");
                // Pumps the message loop while the worker is busy, for at most 600 × 50 ms = 30 s,
                // before the form is disposed and the output files are checked.
                for (int i = 0; i < 600 && w.IsBusy; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            }
            Assert.True(File.Exists(Path.Combine(outDir, "plate.svg")));
            Assert.True(File.Exists(Path.Combine(outDir, "bracket.svg")));
            Assert.True(File.Exists(Path.Combine(outDir, "plate_1.svg")));    // одноимённый файл из другой папки не затирает первый
        }

        [Fact]
        public void CommandLineModesWorkBehindTheLock()
        {
            string dir = Util.Dir(), dxf = SampleDxf(dir);
            Util.Cli("--info", dxf, Path.Combine(dir, "info.txt"));
            string info = File.ReadAllText(Path.Combine(dir, "info.txt"));
            Assert.Contains("Версия: AC1009", info);
            // Four objects in Model: the two lines, the insert and the text. The attribute is
            // counted with its insert.
            Assert.Contains("Model: 4 объектов", info);
            Assert.Contains("Габарит: 100", info);

            Util.Cli("--convert", dxf, Path.Combine(dir, "c.svg"));
            Assert.Contains("<svg", File.ReadAllText(Path.Combine(dir, "c.svg")));

            Util.Cli("--render-layout", "sample", Path.Combine(dir, "l.png"), "1");
            // The trailing "1" selects a layout of the built-in sample, which renders 1600 pixels
            // wide.
            using (var b = new Bitmap(Path.Combine(dir, "l.png"))) Assert.Equal(1600, b.Width);

            Util.Cli("--thumb", dxf, Path.Combine(dir, "t.png"));
            using (var b = new Bitmap(Path.Combine(dir, "t.png"))) Assert.Equal(new Size(256, 256), b.Size);

            Util.Cli("--make-icon", Path.Combine(dir, "a.ico"));
            var ico = File.ReadAllBytes(Path.Combine(dir, "a.ico"));
            // The six header bytes are three little-endian 16-bit words: reserved 0, type 1 (icon)
            // and an image count of 4.
            Assert.Equal(new byte[] { 0, 0, 1, 0, 4, 0 }, ico.Take(6).ToArray());    // значок из четырёх кадров

            // --make-samples is refused with InvalidOperationException, unlike the modes above.
            Assert.Throws<InvalidOperationException>(() => Util.Cli("--make-samples", Path.Combine(dir, "s")));
        }
    }
}
