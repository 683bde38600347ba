/*
 * Checks opening of 3D models: binary and ASCII STL, OBJ with groups, and DXF made of 3DFACE
 * entities and a polyface mesh. Each is read through Importers.Open into a document with Is3D set,
 * and the resulting Mesh3D is checked for triangle count, bounds, part names, sizes and palette
 * colors. Beyond that, the sample part must have no open edges except at its base, and the
 * --render-3d command-line mode must produce visibly different images with and without a section
 * value.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace CadView.Tests
{
    /// <summary>Открытие 3D-моделей: STL, OBJ, 3DFACE и сети DXF.</summary>
    public class ModelTests
    {
        [Fact]
        public void BinaryStlOfTheSamplePartOpens()
        {
            string f = Path.Combine(Util.Dir(), "part.stl");
            var part = Samples.Part();
            Samples.WriteStl(part, f);
            var d = Importers.Open(f);
            Assert.True(d.Is3D);
            Assert.Equal(f, d.FileName);
            Assert.Equal(part.TriCount, d.Mesh.TriCount);
            Assert.Equal(part.Bounds(), d.Mesh.Bounds());
            // An STL file has no groups, so the whole model comes back as a single part with the
            // first palette color.
            Assert.Equal(Mesh3D.Palette[0], d.Mesh.Parts.Single().Color);

            part.Finish();
            var ring = part.Parts.First(p => p.Name == "Зубчатый венец");    // венец открыт только снизу, где стоит на плите
            // Every triangle edge is keyed by its two endpoints, rounded to three decimals and
            // sorted, so the same edge walked in either direction gives one key. Keys used only
            // once are open edges.
            var open = Enumerable.Range(ring.Start, ring.Count).SelectMany(t => new[] { 0, 1, 2 }.Select(k => new[] { part.Vtx(t, k), part.Vtx(t, (k + 1) % 3) }))
                .GroupBy(e => string.Join("|", e.Select(q => $"{q.X:0.###};{q.Y:0.###};{q.Z:0.###}").OrderBy(x => x))).Where(g => g.Count() == 1);
            // All open edges of the ring lie at Z = 12, the plane where the ring stands on the
            // plate.
            Assert.All(open.SelectMany(g => g.First()), q => Assert.Equal(12, q.Z, 6));
        }

        [Fact]
        public void AsciiStlIsReadByContent()
        {
            string f = Path.Combine(Util.Dir(), "a.stl");
            // The file starts with "solid" and is read as text. The second facet lifts one vertex
            // to z = 2, which gives maxZ in the bounds.
            File.WriteAllText(f, "solid plate\n facet normal 0 0 1\n  outer loop\n   vertex 0 0 0\n   vertex 10 0 0\n   vertex 10 5.5 0\n  endloop\n endfacet\n" +
                " facet normal 0 0 1\n  outer loop\n   vertex 0 0 0\n   vertex 10 5.5 0\n   vertex 0 5.5 2\n  endloop\n endfacet\nendsolid plate\n");
            var d = Importers.Open(f);
            Assert.Equal(2, d.Mesh.TriCount);
            // Bounds are listed as minX, minY, minZ, maxX, maxY, maxZ.
            Assert.Equal(new double[] { 0, 0, 0, 10, 5.5, 2 }, d.Mesh.Bounds());
            Assert.Equal("plate", d.Mesh.Parts.Single().Name);
        }

        [Fact]
        public void ObjGroupsBecomePartsAndQuadsTwoTriangles()
        {
            string f = Path.Combine(Util.Dir(), "a.obj");
            // Only the vertex index before the first slash is used. The quad in "низ" splits into
            // two triangles. In "бок", negative indices count back from the five vertices read so
            // far, so -5, -4, -1 mean vertices 1, 2 and 5.
            File.WriteAllText(f, "# куб\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 0 0 1\n" +
                "g низ\nf 1/1/1 2/2/1 3/3/1 4/4/1\ng бок\nf -5//1 -4//1 -1//1\n");
            var d = Importers.Open(f);
            Assert.Equal(new[] { "низ", "бок" }, d.Mesh.Parts.Select(p => p.Name));
            Assert.Equal(new[] { 2, 1 }, d.Mesh.Parts.Select(p => p.Count));
            Assert.Equal(new[] { Mesh3D.Palette[0], Mesh3D.Palette[1] }, d.Mesh.Parts.Select(p => p.Color));
            // Triangle 2 is the one from "бок", and its third vertex is vertex 5 at (0,0,1).
            Assert.Equal(1, d.Mesh.Vtx(2, 2).Z);
        }

        [Fact]
        public void DxfOfFacesOpensIn3DWithAPartPerLayer()
        {
            // Крышка holds a square 3DFACE at z = 5. Дно holds a 3DFACE whose fourth point repeats
            // the third, plus a polyface mesh (flag 64) with three vertices (flag 192) and one
            // face record (flag 128). Its face indices 1, 2, -3 use a negative value for a hidden
            // edge.
            string f = Util.Dxf(Path.Combine(Util.Dir(), "faces.dxf"),
                0, "SECTION", 2, "ENTITIES",
                0, "3DFACE", 8, "Крышка", 10, 0, 20, 0, 30, 5, 11, 10, 21, 0, 31, 5, 12, 10, 22, 10, 32, 5, 13, 0, 23, 10, 33, 5,
                0, "3DFACE", 8, "Дно", 10, 0, 20, 0, 30, 0, 11, 10, 21, 0, 31, 0, 12, 10, 22, 10, 32, 0, 13, 10, 23, 10, 33, 0,
                0, "POLYLINE", 8, "Дно", 66, 1, 70, 64, 71, 3, 72, 1,
                0, "VERTEX", 8, "Дно", 10, 0, 20, 0, 30, 0, 70, 192,
                0, "VERTEX", 8, "Дно", 10, 5, 20, 0, 30, 0, 70, 192,
                0, "VERTEX", 8, "Дно", 10, 5, 20, 5, 30, 0, 70, 192,
                0, "VERTEX", 8, "Дно", 10, 0, 20, 0, 30, 0, 70, 128, 71, 1, 72, 2, 73, -3, 74, 9,    // 9 — мимо вершин, как и при рисовании
                0, "SEQEND", 8, "Дно",
                0, "ENDSEC", 0, "EOF");
            var d = Importers.Open(f);
            Assert.True(d.Is3D);
            Assert.Equal(new[] { "Крышка", "Дно" }, d.Mesh.Parts.Select(p => p.Name));
            Assert.Equal(new[] { 2, 2 }, d.Mesh.Parts.Select(p => p.Count));
            // The document keeps the three source entities: two faces and one polyline mesh.
            Assert.Equal(3, d.Layouts[0].Entities.Count);
            using (var v = new CadViewControl { Width = 400, Height = 300 })
            {
                v.SetDoc(d);
                // Giving the control a 3D document switches it to 3D mode.
                Assert.True(v.Mode3D);
            }
        }

        [Fact]
        public void Render3DModeDrawsAnStlAndItsSection()
        {
            string dir = Util.Dir(), stl = Path.Combine(dir, "part.stl");
            Samples.WriteStl(Samples.Part(), stl);
            Util.Cli("--render-3d", stl, Path.Combine(dir, "a.png"));
            Util.Cli("--render-3d", stl, Path.Combine(dir, "b.png"), "0.5");
            using (Bitmap a = new Bitmap(Path.Combine(dir, "a.png")), b = new Bitmap(Path.Combine(dir, "b.png")))
            {
                Assert.Equal(new Size(1200, 800), a.Size);
                int diff = 0;
                for (int x = 0; x < a.Width; x += 8) for (int y = 0; y < a.Height; y += 8) if (a.GetPixel(x, y) != b.GetPixel(x, y)) diff++;
                // Sampling every 8th pixel gives 150 × 100 = 15000 probes, and more than 100 of
                // them must change once the section value 0.5 is given.
                Assert.True(diff > 100);
            }
        }
    }
}
