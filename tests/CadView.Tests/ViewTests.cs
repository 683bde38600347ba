/*
 * Drives CadViewControl the way the main form would. Points are typed through InputValue, and
 * OnMouseDown and OnKeyDown are invoked through reflection. Prompts are answered from a queue, and
 * measurement texts are collected into a list. Each test gets a fresh control loaded with the
 * sample bracket. The thread culture is set to ru-RU, so expected numbers use a decimal comma.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CadView.Tests
{
    /// <summary>Просмотр, измерение и правка в CadViewControl, как его подключает MainForm.</summary>
    public class ViewTests
    {
        readonly CadViewControl v = new CadViewControl { Width = 800, Height = 600 };
        readonly List<string> results = new List<string>();
        readonly Queue<string> answers = new Queue<string>();

        public ViewTests()
        {
            // Measurement strings such as "53,13°" depend on this culture, and
            // FractionalHeightAndScaleUnderADotCulture switches it temporarily.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            v.SetDoc(Samples.Bracket());
            v.MeasureResult += results.Add;
            // Queued answers are handed out in order to each prompt, and null is returned once the
            // queue is empty.
            v.AskText += (t, def) => answers.Count > 0 ? answers.Dequeue() : null;
        }

        List<Entity> Ents => v.CurLayout.Entities;

        /// <summary>
        /// InputValue reports whether the input was accepted. The input itself is passed as the
        /// assert message so a rejected step is easy to identify.
        /// </summary>
        void Type(params string[] inputs) { foreach (var s in inputs) Assert.True(v.InputValue(s), s); }

        internal static void Click(CadViewControl c, Pt w) { Click(c, c.ToScreen(w)); }

        static void Click(CadViewControl c, System.Drawing.PointF s)
        {
            // Protected OnMouseDown is invoked directly with a left click, and screen coordinates
            // are rounded to whole pixels.
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(s.X), (int)Math.Round(s.Y), 0) });
        }

        void Key(Keys k) { typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(v, new object[] { new KeyEventArgs(k) }); }

        [Fact]
        public void Measuring()
        {
            // Snapping is off so typed points are used exactly as given.
            v.OSnap = false;
            // The distance from 0;0 to 30;40 is √(900+1600)=50, at an angle of atan(40/30)=53.13°.
            v.SetTool(Tool.MeasureDist); Type("0;0", "30;40");
            // The segments measure 5 (0;0→3;4) and 6 (3;4→3;10), so the total is 11.
            v.SetTool(Tool.MeasurePoly); Type("0;0", "3;4", "3;10"); v.Finish();
            v.SetTool(Tool.MeasureArea); Type("0;0", "10;0", "10;5", "0;5"); v.Finish();
            // The first point is the vertex: rays to 10;0 and 0;10 give 90°. Taking 10;0 as the
            // vertex would give 45°.
            v.SetTool(Tool.MeasureAngle); Type("0;0", "10;0", "0;10");
            // This point lies on the sample's circle of radius 25 centred at 75;100. Length
            // 2π·25=157.08 and area π·625=1963.495.
            v.SetTool(Tool.MeasureObject); Click(v, new Pt(75 + 25 * Math.Cos(1), 100 + 25 * Math.Sin(1)));
            Assert.Equal(new[] {
                "Расстояние: 50   ΔX: 30   ΔY: 40   Угол: 53,13°",
                "Длина полилинии: 11 (2 сегм.)",
                "Площадь: 50 ед.²   Периметр: 30 ед.",
                "Угол: 90°",
            }, results.Take(4));
            Assert.StartsWith("CIRCLE; длина 157,08; площадь 1963,495 ед.²; радиус 25, диаметр 50", results[4]);
        }

        [Fact]
        public void DrawingWithUndoAndRedo()
        {
            int n0 = Ents.Count;
            v.SetTool(Tool.Line); Type("0;0", "100;0");
            // Return ends the polyline open, while C on the next line closes it.
            v.SetTool(Tool.Polyline); Type("0;0", "10;0", "10;10"); Key(Keys.Return);
            v.SetTool(Tool.Polyline); Type("0;0", "10;0", "10;10"); Key(Keys.C);
            // The radius uses a dot and is still accepted under ru-RU.
            v.SetTool(Tool.Circle); Type("50;50", "12.5");
            // These three points lie on a circle centred at the origin with radius 10, so the arc
            // runs from 0° to 180°.
            v.SetTool(Tool.Arc3); Type("10;0", "0;10", "-10;0");
            v.SetTool(Tool.Rect); Type("0;0", "20;10");
            answers.Enqueue("Примечание"); answers.Enqueue("7");
            // Text placement asks twice: first for the string, then for the height, taken from the
            // two queued answers.
            v.SetTool(Tool.Text); Click(v, new Pt(600, 300));
            var added = Ents.Skip(n0).ToList();
            Assert.Equal(new[] { "LINE", "LWPOLYLINE", "LWPOLYLINE", "CIRCLE", "ARC", "LWPOLYLINE", "TEXT" }, added.Select(e => e.Type));
            Assert.Equal(100, added[0].Length, 6);
            Assert.False(((LwPolyE)added[1]).Closed);
            Assert.True(((LwPolyE)added[2]).Closed);
            Assert.Equal(12.5, ((CircleE)added[3]).Rad);
            var arc = (ArcE)added[4];
            Assert.Equal(10, arc.Rad, 6); Assert.Equal(0, arc.A0, 6); Assert.Equal(180, arc.A1, 6);
            Assert.Equal(200, added[5].Area, 6);
            Assert.Equal("Примечание", ((TextE)added[6]).Value); Assert.Equal(7, ((TextE)added[6]).Height);
            // Undo removes the text and then the rectangle, leaving n0+5 entities. Redo restores
            // only the rectangle.
            v.Undo(); v.Undo();
            Assert.Equal(n0 + 5, Ents.Count);
            v.Redo();
            Assert.Equal("LWPOLYLINE", Ents.Last().Type);
            Assert.Equal(n0 + 6, Ents.Count);
        }

        [Fact]
        public void EditingTheSelection()
        {
            var line = new LineE { P1 = new Pt(0, 0), P2 = new Pt(10, 0) };
            v.AddEntities("t", new[] { line });
            v.OSnap = false;
            // Move replaces the entity: the original object leaves the layout, and the selection
            // holds the moved copy.
            v.Selection.Add(line); v.SetTool(Tool.Move); Type("0;0", "5;5");
            var moved = (LineE)v.Selection.Single();
            Assert.Equal(new Pt(5, 5), moved.P1);
            Assert.DoesNotContain(line, Ents);
            // Copying by 0;20 duplicates the moved line with P1 at 5;25 and leaves the selection
            // on the original.
            v.SetTool(Tool.Copy); Type("0;0", "0;20");
            Assert.Contains(Ents, e => e is LineE l && l.P1.Equals(new Pt(5, 25)));
            // A 90° turn about 5;5 takes P2 from 15;5 to 5;15.
            v.SetTool(Tool.Rotate); Type("5;5", "90");
            var rot = (LineE)v.Selection.Single();
            Assert.Equal(5, rot.P2.X, 9); Assert.Equal(15, rot.P2.Y, 9);
            answers.Enqueue("3");
            // Scale takes a base point by input and the factor from the queued prompt answer, so
            // length 10 becomes 30.
            v.SetTool(Tool.Scale); Type("5;5");
            Assert.Equal(30, v.Selection.Single().Length, 9);
            int n = Ents.Count;
            v.DeleteSelection();
            Assert.Equal(n - 1, Ents.Count);

            v.SelectAll();
            Assert.Equal(Ents.Count, v.Selection.Count);
            // Only circles stay selected. Grouping them makes an anonymous *U block holding the
            // four circles and removes them from the layout.
            v.Selection.RemoveAll(e => !(e is CircleE));
            v.GroupSelection();
            var grp = (InsertE)v.Selection.Single();
            Assert.StartsWith("*U", grp.Name);
            Assert.Equal(4, v.Doc.Blocks[grp.Name].Entities.Count);
            Assert.DoesNotContain(Ents, e => e is CircleE);

            v.Selection.Clear(); v.Selection.Add(Ents.OfType<InsertE>().First(i => i.Name == "ШЕРОХОВАТОСТЬ"));
            // Explode reports one insert exploded. The selection becomes its parts, with the
            // attribute value turned into plain text.
            Assert.Equal(1, v.Explode());
            Assert.Equal(new[] { "LINE", "LINE", "LINE", "TEXT" }, v.Selection.Select(e => e.Type));
            Assert.Equal("Ra 3,2", ((TextE)v.Selection[3]).Value);
            Assert.Equal("Текст", v.Selection[0].Layer);
        }

        [Fact]
        public void WidePolylineIsPickedOnEveryEdgeAndScalesItsVertexWidths()
        {
            var sq = new LwPolyE { Closed = true, ConstWidth = 10 };
            foreach (var p in new[] { new Pt(0, 0), new Pt(100, 0), new Pt(100, 100), new Pt(0, 100) }) sq.V.Add(new Vertex { P = p });
            // The half-width is 5, so x=104 and x=−4 each sit 4 units outside an edge but inside
            // the band. The second probe checks the closing edge.
            foreach (double x in new[] { 104, -4 })         // правое ребро и замыкающее левое: 4 от оси, внутри полосы
            {
                var hr = new HitRenderer { P = new Pt(x, 50) };
                sq.Draw(new DrawCtx { R = hr, Doc = v.Doc, Opt = v.Opt });
                Assert.Equal(-1, hr.Best, 9);
            }
            var pl = new LwPolyE();
            pl.V.Add(new Vertex { P = new Pt(0, 0), W0 = 1, W1 = 2 }); pl.V.Add(new Vertex { P = new Pt(10, 0) });
            v.AddEntities("t", new[] { pl });
            v.OSnap = false; v.Selection.Add(pl);
            answers.Enqueue("3");
            // A factor of 3 scales vertex widths too: 1 and 2 become 3 and 6.
            v.SetTool(Tool.Scale); Type("0;0");
            var vx = ((LwPolyE)v.Selection.Single()).V[0];
            Assert.Equal(new[] { 3.0, 6.0 }, new[] { vx.W0, vx.W1 });
        }

        [Fact]
        public void FractionalHeightAndScaleUnderADotCulture()
        {
            // Under en-US, "2.5" and "1.5" must parse as fractions, giving height 2.5 and length
            // 10·1.5=15.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                answers.Enqueue("Т"); answers.Enqueue("2.5");
                v.SetTool(Tool.Text); Click(v, new Pt(600, 300));
                Assert.Equal(2.5, ((TextE)Ents.Last()).Height);
                var line = new LineE { P1 = new Pt(0, 0), P2 = new Pt(10, 0) };
                v.AddEntities("t", new[] { line });
                v.OSnap = false; v.Selection.Clear(); v.Selection.Add(line);
                answers.Enqueue("1.5");
                v.SetTool(Tool.Scale); Type("0;0");
                Assert.Equal(15, v.Selection.Single().Length, 9);
            }
            finally { Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU"); }
        }

        [Fact]
        public void FindTextFindsTextsAndAttributes()
        {
            using (var f = new FindTextForm(v))
            {
                // The form's query box and result list are private fields read by name. The second
                // column of each result holds the entity type.
                var q = Util.Field<TextBox>(f, "q"); var res = Util.Field<ListView>(f, "res");
                q.Text = "кронштейн"; Util.Call(f, "Search");
                Assert.Equal("TEXT", res.Items.Cast<ListViewItem>().Single().SubItems[1].Text);
                q.Text = "Ra 3,2"; Util.Call(f, "Search");
                Assert.Equal(2, res.Items.Cast<ListViewItem>().Count(i => i.SubItems[1].Text == "ATTRIB"));
            }
        }

        [Fact]
        public void CompareFindsDeletedAddedAndChanged()
        {
            var a1 = Samples.Bracket();
            var b2 = Samples.Bracket(); var es = b2.Layouts[0].Entities;
            // Three changes: entity 2 is removed, a vertex of polyline 0 is moved, and a circle
            // with a new handle is added. Each must show up once in the matching list.
            es.RemoveAt(2);
            ((LwPolyE)es[0]).V[3].P = new Pt(420, 60);
            es.Add(new CircleE { C = new Pt(200, 100), Rad = 15, Layer = "Контур", Handle = "FFF1" });
            var r = Compare.Run(a1, b2, true, true, true, true, true);
            Assert.Equal(1, r.DelA.Count); Assert.Equal(1, r.AddB.Count); Assert.Equal(1, r.ChgA.Count);
            Assert.Same(a1.Layouts[0].Entities[0], r.ChgA.Single());
        }

        [Fact]
        public void ThreeDPickFaceAreaAndSection()
        {
            // The mesh and document are finished and prepared before SetDoc, which puts the
            // control into 3D mode.
            var d = new CadDoc { Mesh = Samples.Part(), FileName = "Деталь.stl" }; d.Mesh.Finish(); d.Prepare();
            v.SetDoc(d);
            Assert.True(v.Mode3D);
            v.V3.SetView("top");
            Assert.NotNull(v.V3.Render(v.Width, v.Height));
            var left = new Pt(-55, -5, 12); var right = new Pt(55, -5, 12);
            var s = v.V3.Screen(left);
            Assert.True(v.V3.Pick((int)s.X, (int)s.Y, out Pt w, out int tri));
            Assert.Equal(12, w.Z, 3);
            // The top face is 120×80. FaceArea merges neighbouring triangles of the picked one and
            // reports how many were used.
            Assert.Equal(120 * 80, d.Mesh.FaceArea(tri, out int n), 3);
            v.SetTool(Tool.Face3D);
            Click(v, v.V3.Screen(left));
            Assert.Equal("Площадь грани: 9600 ед.² (2 треуг.)", results.Last());
            v.V3.SectionAxis = 0; v.V3.SectionPos = 0.5;
            // The view is rendered again so the pick uses the new section. The half at x=55 is
            // then expected to be cut away, while x=−55 stays pickable.
            v.V3.Render(v.Width, v.Height);
            var sr = v.V3.Screen(right);
            Assert.False(v.V3.Pick((int)sr.X, (int)sr.Y, out w, out tri));
            s = v.V3.Screen(left);
            Assert.True(v.V3.Pick((int)s.X, (int)s.Y, out w, out tri));
        }
    }
}
