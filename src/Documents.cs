/*
 * Holds a loaded drawing's tables (layers, line types, text styles, blocks, layouts, image paths)
 * and answers geometry queries about it. Entity bounds are measured by drawing the entity through
 * a BoundsRenderer and are cached per entity, while block bounds are cached on the block itself;
 * InvalidateBounds drops both caches. Prepare is meant to run once the entities are in place: it
 * measures the model with a fine default pixel size, derives a coarser size from the model
 * extents, then clears the caches so later measurements use it. RenderLayout draws one layout
 * through any renderer and skips entities whose cached bounds are not visible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace CadView
{
    public class CadDoc
    {
        public string FileName = "", Version = "";
        public double PdSize; public int PdMode; public int InsUnits;
        public readonly Dictionary<string, Layer> Layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, LineTypeDef> LineTypes = new Dictionary<string, LineTypeDef>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, TextStyle> Styles = new Dictionary<string, TextStyle>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Block> Blocks = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);
        public readonly List<Layout> Layouts = new List<Layout> { new Layout { Name = "Model" } };
        public readonly Dictionary<string, string> ImageDefs = new Dictionary<string, string>(); // имя → путь к файлу рисунка
        public double LtScale = 1, DimScale = 1, DimAsz = 2.5;
        public int Unsupported;
        public readonly Dictionary<string, int> UnsupportedTypes = new Dictionary<string, int>();
        public Mesh3D Mesh;
        public bool IsRaster;
        public bool Is3D { get { return Mesh != null && Mesh.TriCount > 0; } }

        readonly Dictionary<Entity, BBox> bounds = new Dictionary<Entity, BBox>();
        /// <summary>
        /// coarse is the pixel size used for bounds measurement and stays 0 until Prepare sets it;
        /// diag of -1 means Diag has not been computed yet.
        /// </summary>
        double coarse; double diag = -1;

        /// <summary>
        /// Seeds layer "0", CONTINUOUS and STANDARD; GetStyle falls back to Styles["STANDARD"], so
        /// that entry must stay present.
        /// </summary>
        public CadDoc()
        {
            Layers["0"] = new Layer { Name = "0" };
            LineTypes["CONTINUOUS"] = new LineTypeDef { Name = "CONTINUOUS", Desc = "Solid line" };
            Styles["STANDARD"] = new TextStyle { Name = "STANDARD", FontFile = "arial.ttf" };
        }

        public string Title { get { return !string.IsNullOrEmpty(FileName) ? Path.GetFileName(FileName) : "Новый"; } }

        public Layer GetLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) name = "0";
            Layer a;
            // Unknown names are created and stored on lookup, so even a read through GetLayer can
            // add to Layers.
            if (!Layers.TryGetValue(name, out a)) { a = new Layer { Name = name }; Layers[name] = a; }
            return a;
        }
        public TextStyle GetStyle(string name) { TextStyle s; return name != null && Styles.TryGetValue(name, out s) ? s : Styles["STANDARD"]; }
        public Block GetBlock(string name) { Block b; return name != null && Blocks.TryGetValue(name, out b) ? b : null; }

        public void InvalidateBounds(Entity e = null)
        {
            // A full reset also clears every block's cached local box.
            if (e == null) { bounds.Clear(); foreach (var b in Blocks.Values) b.local = null; }
            else bounds.Remove(e);
        }
        // Габарит объекта (с учётом блоков, штриховок, масштабов) — через прогон рисователя.
        public BBox Bounds(Entity e)
        {
            BBox b;
            if (bounds.TryGetValue(e, out b)) return b;
            var r = new BoundsRenderer { PixelSize = coarse > 0 ? coarse : 1e-3 };
            // Drawing errors are swallowed, and whatever box was gathered before the failure,
            // possibly empty, is still cached.
            try { e.Draw(new DrawCtx { R = r, Doc = this, Opt = new RenderOptions(), IgnoreVis = true }); }
            catch { }
            b = r.Box;
            bounds[e] = b;
            return b;
        }
        public BBox BlockBounds(Block blk)
        {
            if (blk.local != null) return blk.local.Value;
            // Storing Empty before drawing means a reference back to this block during its own
            // draw gets the empty box instead of recursing without end.
            blk.local = BBox.Empty;
            var r = new BoundsRenderer { PixelSize = coarse > 0 ? coarse : 1e-3 };
            var ctx = new DrawCtx { R = r, Doc = this, Opt = new RenderOptions(), Depth = 1, InsertLayer = "0", IgnoreVis = true };
            // Attribute definitions are left out of a block's extent.
            foreach (var e in blk.Entities) if (!(e is AttDefE)) try { e.Draw(ctx); } catch { }
            blk.local = r.Box;
            return r.Box;
        }
        public BBox Extents(int layout)
        {
            BBox b = BBox.Empty;
            if (layout < 0 || layout >= Layouts.Count) return b;
            foreach (var e in Layouts[layout].Entities)
            {
                if (e is ViewportE && ((ViewportE)e).Id == 1) continue;   // служебный видовой экран пропускаем
                // Entities on hidden layers and rays do not count toward the extents.
                if (!GetLayer(e.Layer).Visible || e is RayE) continue;
                b.Add(Bounds(e));
            }
            return b;
        }

        public double Diag
        {
            get
            {
                if (diag < 0)
                {
                    BBox b = Extents(0);
                    // Example: extents 300 by 400 give a diagonal of 500; any diagonal below 1
                    // becomes 1, and a layout with no valid extents gives 1000.
                    diag = b.Valid ? Math.Max(1, Math.Sqrt(b.Width * b.Width + b.Height * b.Height)) : 1000;
                }
                return diag;
            }
        }

        // Уточнить габариты: пиксельный размер зависит от размера чертежа
        public void Prepare()
        {
            coarse = 0; InvalidateBounds();
            BBox b = Extents(0);
            // Example: a model 6000 wide and 2000 tall gives a pixel size of 6000 / 3000 = 2;
            // empty or zero-size extents fall back to 0.01.
            coarse = b.Valid ? Math.Max(b.Width, b.Height) / 3000.0 : 0.01;
            if (coarse <= 0) coarse = 0.01;
            // Clearing again discards the boxes just measured with the fine default size so they
            // are remeasured at the coarse size; diag is reset to match the new extents.
            InvalidateBounds(); diag = -1;
        }

        // Отрисовать лист (0 = Model) через заданный рисователь (на экран или в файл); m — общий множитель
        public int RenderLayout(Renderer r, int layout, RenderOptions opt, Func<Entity, Color?> over = null, M2? m = null)
        {
            if (layout < 0 || layout >= Layouts.Count) return 0;
            var ctx = new DrawCtx { R = r, Doc = this, Opt = opt, M = m ?? M2.Identity };
            int n = 0;
            foreach (var e in Layouts[layout].Entities)
            {
                if (r.Abort) break;
                // When a multiplier is given, the cached bounds are transformed by it before the
                // visibility test, matching the M placed in the draw context.
                if (!r.Visible(m != null ? Bounds(e).Transform(m.Value) : Bounds(e))) continue;
                ctx.Override = over != null ? over(e) : null;
                // The returned count includes only entities whose Draw finished without an
                // exception; the loop stops early once the renderer sets Abort.
                try { e.Draw(ctx); n++; } catch { }
            }
            return n;
        }

        public IEnumerable<Entity> AllEntities()
        {
            foreach (var layout in Layouts) foreach (var e in layout.Entities) yield return e;
            foreach (var blk in Blocks.Values) foreach (var e in blk.Entities) yield return e;
        }

        public void NoteUnsupported(string type)
        {
            Unsupported++;
            // For a type not seen before TryGetValue leaves n at 0, so the count starts at 1.
            int n; UnsupportedTypes.TryGetValue(type, out n);
            UnsupportedTypes[type] = n + 1;
        }
    }
}
