/*
 * A file browser window that shows a rendered thumbnail for each supported drawing file in a
 * folder. Choosing a tree node, pressing Enter or Перейти in the path box, typing a search term or
 * changing the size slider all lead to LoadDir. LoadDir fills the list with placeholder icons and
 * starts a background thread that renders previews and posts them back to the UI thread. Each load
 * increments generation, and the worker and its callbacks compare it with the value they captured,
 * so images from an earlier load are dropped instead of reaching the current list. Double-clicking
 * a file raises OpenFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace CadView
{
    // ================= File browser with embedded previews =================
    public class ThumbsForm : Form
    {
        readonly TreeView folders;
        readonly ListView view;
        readonly ImageList images;
        readonly TextBox path, search;
        readonly TrackBar size;
        /// <summary>
        /// 256-pixel renders keyed case-insensitively by path and kept for the form's lifetime, so
        /// revisiting a folder or resizing only rescales; guarded by lock(cache) because worker
        /// threads read and write it.
        /// </summary>
        readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        Thread worker;
        /// <summary>
        /// Load token: LoadDir and FormClosing increment it, and a worker stops once it differs
        /// from the value it was started with.
        /// </summary>
        int generation;
        /// <summary>
        /// Raised with the full path when a file item, not a folder, is double-clicked.
        /// </summary>
        public event Action<string> OpenFile;

        public ThumbsForm(string start)
        {
            Text = "Эскизы"; Width = 1150; Height = 760; StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9f);
            folders = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
            view = new ListView { Dock = DockStyle.Fill, View = View.LargeIcon, BackColor = Color.White };
            images = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(160, 160) };
            view.LargeImageList = images;
            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
            split.Panel1.Controls.Add(folders); split.Panel2.Controls.Add(view);
            Load += (s, e) => { split.SplitterDistance = 260; };
            var top = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Renderer = new FlatRenderer() };
            path = new TextBox { Width = 600 };
            search = new TextBox { Width = 160 };
            size = new TrackBar { Minimum = 64, Maximum = 256, Value = 160, TickFrequency = 32, Width = 160, AutoSize = false, Height = 24 };
            // GetParent returns null at a drive root, so the button does nothing there.
            top.Items.Add(new ToolStripButton("↑ Вверх", null, (s, e) => { var d = Directory.GetParent(path.Text); if (d != null) LoadDir(d.FullName); }));
            top.Items.Add(new ToolStripControlHost(path));
            top.Items.Add(new ToolStripButton("Перейти", null, (s, e) => LoadDir(path.Text)));
            top.Items.Add(new ToolStripSeparator());
            top.Items.Add(new ToolStripLabel("Поиск:"));
            top.Items.Add(new ToolStripControlHost(search));
            var bottom = new StatusStrip();
            bottom.Items.Add(new ToolStripLabel("Размер:"));
            bottom.Items.Add(new ToolStripControlHost(size));
            Controls.Add(split); Controls.Add(top); Controls.Add(bottom);
            // Drives that are not ready are left out; every folder node starts with an untagged
            // "…" child so the expand arrow appears before its subfolders are read.
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                var n = new TreeNode(d.Name) { Tag = d.RootDirectory.FullName };
                n.Nodes.Add("…"); folders.Nodes.Add(n);
            }
            var home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // Each entry is inserted at index 0, so Документы ends up first and Рабочий стол
            // second, above the drives.
            foreach (var x in new[] { new KeyValuePair<string, string>("Рабочий стол", desk), new KeyValuePair<string, string>("Документы", home) })
            {
                var n = new TreeNode(x.Key) { Tag = x.Value }; n.Nodes.Add("…"); folders.Nodes.Insert(0, n);
            }
            folders.BeforeExpand += (s, e) => ExpandNode(e.Node);
            folders.AfterSelect += (s, e) => { var p = e.Node.Tag as string; if (p != null) LoadDir(p); };
            view.DoubleClick += (s, e) =>
            {
                if (view.SelectedItems.Count == 0) return;
                var p = (string)view.SelectedItems[0].Tag;
                if (Directory.Exists(p)) LoadDir(p); else if (OpenFile != null) OpenFile(p);
            };
            // While the thumb is dragged the slider holds mouse capture, so only MouseUp reloads
            // once at the end; keyboard changes apply at once.
            size.ValueChanged += (s, e) => { if (!size.Capture) ApplySize(); };
            size.MouseUp += (s, e) => ApplySize();
            // Each keystroke reloads the folder; the filter applies to files only, folders are
            // always listed.
            search.TextChanged += (s, e) => LoadDir(path.Text);
            path.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) LoadDir(path.Text); };
            // Makes a running worker stop at its next check and discard any callbacks still
            // queued.
            FormClosing += (s, e) => { generation++; };
            // Falls back to the desktop when start is null or does not exist.
            Shown += (s, e) => LoadDir(Directory.Exists(start ?? "") ? start : desk);
        }

        void ExpandNode(TreeNode n)
        {
            // Only a node whose single child is the untagged placeholder gets filled; real
            // children carry a path in Tag, so later expansions leave the node alone. If listing
            // fails the placeholder is already gone and the node stays empty.
            if (n.Nodes.Count != 1 || n.Nodes[0].Tag != null) return;
            n.Nodes.Clear();
            try
            {
                foreach (var d in Directory.GetDirectories((string)n.Tag).OrderBy(x => x))
                {
                    // Hidden folders, and folders whose attributes cannot be read, are skipped.
                    try { if ((new DirectoryInfo(d).Attributes & FileAttributes.Hidden) != 0) continue; } catch { continue; }
                    var c = new TreeNode(Path.GetFileName(d)) { Tag = d };
                    c.Nodes.Add(new TreeNode("…"));
                    n.Nodes.Add(c);
                }
            }
            catch { }
        }

        void ApplySize()
        {
            int s = size.Value;
            // Dropping every image and rebuilding through LoadDir recreates the placeholders and
            // thumbnails at the new size, while cached 256-pixel renders are reused.
            images.Images.Clear();
            images.ImageSize = new Size(s, s);
            LoadDir(path.Text);
        }

        void LoadDir(string dir)
        {
            // A path that does not exist is ignored and the current list stays as it is.
            if (!Directory.Exists(dir)) return;
            path.Text = dir;
            int gen = ++generation;
            view.BeginUpdate();
            view.Items.Clear();
            images.Images.Clear();
            int s = images.ImageSize.Width;
            // Re-added after every Clear because items refer to these images by the keys "folder"
            // and "wait".
            images.Images.Add("folder", Placeholder(s, "📁", Color.FromArgb(250, 230, 160)));
            images.Images.Add("wait", Placeholder(s, "…", Color.FromArgb(235, 238, 242)));
            var todo = new List<string>();
            try
            {
                foreach (var d in Directory.GetDirectories(dir).OrderBy(x => x))
                    view.Items.Add(new ListViewItem(Path.GetFileName(d), "folder") { Tag = d });
                foreach (var f in Directory.GetFiles(dir).Where(Importers.Supported).OrderBy(x => x))
                {
                    // Case-insensitive substring match against the file name.
                    if (search.Text.Length > 0 && Path.GetFileName(f).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    view.Items.Add(new ListViewItem(Path.GetFileName(f), "wait") { Tag = f });
                    todo.Add(f);
                }
            }
            catch (Exception ex) { view.Items.Add(ex.Message); }
            view.EndUpdate();
            // The previous worker is not stopped here; it exits at its next generation check.
            // Being a background thread, it does not keep the process alive after the window
            // closes.
            worker = new Thread(() => Generate(todo, s, gen)) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        static Bitmap Placeholder(int s, string t, Color c)
        {
            var b = new Bitmap(s, s);
            using (var g = Graphics.FromImage(b))
            {
                // For s = 160 the square spans 20 to 140 and the glyph uses a 40-point font.
                using (var brush = new SolidBrush(c)) g.FillRectangle(brush, s / 8, s / 8, s * 3 / 4, s * 3 / 4);
                using (var f = new Font("Segoe UI Emoji", s / 4f))
                using (var fm = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(t, f, Brushes.DimGray, new RectangleF(0, 0, s, s), fm);
            }
            return b;
        }

        void Generate(List<string> todo, int s, int gen)
        {
            foreach (var f in todo)
            {
                if (gen != generation) return;
                Bitmap big;
                lock (cache) cache.TryGetValue(f, out big);
                if (big == null)
                {
                    try
                    {
                        // Shift binds tighter than >, so files over 40 << 20 = 41,943,040 bytes
                        // get the "!" placeholder without being opened; any exception from Thumb
                        // gives "?". Both are cached, so a failing file is not retried.
                        big = new FileInfo(f).Length > 40L << 20 ? Placeholder(256, "!", Color.MistyRose) : Thumb(f, 256);
                    }
                    catch { big = Placeholder(256, "?", Color.MistyRose); }
                    lock (cache) cache[f] = big;
                }
                var small = new Bitmap(s, s);
                using (var g = Graphics.FromImage(small))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    // An older worker may be drawing the same cached bitmap at the same moment,
                    // and a GDI+ Bitmap cannot be used from two threads at once.
                    lock (big) g.DrawImage(big, 0, 0, s, s);
                }
                try
                {
                    // BeginInvoke throws once the window handle is gone, which ends the worker.
                    // The callback checks generation again on the UI thread because a new load can
                    // start between posting and running; the first item whose Tag matches the path
                    // gets the image.
                    BeginInvoke(new Action(() =>
                    {
                        if (gen != generation) return;
                        images.Images.Add(f, small);
                        foreach (ListViewItem it in view.Items)
                            if ((string)it.Tag == f) { it.ImageKey = f; break; }
                    }));
                }
                catch { return; }
            }
        }

        /// <summary>
        /// Documents flagged 3D whose entities are all faces or meshes (also true when there are
        /// none) are rendered through Viewer3D at full size. Everything else is drawn by
        /// Exporter.RenderBitmap into an area 8 pixels smaller placed at (4,4), leaving a white
        /// margin inside the silver frame; for s = 256 that is 248 by 248.
        /// </summary>
        public static Bitmap Thumb(string f, int s)
        {
            var doc = Importers.Open(f);
            var b = new Bitmap(s, s);
            using (var g = Graphics.FromImage(b))
            {
                g.Clear(Color.White);
                if (doc.Is3D && doc.Layouts.All(l => l.Entities.All(e => e is Face3DE || e is MeshE)))
                {
                    var vr = new Viewer3D { Bg = Color.White };
                    vr.SetMesh(doc.Mesh);
                    using (var il = vr.Render(s, s))
                        g.DrawImage(il, 0, 0);
                }
                else
                {
                    using (var im = Exporter.RenderBitmap(doc, 0, s - 8, s - 8, new ExportOptions { UseLineWeights = false }))
                        g.DrawImage(im, 4, 4);
                }
                g.DrawRectangle(Pens.Silver, 0, 0, s - 1, s - 1);
            }
            return b;
        }
    }
}
