/*
 * Checks G-code export by putting a closed 10 × 10 square (and optionally the letter "A") into a
 * new document, saving it to a.nc through Exporter.Save, and comparing the written lines. The
 * ExportOptions in each test choose the machine, Z depths, feeds, beam power, pierce delay, scale
 * and whether text is cut.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CadView.Tests
{
    /// <summary>Экспорт G-кода (за демо-блокировкой — прямо через Exporter).</summary>
    public class GcodeTests
    {
        /// <summary>
        /// Prepare is called before Save. With withText set, an "A" of height 5 at (2,2) is added
        /// inside the square.
        /// </summary>
        static string[] Code(ExportOptions o, bool withText = false)
        {
            var d = new CadDoc();
            var sq = new LwPolyE { Closed = true };
            foreach (var p in new[] { new Pt(0, 0), new Pt(10, 0), new Pt(10, 10), new Pt(0, 10) }) sq.V.Add(new Vertex { P = p });
            d.Layouts[0].Entities.Add(sq);
            if (withText) d.Layouts[0].Entities.Add(new TextE { Value = "A", Pos = new Pt(2, 2), Height = 5 });
            d.Prepare();
            string f = Path.Combine(Util.Dir(), "a.nc");
            Exporter.Save(d, 0, f, o);
            return File.ReadAllLines(f);
        }

        [Fact]
        public void MillPlungesOnceAndClosesTheSquare()
        {
            var g = Code(new ExportOptions { Machine = GcodeMachine.Фрезерный_станок, SafeZ = 5, CutZ = -1, Feed = 800, PlungeFeed = 200 });
            // Sequence: millimetres (G21), absolute coordinates (G90), rapid up to SafeZ, rapid to
            // the start, one plunge at PlungeFeed, then the cut with F800 stated only on its first
            // move. The closed square returns to (0,0), followed by a retract to SafeZ and M30.
            Assert.Equal(new[] { "G21", "G90", "G0 Z5", "G0 X0 Y0", "G1 Z-1 F200", "G1 X10 Y0 F800", "G1 X10 Y10", "G1 X0 Y10", "G1 X0 Y0", "G0 Z5", "M30" }, g);
            Assert.Equal("G-код|*.nc", Exporter.Formats.Last());
        }

        [Fact]
        public void LaserAndPlasmaSwitchTheBeamWithoutZ()
        {
            var l = Code(new ExportOptions { Machine = GcodeMachine.Лазер, PowerS = 700 });
            Assert.Equal("M3 S700", l[3]);
            Assert.Equal("M5", l[l.Length - 2]);
            Assert.DoesNotContain(l, x => x.Contains("Z"));
            var p = Code(new ExportOptions { Machine = GcodeMachine.Плазма, PierceDelay = 0.5 });
            // Plasma switches on with a bare M3 and then dwells for PierceDelay seconds with G4
            // P0.5.
            Assert.Equal(new[] { "M3", "G4 P0.5" }, p.Skip(3).Take(2));
        }

        [Fact]
        public void ScaleDoublesAndTextFollowsTheOption()
        {
            // GScale = 2 maps the corner (10,10) to (20,20).
            Assert.Contains("G1 X20 Y20", Code(new ExportOptions { GScale = 2 }));
            // With GText off only the square's single rapid to its start remains; cutting the
            // letter adds further rapids.
            Assert.Equal(1, Code(new ExportOptions { GText = false }, true).Count(x => x.StartsWith("G0 X")));
            Assert.True(Code(new ExportOptions { GText = true }, true).Count(x => x.StartsWith("G0 X")) > 1);
        }
    }
}
