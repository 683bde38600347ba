/*
 * Shows two documents side by side in read-only views, colouring entities by a comparison result,
 * and hosts the dialog that picks the files and options. Start collects two paths and five
 * checkboxes, loads both files, runs Compare.Run and opens this form modally; an exception
 * anywhere along that path becomes a message box. The form keeps position and scale of both views
 * in step through their ViewChanged events, guarded by a flag. It also lists per-category counts
 * in the status bar with coloured swatches.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CadView
{
    public class CompareForm : Form
    {
        private readonly CadViewControl va, vb;
        private readonly SplitContainer split;
        private readonly Label la, lb;
        private readonly StatusStrip status;
        /// <summary>
        /// Shared by the highlight callbacks and the status swatches; the legend text in Start
        /// names the same colours.
        /// </summary>
        public static Color CDel = Color.Red, CAdd = Color.FromArgb(0, 170, 0), CChg = Color.Blue, CSame = Color.Gray;
        /// <summary>
        /// Set while one view is being pushed to the other's view, so the echo event is ignored.
        /// </summary>
        private bool syncing;

        public CompareForm(CadDoc a, CadDoc b, Compare.Result r)
        {
            Text = "Сравнение"; Width = 1300; Height = 820;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f);
            WindowState = FormWindowState.Maximized;

            va = new CadViewControl { Dock = DockStyle.Fill, ReadOnlyView = true };
            vb = new CadViewControl { Dock = DockStyle.Fill, ReadOnlyView = true };
            split = new SplitContainer { Dock = DockStyle.Fill };
            la = new Label { Dock = DockStyle.Top, Height = 20, BackColor = Color.FromArgb(230, 233, 238), Text = "  " + a.FileName };
            lb = new Label { Dock = DockStyle.Top, Height = 20, BackColor = Color.FromArgb(230, 233, 238), Text = "  " + b.FileName };
            status = new StatusStrip();
            split.Panel1.Controls.Add(va);
            // The label is added after the fill view, so it is docked first and keeps the top
            // strip; the reverse order would let the view cover it.
            split.Panel1.Controls.Add(la);
            split.Panel2.Controls.Add(vb);
            split.Panel2.Controls.Add(lb);

            var bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Renderer = new FlatRenderer(), ImageScalingSize = new Size(20, 20) };
            bar.Items.Add(new ToolStripButton("Рядом", Icons.Get("compare", 20), (s, e) => { split.Panel1Collapsed = false; split.Panel2Collapsed = false; }));
            bar.Items.Add(new ToolStripButton("Только первый", null, (s, e) => { split.Panel1Collapsed = false; split.Panel2Collapsed = true; }));
            bar.Items.Add(new ToolStripButton("Только второй", null, (s, e) => { split.Panel2Collapsed = false; split.Panel1Collapsed = true; }));
            bar.Items.Add(new ToolStripSeparator());
            bar.Items.Add(new ToolStripButton("Весь чертёж", Icons.Get("fit", 20), (s, e) => va.ZoomExtents()));
            bar.Items.Add(new ToolStripButton("Чёрный фон", Icons.Get("dark", 20), (s, e) =>
            {
                // The current background's red channel decides the direction: above 128 counts as
                // light and switches to black, otherwise to white, and both views get the same
                // colour.
                Color c = va.Opt.Bg.R > 128 ? Color.Black : Color.White;
                va.Opt.Bg = vb.Opt.Bg = c;
                va.Redraw(false); vb.Redraw(false);
            }));

            // The split is added first for the same docking reason, so the toolbar and status bar
            // claim their edges before it fills the rest.
            this.Controls.Add(split);
            this.Controls.Add(bar);
            this.Controls.Add(status);
            Action<Color, string, int> lbl = delegate(Color c, string t, int n)
            {
                // A 14×14 swatch with a one-pixel transparent border around a 12×12 fill.
                Bitmap bmp = new Bitmap(14, 14);
                using (Graphics gg = Graphics.FromImage(bmp))
                    using (SolidBrush brush = new SolidBrush(c)) gg.FillRectangle(brush, 1, 1, 12, 12);
                // The bitmap must outlive the status label, so it is released only when the form
                // is disposed.
                Disposed += delegate { bmp.Dispose(); };
                status.Items.Add(new ToolStripStatusLabel(t + ": " + n, bmp) { Margin = new Padding(8, 2, 8, 2) });
            };
            lbl(CDel, "Удалённые", r.DelA.Count);
            lbl(CAdd, "Добавленные", r.AddB.Count);
            lbl(CChg, "Изменённые", r.ChgA.Count);
            lbl(CSame, "Без изменений", r.Same);

            // Deleted takes precedence over changed; an entity in neither set is drawn grey.
            va.Highlight = e => r.DelA.Contains(e) ? CDel : r.ChgA.Contains(e) ? CChg : CSame;
            vb.Highlight = e => r.AddB.Contains(e) ? CAdd : r.ChgB.Contains(e) ? CChg : CSame;
            va.SetDoc(a); vb.SetDoc(b);
            va.SetTool(Tool.Select);
            vb.SetTool(Tool.Select);
            va.ViewChanged += delegate { Sync(va, vb); };
            vb.ViewChanged += delegate { Sync(vb, va); };
            // The splitter is set on Shown because the maximized width is only final then; the
            // union of both extents is used so both drawings fit, with a 5% margin.
            Shown += delegate { split.SplitterDistance = split.Width / 2; BBox bb = a.Extents(0); bb.Add(b.Extents(0)); va.ZoomTo(bb, 1.05); };
        }

        private void Sync(CadViewControl from, CadViewControl to)
        {
            // Without this guard, SetView on the target could raise its ViewChanged and call Sync
            // back toward the source.
            if (syncing) return;
            syncing = true;
            to.SetView(from.Cx, from.Cy, from.Scale);
            syncing = false;
        }

        public static void Start(IWin32Window owner, string first)
        {
            using (Form f = FormUtil.Dialog("Выбор файлов для сравнения", 640, 330))
            {
                var t1 = new TextBox { Left = 120, Top = 16, Width = 400, Text = first ?? "" };
                var t2 = new TextBox { Left = 120, Top = 48, Width = 400 };
                FormUtil.L(f, "Первый файл:", 12, 16, 105); FormUtil.L(f, "Второй файл:", 12, 48, 105);
                var b1 = new Button { Text = "Обзор…", Left = 528, Top = 14, Width = 85 };
                var b2 = new Button { Text = "Обзор…", Left = 528, Top = 46, Width = 85 };
                b1.Click += delegate
                {
                    using (var d = new OpenFileDialog { Filter = "DXF/DWG|*.dxf;*.dwg|Все|*.*" })
                        if (d.ShowDialog(f) == DialogResult.OK) t1.Text = d.FileName;
                };
                b2.Click += delegate
                {
                    using (var d = new OpenFileDialog { Filter = "DXF/DWG|*.dxf;*.dwg|Все|*.*" })
                        if (d.ShowDialog(f) == DialogResult.OK) t2.Text = d.FileName;
                };
                var gb = new GroupBox { Text = "Сравнивать", Left = 12, Top = 84, Width = 300, Height = 160 };
                string[] names = { "Слой", "Цвет", "Тип линии", "Толщина линии", "Геометрические данные" };
                // Checkbox order must match the Run parameters: layer, colour, line type, line
                // weight, geometry; all start checked.
                var cbs = names.Select((x, i) => new CheckBox { Text = x, Left = 12, Top = 22 + i * 26, Width = 260, Checked = true }).ToArray();
                gb.Controls.AddRange(cbs);
                var info = new Label { Left = 330, Top = 92, Width = 280, Height = 140,
                    Text = "Цвета результата:\n● красный — удалённые\n● зелёный — добавленные\n● синий — изменённые\n● серый — без изменений" };
                f.Controls.AddRange(new Control[] { t1, t2, b1, b2, gb, info });
                FormUtil.OkCancel(f, 256, "Сравнить");
                // A cancelled dialog loads nothing.
                if (f.ShowDialog(owner) != DialogResult.OK) return;
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    // Both files are opened before comparing, so a failure in either lands in the
                    // catch below.
                    CadDoc a = Importers.Open(t1.Text), b = Importers.Open(t2.Text);
                    var r = Compare.Run(a, b, cbs[0].Checked, cbs[1].Checked, cbs[2].Checked, cbs[3].Checked, cbs[4].Checked);
                    // Disposing the form also releases the swatch bitmaps through its Disposed
                    // handler.
                    using (CompareForm x = new CompareForm(a, b, r)) x.ShowDialog(owner);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(owner, "Ошибка сравнения:\n" + ex.Message, "Сравнение");
                }
            }
        }
    }
}
