/*
 * Drives a real MainForm. The constructor fixes the ru-RU culture, shows the window, pumps
 * messages so the Shown handler loads the sample, takes the private V property by reflection and
 * turns off object snapping. Each test then works on v's current layout, sends typed commands
 * through the private RunCommand and reaches panels and fields with Util.Field. xUnit creates a
 * new instance for every test, so each test gets its own form, and Dispose closes it.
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
    /// <summary>Работа через окно MainForm: пометки, командная строка, свойства, панели слоёв и структуры.</summary>
    public class MainFormTests : IDisposable
    {
        readonly MainForm f = new MainForm(new string[0]);
        readonly CadViewControl v;

        public MainFormTests()
        {
            // The culture is fixed before any input, so parsing of typed values and the Russian
            // messages do not depend on the machine's settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            f.WindowState = FormWindowState.Normal;
            f.Show();                                   // Shown открывает пример «Кронштейн»
            // Thirty passes of DoEvents let the Shown handler run and the sample finish loading.
            for (int i = 0; i < 30; i++) Application.DoEvents();
            v = (CadViewControl)typeof(MainForm).GetProperty("V", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            // With snapping off, clicked and typed points are used exactly as given.
            v.OSnap = false;
        }

        public void Dispose() { f.Close(); f.Dispose(); }

        List<Entity> Ents => v.CurLayout.Entities;
        void Cmd(string s) { Util.Call(f, "RunCommand", s); }
        /// <summary>
        /// Flattens a tree node and all its descendants, parent first.
        /// </summary>
        IEnumerable<TreeNode> All(TreeNode n) { return new[] { n }.Concat(n.Nodes.Cast<TreeNode>().SelectMany(All)); }

        [Fact]
        public void MarkupsGoOnTheirLayerAndAreDeletedAlone()
        {
            Assert.Equal("Кронштейн.dxf", v.Doc.Title);
            int n0 = Ents.Count;
            // Clearing the event's backing field removes the handler the form attached. The
            // handler added next answers every prompt with a fixed text.
            typeof(CadViewControl).GetField("AskText", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(v, null);   // вместо диалога MainForm.Ask
            v.AskText += (t, d) => "См. здесь";
            v.SetTool(Tool.MarkCloud); v.InputValue("0;0"); v.InputValue("50;30");
            v.SetTool(Tool.MarkRect); v.InputValue("60;0"); v.InputValue("90;30");
            v.SetTool(Tool.MarkArrow); v.InputValue("100;0"); v.InputValue("130;30");
            v.SetTool(Tool.MarkText); ViewTests.Click(v, new Pt(150, 150));
            var marks = Ents.Skip(n0).ToList();
            // Four tools give five entities: the cloud and the rectangle become LWPOLYLINE, the
            // arrow a LEADER followed by an MTEXT, and the text tool one more MTEXT.
            Assert.Equal(new[] { "LWPOLYLINE", "LWPOLYLINE", "LEADER", "MTEXT", "MTEXT" }, marks.Select(e => e.Type));
            Assert.All(marks, e => Assert.Equal("ПОМЕТКИ", e.Layer));
            Util.Call(f, "DeleteMarkups");
            // DeleteMarkups removes only the ПОМЕТКИ entities, so the count returns to what the
            // sample had.
            Assert.Equal(n0, Ents.Count);
            Assert.DoesNotContain(Ents, e => e.Layer == "ПОМЕТКИ");
        }

        [Fact]
        public void CommandLine()
        {
            int n0 = Ents.Count;
            // "@30;40" is relative to the previous point, so the line runs from (0,0) to (30,40)
            // and has length 50.
            Cmd("LINE"); Cmd("0;0"); Cmd("@30;40");
            Assert.Equal(50, ((LineE)Ents.Last()).Length, 9);
            // Two empty inputs finish the command and return to the Select tool.
            Cmd(""); Cmd("");
            Assert.Equal(Tool.Select, v.Tool);
            Cmd("LAYER Оси OFF");
            Assert.True(v.Doc.Layers["Оси"].Off);
            v.ZoomBy(4); double s = v.Scale;
            Cmd("ZOOM");
            // After zooming in by 4, a bare ZOOM must leave the scale below the zoomed-in value.
            Assert.True(v.Scale < s);
            v.Selection.Add(Ents[0]);
            Cmd("ERASE");
            // The count drops back from n0 + 1 after one entity is erased, and UNDO restores it.
            Assert.Equal(n0, Ents.Count);
            Cmd("UNDO");
            Assert.Equal(n0 + 1, Ents.Count);
            Cmd("ЧЕПУХА");
            Assert.Contains("Неизвестная команда. HELP — список команд.", Util.Field<TextBox>(f, "cmdLog").Text);
        }

        [Fact]
        public void PropertyEditIsOneUndoableStep()
        {
            var e = Ents.OfType<CircleE>().First();
            v.Selection.Add(e); Util.Call(f, "OnSelection");
            e.Rad = 40;                                                    // как правит PropertyGrid
            var props = Util.Field<PropertyGrid>(f, "props");
            typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(props, new object[] { new PropertyValueChangedEventArgs(null, 25.0) });
            Assert.Equal(1, v.UndoStack.Count);
            Assert.Contains(e, Ents);
            v.Undo();
            Assert.Equal(25, Ents.OfType<CircleE>().First().Rad);
            // After undo the list holds a circle with radius 25 but no longer the edited object,
            // so undo puts back a separate entity in its place.
            Assert.DoesNotContain(e, Ents);

            // Four control points with eight clamped knots (4 + 3 + 1) form a cubic. It is shorter
            // than its control polygon of 3 × √200 ≈ 42.43.
            var sp = new SplineE { Ctrl = { new Pt(0, 0), new Pt(10, 10), new Pt(20, 0), new Pt(30, 10) }, Knots = { 0, 0, 0, 0, 1, 1, 1, 1 } };
            Assert.True(sp.Length < 40);
            sp.Degree = 2;                                  // как правит PropertyGrid: узлов уже не хватает, остаётся ломаная
            // Degree 2 with four points would need 7 knots, not 8, so the length becomes that of
            // the control polygon, ≈ 42.43.
            Assert.Equal(G.PolyLength(sp.Ctrl, false), sp.Length, 9);
        }

        [Fact]
        public void UntickedLayerLeavesExtentsAndSelectAll()
        {
            Util.Field<TabControl>(f, "left").SelectedIndex = 1;          // вкладка «Слои»
            Application.DoEvents();
            var list = Util.Field<ListView>(Util.Field<LayersPanel>(f, "layers"), "list");
            var before = v.Doc.Extents(0);
            // Unticking the item in the Layers list turns the layer off; no separate apply step is
            // needed.
            list.Items.Cast<ListViewItem>().Single(i => i.Text == "Оси").Checked = false;
            Assert.True(v.Doc.Layers["Оси"].Off);
            var after = v.Doc.Extents(0);
            Assert.Equal(before.MaxX - 15, after.MaxX, 6);                // ось выступала на 15 за контур
            v.SelectAll();
            // SelectAll skips entities on layers that are off.
            Assert.DoesNotContain(v.Selection, e => e.Layer == "Оси");
        }

        [Fact]
        public void StructureTypeNodeSelectsThatType()
        {
            Util.Field<TabControl>(f, "left").SelectedIndex = 2;          // вкладка «Структура»
            Application.DoEvents();
            var tree = Util.Field<TreeView>(Util.Field<StructurePanel>(f, "structure"), "tree");
            // Selecting the node tagged CIRCLE selects every circle in the sample, which has four.
            tree.SelectedNode = tree.Nodes.Cast<TreeNode>().SelectMany(All).First(x => "CIRCLE".Equals(x.Tag));
            Assert.Equal(4, v.Selection.Count);
            Assert.All(v.Selection, e => Assert.IsType<CircleE>(e));
        }
    }
}
