using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace CadView
{
    /// <summary>Контекст отрисовки: цели, преобразование, унаследованные свойства вставки</summary>
    public class DrawCtx
    {
        public Renderer R;
        public CadDoc Doc;
        public RenderOptions Opt;
        public M2 M = M2.Identity;       // локальные координаты объекта -> координаты вывода
        public Color? BlockColor;       // ACI 0 внутри блока при вставке наследует цвет вставки
        public int BlockLw = 25;        // ByBlock lineweight
        public string BlockLtype = "CONTINUOUS";
        public string InsertLayer;      // слой вставки для объектов слоя 0
        public int Depth;
        public Color? Override;         // принудительный цвет (подсветка выделения)
        public bool InViewport;         // отрисовка через видовой экран листа
        public bool IgnoreVis;          // рисовать объекты невидимых слоёв

        /// <summary>Размер пикселя в локальных координатах</summary>
        public double Pix
        {
            get
            {
                double s = M.ScaleFactor;
                // A degenerate transform with near-zero scale falls back to the raw pixel size
                // instead of dividing by almost zero.
                return s > 1e-300 ? R.PixelSize / s : R.PixelSize;
            }
        }

        /// <summary>
        /// A child context replaces the inherited block colour, layer, weight and line type, but
        /// keeps Override, InViewport and IgnoreVis. Depth grows by one per nesting level.
        /// </summary>
        public DrawCtx Child(M2 m, Color? bc, string layer, int lw, string lt)
        {
            return new DrawCtx { R = R, Doc = Doc, Opt = Opt, M = m, BlockColor = bc, InsertLayer = layer,
                BlockLw = lw, BlockLtype = lt, Depth = Depth + 1, Override = Override, InViewport = InViewport, IgnoreVis = IgnoreVis };
        }
        /// <summary>Фактический слой объекта с учётом вставки</summary>
        public string EffLayerName(Entity e)
        {
            // Only entities on layer "0" take the layer of the enclosing insert.
            return (e.Layer == "0" && InsertLayer != null) ? InsertLayer : e.Layer;
        }
        public Layer EffLayer(Entity e) { return Doc.GetLayer(EffLayerName(e)); }
        public bool Visible(Entity e)
        {
            if (e.Invisible) return false;
            if (IgnoreVis) return true;
            // Visibility is first checked on the effective layer, which is the insert's layer for
            // layer-"0" entities.
            Layer lay=EffLayer(e);
            if (!lay.Visible) return false;
            // Объекты блока на слое «0» следуют состоянию слоя вставки;
            // объект со своим скрытым слоем остаётся скрытым.
            if (e.Layer!="0" && InsertLayer!=null && !Doc.GetLayer(e.Layer).Visible) return false;
            return true;
        }

        /// <summary>Цвет с учётом режима ч/б, серого и фона</summary>
        public Color Map(Color c)
        {
            Color bg=Opt.Bg, fg=Opt.Fg;
            if (Opt.Mono) return fg;
            // Grey uses the 30/59/11 luminance weights. With a black foreground the level is
            // capped at 200, so yellow (255,255,0) gives 226, which is capped to 200.
            if (Opt.Gray) { int gr = (c.R * 30 + c.G * 59 + c.B * 11) / 100; if (fg.R==0) gr=Math.Min(gr,200); return Color.FromArgb(gr, gr, gr); }   // darkens on white background
            // line color too close to background → foreground color
            int dist = Math.Abs(c.R - bg.R) + Math.Abs(c.G - bg.G) + Math.Abs(c.B - bg.B);
            return dist < 60 ? fg : c;
        }
        /// <summary>Фактический цвет объекта с учётом ACI, слоя, ByBlock и подсветки</summary>
        public Color ColorOf(Entity e)
        {
            if (Override.HasValue) return Override.Value;
            // TrueColor packs 0xRRGGBB into an int, and any negative value means no true colour.
            if (e.TrueColor >= 0) return Map(Color.FromArgb(255, (e.TrueColor >> 16) & 255, (e.TrueColor >> 8) & 255, e.TrueColor & 255));
            int c = e.Color;
            if (c == 0) return BlockColor ?? Opt.Fg;  // ByBlock
            // ByLayer prefers the layer's true colour. A negative layer colour is read by its
            // absolute value, and 0 is treated as 7.
            if (c == 256) { var lay = EffLayer(e); if (lay.TrueColor >= 0) return Map(lay.Rgb); c = Math.Abs(lay.Color); if (c == 0) c = 7; }
            // Colour 7 bypasses Map and always follows the foreground, so it swaps between black
            // and white with the background.
            if (c == 7) return Opt.Fg;
            return Map(Aci.Get(c));
        }
        /// <summary>Стиль линии: цвет, толщина, штрихи</summary>
        public Style StyleOf(Entity e, double localWidth = 0)
        {
            var st=new Style { Color = ColorOf(e), LwMm = LwOf(e) / 100.0,
                Width = localWidth * M.ScaleFactor };
            string lt=LtOf(e);
            LineTypeDef d;
            if (!string.IsNullOrEmpty(lt) && !lt.Equals("CONTINUOUS", StringComparison.OrdinalIgnoreCase)
                && Doc.LineTypes.TryGetValue(lt, out d) && d.Pattern.Length > 1)
            {
                // The dash scale is the document LtScale times the entity LtScale (a non-positive
                // value counts as 1) times the transform scale. For example, 2 × 0.5 × 10 = 10.
                double k = Doc.LtScale * (e.LtScale > 0 ? e.LtScale : 1.0) * M.ScaleFactor;
                st.Dash = d.Pattern.Select(x => x * k).ToArray();
            }
            return st;
        }
        /// <summary>Применить преобразование к точкам</summary>
        public List<Pt> Map(IEnumerable<Pt> pts, M2 local)
        {
            var m = M * local;
            return pts.Select(m.Apply).ToList();
        }
        /// <summary>LineWeight в сотых мм с учётом ByLayer/ByBlock/default</summary>
        public int LwOf(Entity e)
        {
            int lw = e.LineWeight;
            // The order matters: a layer weight of −2 falls through to the block weight, and any
            // other negative value becomes 25.
            if (lw == -1) lw = EffLayer(e).LineWeight;
            if (lw == -2) lw = BlockLw;
            if (lw < 0) lw = 25;  // default/bylayer without layer info: 0.25 mm (thin)
            return lw;
        }
        public string LtOf(Entity e)
        {
            string lt = e.LineType ?? "BYLAYER";
            // BYLAYER is resolved before BYBLOCK, so a layer whose line type is BYBLOCK still ends
            // at the block's line type.
            if (lt.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)) lt = EffLayer(e).LineType ?? "CONTINUOUS";
            if (lt.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)) lt = BlockLtype;
            return lt;
        }
    }
}
