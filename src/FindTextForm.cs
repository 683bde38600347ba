/*
 * Finds text in the current layout of a view, including text and attributes inside nested block
 * inserts, and lists the matches. Search walks the entities recursively with an accumulated
 * transform and measures each match by drawing it into a BoundsRenderer. It stores the resulting
 * box in the item's Tag, and the selection handler zooms the view to that box and places a marker
 * at its centre.
 */
using System;
using System.Windows.Forms;

namespace CadView
{
    /// <summary>Поиск текста в текущем видовом экране с переходом к найденному.</summary>
    public class FindTextForm : Form
    {
        /// <summary>
        /// Doc and CurLayout are read when Search runs, so the results reflect the layout shown at
        /// that moment.
        /// </summary>
        readonly CadViewControl view;
        readonly TextBox q = new TextBox { Left = 12, Top = 12, Width = 330 };
        readonly ListView res = new ListView { Left = 12, Top = 44, Width = 520, Height = 300, View = View.Details, FullRowSelect = true, HideSelection = false };
        readonly CheckBox caseS = new CheckBox { Text = "С учётом регистра", Left = 350, Top = 13, Width = 140 };

        public FindTextForm(CadViewControl v)
        {
            view = v;
            Text = "Найти текст"; Width = 560; Height = 400;
            StartPosition = FormStartPosition.CenterParent; Font = new System.Drawing.Font("Segoe UI", 9f);
            ShowInTaskbar = false; FormBorderStyle = FormBorderStyle.SizableToolWindow;
            var go = new Button { Text = "Найти", Left = 470, Top = 10, Width = 62 };
            res.Columns.Add("Текст", 330); res.Columns.Add("Тип", 70); res.Columns.Add("Слой", 100);
            Controls.AddRange(new Control[] { q, caseS, go, res });
            // Makes Enter run the search.
            AcceptButton = go;
            go.Click += (s, e) => Search();
            res.SelectedIndexChanged += (s, e) =>
            {
                if (res.SelectedItems.Count == 0) return;
                // Every Tag is a BBox set by the add delegate.
                var box = (BBox)res.SelectedItems[0].Tag;
                view.ZoomTo(box, 4); view.ShowMarker(box.Center);
            };
        }

        void Search()
        {
            res.Items.Clear();
            var cmp = caseS.Checked ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string needle = q.Text;
            // An empty query clears the results and stops.
            if (needle.Length == 0) return;
            var doc = view.Doc;
            var opt = new RenderOptions();
            Action<string, string, string, BBox> add = (t, type, layer, b) =>
            {
                // Results stop at 2000 items. The walk still continues, but later matches are
                // dropped.
                if (res.Items.Count < 2000)
                    res.Items.Add(new ListViewItem(new[] { t, type, layer }) { Tag = b });
            };
            // Declared as null first so that the lambda can call itself for block contents.
            Action<System.Collections.Generic.IEnumerable<Entity>, M2, int> walk = null;
            walk = (list, m, depth) =>
            {
                foreach (Entity e in list)
                {
                    string txt = null;
                    if (e is TextE t) txt = t.Shown;
                    if (e is MTextE mt) txt = mt.Plain;
                    if (e is DimensionE dm) txt = dm.Text;
                    if (txt != null && txt.IndexOf(needle, cmp) >= 0)
                    {
                        // The entity is drawn through the accumulated matrix m, so the box is in
                        // layout coordinates even for text inside blocks.
                        var b = new BoundsRenderer { PixelSize = 0.001 };
                        e.Draw(new DrawCtx { R = b, Doc = doc, Opt = opt, M = m, IgnoreVis = true });
                        add(txt, e.Type, e.Layer, b.Box);
                    }
                    // The depth limit bounds the recursion. The top layout is depth 0, so block
                    // contents are walked down to depth 6 and then no further, even for a block
                    // that contains itself.
                    if (e is InsertE ins && depth < 6)
                    {
                        // A null attribute value is treated as empty and never matches.
                        foreach (AttribE a in ins.Attribs)
                            if ((a.Value ?? "").IndexOf(needle, cmp) >= 0)
                            {
                                var b = new BoundsRenderer();
                                a.Draw(new DrawCtx { R = b, Doc = doc, Opt = opt, M = m, IgnoreVis = true });
                                add(a.Value, "ATTRIB", a.Layer, b.Box);
                            }
                        var blk = doc.GetBlock(ins.Name);
                        // Composes the current matrix with the insert's block matrix for the
                        // nested walk. Inserts whose block is not found are skipped.
                        if (blk != null) walk(blk.Entities, m * ins.BlockMatrix(blk, 0, 0), depth + 1);
                    }
                }
            };
            walk(view.CurLayout.Entities, M2.Identity, 0);
            // The count shown is capped at 2000 by the add delegate.
            Text = "Найти текст — найдено: " + res.Items.Count;
        }
    }
}
