/*
 * Builds a navigation tree over the document shown by a CadViewControl and turns clicks on it into
 * view actions. Fill rebuilds every node from the control's document and current layout, and each
 * node's Tag decides what a click does. An int switches layout, a mesh part toggles visibility,
 * and an entity, type name or block selects matching entities and zooms to them. Entity lists per
 * type load only when their node is first expanded, and SelectionMade tells listeners that the
 * selection or layout changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace CadView
{
    /// <summary>Left panel: document structure tree (layers, blocks, entity types).</summary>
    public class StructurePanel : Panel
    {
        private readonly TreeView tree = new TreeView
        {
            Dock = DockStyle.Fill,
            HideSelection = false,
            BorderStyle = BorderStyle.None
        };
        /// <summary>
        /// Set by Fill and read by later expand and pick events; until Fill is called with a
        /// control, both events do nothing.
        /// </summary>
        private CadViewControl view;
        public event EventHandler SelectionMade;

        public StructurePanel()
        {
            Controls.Add(tree);
            tree.AfterSelect += (s, e) => OnPick(e.Node);
            tree.BeforeExpand += (s, e) => Expand(e.Node);
        }

        public void Fill(CadViewControl v)
        {
            view = v;
            // Passing null, or a control without a document, leaves the tree empty.
            tree.BeginUpdate();
            tree.Nodes.Clear();
            if (v != null && v.Doc != null)
            {
                CadDoc d = v.Doc;
                // The version code is shown as a release name when VersionName knows it, otherwise
                // unchanged.
                TreeNode root = tree.Nodes.Add(d.Title + (string.IsNullOrEmpty(d.Version) ? "" : "  (" + VersionName(d.Version) + ")"));
                if (d.Is3D)
                {
                    TreeNode m = root.Nodes.Add("3D-модель: " + d.Mesh.TriCount.ToString("N0") + " треугольников");
                    foreach (Mesh3D.Part p in d.Mesh.Parts)
                        m.Nodes.Add(new TreeNode(p.Name + " (" + p.Count.ToString("N0") + ")") { Tag = p, Checked = p.Visible });
                }
                TreeNode sheets = root.Nodes.Add("Листы (" + d.Layouts.Count + ")");
                // Sheet nodes carry their layout index as an int Tag, which OnPick uses to switch
                // sheets.
                for (int i = 0; i < d.Layouts.Count; i++)
                    sheets.Nodes.Add(new TreeNode(d.Layouts[i].Name + " — " + d.Layouts[i].Entities.Count.ToString("N0") + " объектов") { Tag = i });
                // The layers node gets no children and no Tag, so picking it does nothing.
                root.Nodes.Add("Слои (" + d.Layers.Count + ")");
                { TreeNode l = root.Nodes.Add("Блоки (" + d.Blocks.Count(b => !b.Key.StartsWith("*")) + " + анонимных "
                        + d.Blocks.Count(b => b.Key.StartsWith("*")) + ")");
                    // Anonymous blocks, whose names start with "*", are only counted. Named blocks
                    // are listed alphabetically, at most 2000, and their Tag selects the inserts
                    // of that block.
                    foreach (Block b in d.Blocks.Values.Where(b => !b.Name.StartsWith("*")).OrderBy(b => b.Name).Take(2000))
                        l.Nodes.Add(new TreeNode(b.Name + " (" + b.Entities.Count + ")") { Tag = b });
                }
                { TreeNode l = root.Nodes.Add("Объекты листа «" + v.CurLayout.Name + "» (" + v.CurLayout.Entities.Count.ToString("N0") + ")");
                    // Groups run from the most to the least frequent type. Each gets a single
                    // placeholder child so the tree shows an expand box without listing any
                    // entities yet.
                    foreach (IGrouping<string, Entity> g in v.CurLayout.Entities.GroupBy(e => e.Type).OrderByDescending(g => g.Count()))
                    {
                        TreeNode n = new TreeNode(g.Key + " (" + g.Count().ToString("N0") + ")") { Tag = g.Key };
                        n.Nodes.Add(new TreeNode("…") { Tag = "lazy" });
                        l.Nodes.Add(n);
                    }
                    // The summary lists at most the eight most frequent undrawn types, each as
                    // name ×count.
                    if (d.Unsupported > 0)
                        root.Nodes.Add("Не отображается: " + string.Join(", ", d.UnsupportedTypes.OrderByDescending(x => x.Value).Take(8).Select(x => x.Key + " ×" + x.Value)));
                    root.Expand(); l.Expand(); sheets.Expand();
                }
            }
            tree.EndUpdate();
        }

        /// <summary>
        /// Maps known drawing-version codes to release names; unknown codes pass through unchanged.
        /// </summary>
        private static string VersionName(string v)
        {
            switch (v)
            {
                case "AC1009": return "R12";
                case "AC1012": return "R13";
                case "AC1014": return "R14";
                case "AC1015": return "AutoCAD 2000";
                case "AC1018": return "AutoCAD 2004";
                case "AC1021": return "AutoCAD 2007";
                case "AC1024": return "AutoCAD 2010";
                case "AC1027": return "AutoCAD 2013";
                case "AC1032": return "AutoCAD 2018";
                default: return v;
            }
        }

        private void Expand(TreeNode n)
        {
            // Loading happens only while the placeholder is the sole child, so the list is built
            // on the first expansion and kept afterwards.
            if (n.Nodes.Count == 1 && "lazy".Equals(n.Nodes[0].Tag) && view != null)
            {
                n.Nodes.Clear();
                string type = n.Tag as string;
                // At most 500 entities are listed. Each label adds the handle and layer, plus the
                // text, the first 40 characters of multiline text, or the block name.
                foreach (Entity e in view.CurLayout.Entities.Where(x => x.Type == type).Take(500))
                {
                    string label = e.Type + (string.IsNullOrEmpty(e.Handle) ? "" : " #" + e.Handle) + "  [" + e.Layer + "]";
                    TextE t = e as TextE;
                    if (t != null) label += "  «" + t.Shown + "»";
                    MTextE mt = e as MTextE;
                    if (mt != null) label += "  «" + (mt.Plain.Length > 40 ? mt.Plain.Substring(0, 40) + "…" : mt.Plain) + "»";
                    InsertE ins = e as InsertE;
                    if (ins != null) label += "  " + ins.Name;
                    n.Nodes.Add(new TreeNode(label) { Tag = e });
                }
                // The trailing note node has no Tag, so picking it selects nothing.
                if (view.CurLayout.Entities.Count(x => x.Type == type) > 500) n.Nodes.Add("… показаны первые 500");
            }
        }

        private void OnPick(TreeNode n)
        {
            if (view == null || n == null) return;
            Entity e = n.Tag as Entity;
            string type = n.Tag as string;
            Block blk = n.Tag as Block;
            // Switching sheets rebuilds the whole tree, because the entity groups depend on the
            // current layout.
            if (n.Tag is int) { view.SetLayout((int)n.Tag); Fill(view); if (SelectionMade != null) SelectionMade(this, EventArgs.Empty); return; }
            Mesh3D.Part part = n.Tag as Mesh3D.Part;
            // Mesh parts toggle visibility instead of selecting; the node text marks hidden parts.
            if (part != null) { part.Visible = !part.Visible; n.Text = part.Name + (part.Visible ? "" : " (скрыта)"); view.Redraw(true); return; }
            List<Entity> sel = null;
            // The placeholder node is also tagged with a string, which is why "lazy" is excluded
            // from type selection below.
            if (e != null) sel = new List<Entity>() { e };
            else if (type != null && type != "lazy") sel = view.CurLayout.Entities.Where(x => x.Type == type).ToList();
            else if (blk != null) sel = view.CurLayout.Entities.OfType<InsertE>().Where(x => x.Name == blk.Name).Cast<Entity>().ToList();
            // Nodes without a usable Tag, such as the root and the group headers, stop here and
            // leave the selection untouched.
            if (sel == null) return;
            view.Selection.Clear(); view.Selection.AddRange(sel);
            BBox b = BBox.Empty;
            // Bounds are merged from at most the first 20000 selected entities.
            foreach (Entity x in sel.Take(20000)) b.Add(view.Doc.Bounds(x));
            // A single entity is framed loosely (factor 2.5) and a group tightly (1.1). An empty
            // selection, or one without valid bounds, only repaints.
            if (sel.Count > 0 && b.Valid) view.ZoomTo(b, sel.Count == 1 ? 2.5 : 1.1); else view.Invalidate();
            if (SelectionMade != null) SelectionMade(this, EventArgs.Empty);
        }
    }
}
