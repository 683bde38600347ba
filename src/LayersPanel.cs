/*
 * Shows a document's layers in a checkable list with a colour swatch and the number of entities on
 * each layer across all layouts. Fill rebuilds the list from the view passed to it and remembers
 * that view; the toolbar buttons, checkboxes and double-click then edit that view's Layer objects
 * directly. Edits that change layers go through Raise, which marks the view modified, redraws it
 * and fires Changed. The filling flag mutes ItemChecked while Fill sets checkboxes, so rebuilding
 * the list does not write back into the layers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CadView
{
    // Панель диспетчера слоёв: включение/выключение геометрии, свойства
    public class LayersPanel : Panel
    {
        readonly ListView list = new ListView
        {
            Dock = DockStyle.Fill,
            View = System.Windows.Forms.View.Details,
            CheckBoxes = true,
            FullRowSelect = true,
            HideSelection = false,
            BorderStyle = BorderStyle.None
        };
        readonly ImageList colors = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
        CadViewControl view;
        /// <summary>
        /// True only while Fill is rebuilding the items.
        /// </summary>
        bool filling;
        public event EventHandler Changed;

        public LayersPanel()
        {
            list.Columns.Add("Слой", 150);
            list.Columns.Add("Объектов", 70, HorizontalAlignment.Right);
            list.SmallImageList = colors;
            var bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Renderer = new FlatRenderer(), Dock = DockStyle.Top };
            bar.Items.Add(new ToolStripButton("Все вкл.", null, (s, e) => SetAll(true)) { DisplayStyle = ToolStripItemDisplayStyle.Text });
            bar.Items.Add(new ToolStripButton("Все выкл.", null, (s, e) => SetAll(false)) { DisplayStyle = ToolStripItemDisplayStyle.Text });
            bar.Items.Add(new ToolStripButton("Инверсия", null, (s, e) => Invert()) { DisplayStyle = ToolStripItemDisplayStyle.Text });
            bar.Items.Add(new ToolStripButton("Выделить объекты", null, (s, e) => SelectObjects())
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                ToolTipText = "Выделить все объекты выбранного слоя"
            });
            Controls.Add(list);
            Controls.Add(bar);

            list.ItemChecked += (s, e) =>
            {
                if (filling || view == null) return;
                var lay = view.Doc.GetLayer(e.Item.Text);
                lay.Off = !e.Item.Checked;
                // Checking a layer also thaws it, while unchecking only sets Off and leaves Frozen
                // as it was.
                if (e.Item.Checked) lay.Frozen = false;
                Raise();
            };
            list.DoubleClick += (s, e) =>
            {
                if (list.SelectedItems.Count == 0 || view == null) return;
                var lay = view.Doc.GetLayer(list.SelectedItems[0].Text);
                using (var dlg = new ColorDialog { Color = lay.Rgb, FullOpen = true })
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        // TrueColor keeps the 24-bit RGB with the alpha byte masked off, and Color
                        // gets the nearest palette index; Fill is rerun so the swatch shows the
                        // new colour.
                        lay.TrueColor = dlg.Color.ToArgb() & 0xFFFFFF;
                        lay.Color = Aci.Nearest(dlg.Color);
                        Fill(view);
                        Raise();
                    }
            };
        }

        void Raise()
        {
            view.Modified = true;
            view.Redraw(false);
            if (Changed != null) Changed(this, EventArgs.Empty);
        }

        public void Fill(CadViewControl v)
        {
            view = v;
            filling = true;
            list.BeginUpdate();
            list.Items.Clear();
            // Images are cleared together with the items because each item points at its swatch by
            // position in this list.
            colors.Images.Clear();
            if (v != null && v.Doc != null)
            {
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in v.Doc.Layouts.SelectMany(l => l.Entities))
                {
                    int c;
                    // Only layout entities are counted, not block contents; a layer with no
                    // entities shows 0, and an entity naming a layer missing from Layers is
                    // counted but never listed.
                    counts.TryGetValue(e.Layer, out c);
                    counts[e.Layer] = c + 1;
                }
                foreach (var l in v.Doc.Layers.Values.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    var bmp = new Bitmap(16, 16);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        using (var b = new SolidBrush(l.Rgb)) g.FillRectangle(b, 2, 2, 12, 12);
                        g.DrawRectangle(Pens.Gray, 2, 2, 11, 11);
                    }
                    colors.Images.Add(bmp);
                    int n; counts.TryGetValue(l.Name, out n);
                    // The new swatch was just appended, so its index is Count - 1.
                    var item = new ListViewItem(new[] { l.Name, n.ToString() }) { Checked = l.Visible, ImageIndex = colors.Images.Count - 1 };
                    // Frozen layers are drawn in steel blue to set them apart from merely
                    // switched-off ones.
                    if (l.Frozen) item.ForeColor = Color.SteelBlue;
                    list.Items.Add(item);
                }
            }
            list.EndUpdate();
            filling = false;
        }
        void SetAll(bool on)
        {
            if (view == null) return;
            // Turning all on also thaws every layer; turning all off leaves Frozen untouched.
            foreach (var l in view.Doc.Layers.Values) { l.Off = !on; if (on) l.Frozen = false; }
            Fill(view);
            Raise();
        }
        void Invert()
        {
            if (view == null) return;
            // Off takes the former visibility, so a visible layer is switched off and a hidden one
            // switched on; every layer is thawed either way.
            foreach (var l in view.Doc.Layers.Values) { bool was = l.Visible; l.Off = was; l.Frozen = false; }
            Fill(view);
            Raise();
        }
        void SelectObjects()
        {
            if (view == null || list.SelectedItems.Count == 0) return;
            var names = new HashSet<string>(list.SelectedItems.Cast<ListViewItem>().Select(i => i.Text), StringComparer.OrdinalIgnoreCase);
            // The selection is replaced, not extended, with the current layout's entities on the
            // selected layers; since no layer changes, only Invalidate and Changed run, not Raise.
            view.Selection.Clear();
            view.Selection.AddRange(view.CurLayout.Entities.Where(e => names.Contains(e.Layer)));
            view.Invalidate();
            if (Changed != null) Changed(this, EventArgs.Empty);
        }
    }
}
