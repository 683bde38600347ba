/*
 * Exposes a read-only summary of the drawing open in a CadViewControl for display in a property
 * grid, grouped by the Category and DisplayName attributes. Every getter reads the control's
 * current document and layout at call time, so values follow layout switches and document changes
 * without any refresh.
 */
using System;
using System.ComponentModel;

namespace CadView
{
    /// <summary>Сводка об открытом чертеже</summary>
    public class DocInfo
    {
        private readonly CadViewControl v;
        public DocInfo(CadViewControl view) { v = view; }

        [Category("Файл"), DisplayName("Имя")]
        public string Name { get { return v.Doc.Title; } }
        [Category("Файл"), DisplayName("Путь")]
        public string Path { get { return v.Doc.FileName; } }
        [Category("Файл"), DisplayName("Версия DXF")]
        public string Version { get { return v.Doc.Version; } }

        [Category("Чертёж"), DisplayName("Текущий лист")]
        public string Layout { get { return v.CurLayout.Name; } }
        [Category("Чертёж"), DisplayName("Объектов на листе")]
        public int Count { get { return v.CurLayout.Entities.Count; } }
        [Category("Чертёж"), DisplayName("Слоёв")]
        public int Layers { get { return v.Doc.Layers.Count; } }
        [Category("Чертёж"), DisplayName("Блоков")]
        public int Blocks { get { return v.Doc.Blocks.Count; } }
        [Category("Чертёж"), DisplayName("Габарит")]
        public string Size
        {
            get
            {
                // Extents are requested by layout index, not by the layout object; an invalid box
                // shows a dash, otherwise sizes get up to three decimals, e.g. 120.5 by 40 gives
                // "120.5 × 40".
                var e = v.Doc.Extents(v.LayoutIndex);
                if (!e.Valid) return "—";
                return e.Width.ToString("0.###") + " × " + e.Height.ToString("0.###");
            }
        }
        [Category("Чертёж"), DisplayName("Не отображено объектов")]
        public int Unsupported { get { return v.Doc.Unsupported; } }

        [Category("3D"), DisplayName("Треугольников")]
        public int Tris { get { return v.Doc.Is3D ? v.Doc.Mesh.TriCount : 0; } }
    }
}
