using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CadView
{
    // ------------------------------------------------------------ DXF-Вывод
    /// <summary>Пишет DXF-документ (AC1009). Сплошные заливки — треугольниками SOLID, штриховки — отрезками LINE,
    /// контуры — полилиниями.</summary>
    public class DxfOut
    {
        /// <summary>
        /// Shared output buffer; Save takes its text and clears it after each stage, so every
        /// writer method appends to whichever stage is currently in progress.
        /// </summary>
        private readonly StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Cache from source block name to written name, compared case-insensitively, so every
        /// reference to a block gets the same sanitized name.
        /// </summary>
        private readonly Dictionary<string, string> blockNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly CadDoc Doc;
        /// <summary>
        /// Cyrillic code page whose fallbacks turn unencodable characters into '?'; S checks for
        /// this marker, and Save uses the same encoding for the file.
        /// </summary>
        private static readonly Encoding cp = Encoding.GetEncoding(1251, new EncoderReplacementFallback("?"),
                                                                         new DecoderReplacementFallback("?"));

        public DxfOut(CadDoc d) { Doc = d; }
        /// <summary>
        /// Writes one group as two CRLF-terminated lines, with the code right-aligned in three
        /// columns, so code 0 becomes "  0".
        /// </summary>
        public void Raw(int code, string v) { sb.Append(code.ToString().PadLeft(3)).Append("\r\n").Append(v).Append("\r\n"); }
        /// <summary>
        /// Integers are right-aligned in six columns, so 1 is written as "     1".
        /// </summary>
        public void I(int code, int v) { Raw(code, v.ToString(CultureInfo.InvariantCulture).PadLeft(6)); }
        public void D(int code, double v)
        {
            // A NaN or infinite value is written as 0, so no non-numeric text reaches the file.
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
            // Invariant culture keeps '.' as the decimal separator, and the format always shows at
            // least one decimal place, so 3 becomes "3.0".
            Raw(code, v.ToString("0.0#########", CultureInfo.InvariantCulture));
        }
        public void S(int code, string v)
        {
            // символы вне кодовой страницы 1251 — в виде \U+XXXX
            StringBuilder o = new StringBuilder();
            foreach (char c in v ?? "")
            {
                byte[] b = cp.GetBytes(c.ToString());
                // Only non-ASCII characters are escaped, and only when the encoder returns the '?'
                // fallback or more than one byte; for example, an em dash is not in 1251 and is
                // written as \U+2014.
                if (c > 127 && (b.Length != 1 || b[0] == '?')) o.Append("\\U+").Append(((int)c).ToString("X4"));
                else o.Append(c);
            }
            Raw(code, o.ToString());
        }
        /// <summary>
        /// Writes the X, Y and Z components under codes n, n+10 and n+20, for example 10/20/30.
        /// </summary>
        public void P(int code, Pt p) { D(code, p.X); D(code + 10, p.Y); D(code + 20, p.Z); }
        public string BlockName(string n)
        {
            string r;
            // A null name is stored under the key "" and, when first seen, is written as "B".
            if (!blockNames.TryGetValue(n ?? "", out r))
            {
                // An asterisk becomes "A$" and spaces become underscores, so "*U1 x" is written as
                // "A$U1_x".
                r = (n ?? "B").Replace("*", "A$").Replace(" ", "_");
                blockNames[n ?? ""] = r;
            }
            return r;
        }

        /// <summary>
        /// STANDARD is always present, so the STYLE table is never empty.
        /// </summary>
        private readonly HashSet<string> usedStyles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "STANDARD" };
        /// <summary>
        /// Records every style name an entity writes, which is why Save has to write entities
        /// before it builds the STYLE table.
        /// </summary>
        public string StyleName(string n) { usedStyles.Add(n ?? "STANDARD"); return n ?? "STANDARD"; }
        public void Head(string type, Entity e)
        {
            Raw(0, type);
            // An empty layer name is written as layer "0".
            S(8, string.IsNullOrEmpty(e.Layer) ? "0" : e.Layer);
            // BYLAYER is the default line type, so group 6 is left out for it.
            if (!string.IsNullOrEmpty(e.LineType) && !e.LineType.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)) S(6, e.LineType);
            // A non-negative TrueColor is packed 0xRRGGBB; it is split into channels and mapped to
            // the nearest palette index, so 0xFF0000 becomes the palette red.
            int col = e.TrueColor >= 0 ? Aci.Nearest(Color.FromArgb(255, (e.TrueColor >> 16) & 255, (e.TrueColor >> 8) & 255, e.TrueColor & 255)) : e.Color;
            // 256 means by layer, which is the default, so group 62 is left out.
            if (col != 256) I(62, col);
        }
        /// <summary>
        /// Group 210 is written only when the extrusion is not the default +Z direction.
        /// </summary>
        public void Ext(Entity e) { if (!G.IsZUp(e.Extrusion)) { D(210, e.Extrusion.X); D(220, e.Extrusion.Y); D(230, e.Extrusion.Z); } }

        public void WritePoly(Entity e, List<Vertex> v, bool closed, bool is3D, double width, double elev)
        {
            // A polyline needs at least two vertices; with fewer, nothing is written.
            if (v.Count < 2) return;
            Head("POLYLINE", e);
            // Group 66 with value 1 marks that VERTEX records follow and end with SEQEND.
            I(66, 1);
            // For a 2D polyline the header point's Z carries the elevation; for a 3D one it stays
            // 0.
            P(10, new Pt(0, 0, is3D ? 0 : elev));
            // Flag 1 marks a closed polyline and flag 8 a 3D polyline, so a closed 3D polyline
            // gets 9.
            I(70, (closed ? 1 : 0) | (is3D ? 8 : 0));
            if (width > 0) { D(40, width); D(41, width); }
            if (!is3D) Ext(e);
            foreach (Vertex vt in v)
            {
                Raw(0, "VERTEX");
                S(8, e.Layer);
                // 2D vertices have their Z replaced with the elevation, and 3D vertices keep their
                // own Z.
                P(10, is3D ? vt.P : new Pt(vt.P.X, vt.P.Y, elev));
                if (vt.Bulge != 0) D(42, vt.Bulge);
                // Flag 32 marks each vertex as belonging to a 3D polyline.
                if (is3D) I(70, 32);
            }
            Raw(0, "SEQEND");
            S(8, e.Layer);
        }
        public void WritePolyApprox(Entity e, List<Pt> pts, bool closed)
        {
            // The polyline is written as 3D if any point has a Z larger than 1e-12 in absolute
            // value; otherwise it is written flat with no width or bulges.
            bool is3D = pts.Any(p => Math.Abs(p.Z) > 1e-12);
            WritePoly(e, pts.Select(p => new Vertex { P = p }).ToList(), closed, is3D, 0, 0);
        }

        public void WriteTextRun(Entity e, TextRun r)
        {
            M2 f = r.Frame;
            // len is the length of the frame's baseline vector (A, B), which is how far the frame
            // scales along the text direction.
            double len = Math.Sqrt(f.A * f.A + f.B * f.B);
            // |Det|/len is the scale across the baseline. Example: a frame that scales X by 2 and
            // Y by 1 has len 2 and Det 2, so detScale is 1.
            double detScale = len > 1e-300 ? Math.Abs(f.Det) / len : 1;
            Head("TEXT", e);
            // The insertion point is the image of the frame origin.
            P(10, f.Apply(new Pt(0, 0, 0)));
            D(40, r.Height * detScale);
            S(1, r.Text);
            double ang = Math.Atan2(f.B, f.A) * 180 / Math.PI;
            if (ang != 0) D(50, ang);
            // The width factor is the ratio of the two scales, written only when it differs from
            // 1; in the example above it is 2/1 = 2.
            if (Math.Abs(len / detScale - 1) > 1e-6) D(41, len / detScale);
        }

        public void WriteHatch(HatchE h)
        {
            // Boundary rings are stored in OCS and are moved to world coordinates before anything
            // is written.
            M2 f = G.OcsMatrix(h.Extrusion);
            List<List<Pt>> wc = h.Rings.Select(r => r.Select(f.Apply).ToList()).ToList();
            // Wipeouts produce no output at all.
            if (h.IsWipeout) return;
            if (h.Solid || h.Gradient != 0)
            {
                // Only a single ring without holes is filled; with several rings, only their
                // outlines are written.
                if (wc.Count == 1)
                {
                    // разбиение контура на треугольники SOLID
                    List<Pt> pl = wc[0];
                    foreach (int[] t in G.Triangulate(pl))
                    {
                        Head("SOLID", h);
                        // SOLID has four corners, so the third vertex is repeated to make a
                        // triangle.
                        P(10, pl[t[0]]); P(11, pl[t[1]]); P(12, pl[t[2]]); P(13, pl[t[2]]);
                    }
                    return;
                }
                foreach (List<Pt> pl in wc) WritePolyApprox(h, pl, true);
                return;
            }
            // штриховка: отрисовка в сборщик → отрезки LINE
            var col = new CollectRenderer { PixelSize = Doc.Diag / 4000 };
            h.Draw(new DrawCtx { R = col, Doc = Doc, Opt = new RenderOptions(), IgnoreVis = true });
            // Each collected stroke with at least two points is reduced to one LINE from its first
            // point to its last.
            foreach (CollectRenderer.Item it in col.Items) if (it.Pts != null && it.Pts.Count >= 2) { Head("LINE", h); P(10, it.Pts[0]); P(11, it.Pts[it.Pts.Count - 1]); }
            foreach (List<Pt> pl in wc) WritePolyApprox(h, pl, true);
        }

        /// <summary>Записать выбранный лист: заголовок, таблицы (типы линий, слои, используемые стили),
        /// используемые блоки и объекты. Кодовая страница 1251.</summary>
        public void Save(string path, int layout = 0)
        {
            // Called before anything is written.
            Demo.Guard();
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<IEnumerable<Entity>> collect = null;
            // Walks inserts and dimensions recursively to find every block reachable from the
            // layout. The used set stops repeats and self-referencing cycles, and names with no
            // matching block are skipped.
            collect = list =>
            {
                foreach (Entity e in list)
                {
                    string n = e is InsertE ? ((InsertE)e).Name : e is DimensionE ? ((DimensionE)e).Block : null;
                    if (n != null && !used.Contains(n))
                    {
                        Block b = Doc.GetBlock(n);
                        if (b != null) { used.Add(n); collect(b.Entities); }
                    }
                }
            };
            // An out-of-range layout index is clamped, so index 5 with two layouts selects index
            // 1, and a negative index selects 0.
            List<Entity> ents = Doc.Layouts[Math.Max(0, Math.Min(layout, Doc.Layouts.Count - 1))].Entities;
            collect(ents);
            // Entities are written before the tables so that StyleName and BlockName have already
            // recorded every name by the time the tables are built.
            foreach (Entity e in ents) e.Write(this);
            string body0 = sb.ToString();
            sb.Clear();

            foreach (string n in used)
            {
                Block b = Doc.GetBlock(n);
                // Only flag bit 2 of the block flags is kept.
                Raw(0, "BLOCK"); S(8, "0"); S(2, BlockName(b.Name)); I(70, b.Flags & 2);
                P(10, b.Base); S(3, BlockName(b.Name));
                foreach (Entity e in b.Entities) e.Write(this);
                Raw(0, "ENDBLK"); S(8, "0");
            }
            string blocks = sb.ToString();
            sb.Clear();

            BBox ext = Doc.Extents(layout);
            Raw(0, "SECTION"); Raw(2, "HEADER");
            Raw(9, "$ACADVER"); Raw(1, "AC1009");
            Raw(9, "$DWGCODEPAGE"); Raw(3, "ANSI_1251");
            Raw(9, "$INSBASE"); P(10, new Pt(0, 0, 0));
            // Without valid extents, the drawing limits fall back to the square from 0,0 to
            // 100,100.
            Raw(9, "$EXTMIN"); P(10, ext.Valid ? new Pt(ext.MinX, ext.MinY, 0) : new Pt(0, 0, 0));
            Raw(9, "$EXTMAX"); P(10, ext.Valid ? new Pt(ext.MaxX, ext.MaxY, 0) : new Pt(100, 100, 0));
            Raw(9, "$LTSCALE"); D(40, Doc.LtScale);
            Raw(9, "$DIMSCALE"); D(40, Doc.DimScale);
            Raw(9, "$DIMASZ"); D(40, Doc.DimAsz);
            Raw(0, "ENDSEC");

            // TABLES
            Raw(0, "SECTION"); Raw(2, "TABLES");
            // The text built from here on also contains the HEADER section written above, and the
            // combined text goes first in the file.
            Raw(0, "TABLE"); Raw(2, "LTYPE"); I(70, Doc.LineTypes.Count);
            foreach (LineTypeDef lt in Doc.LineTypes.Values)
            {
                Raw(0, "LTYPE"); S(2, lt.Name); I(70, 0); S(3, lt.Desc ?? "");
                // Group 40 is the total pattern length, the sum of absolute dash and gap lengths,
                // so a pattern of 0.5 and -0.25 gives 0.75.
                I(72, 65); I(73, lt.Pattern.Length); D(40, lt.Pattern.Sum(x => Math.Abs(x)));
                foreach (double d in lt.Pattern) D(49, d);
            }
            Raw(0, "ENDTAB");
            Raw(0, "TABLE"); Raw(2, "LAYER"); I(70, Doc.Layers.Count);
            foreach (Layer ly in Doc.Layers.Values)
            {
                // Flag 1 marks a frozen layer and flag 4 a locked one.
                Raw(0, "LAYER"); S(2, ly.Name); I(70, (ly.Frozen ? 1 : 0) | (ly.Locked ? 4 : 0));
                // Layer colors are at least 1, and a negative value marks a layer that is off.
                int col = ly.TrueColor >= 0 ? Aci.Nearest(ly.Rgb) : Math.Max(1, ly.Color);
                I(62, ly.Off ? -col : col); S(6, string.IsNullOrEmpty(ly.LineType) ? "CONTINUOUS" : ly.LineType);
            }
            Raw(0, "ENDTAB");
            Raw(0, "TABLE"); Raw(2, "STYLE"); I(70, usedStyles.Count);
            foreach (string s in usedStyles)
            {
                TextStyle st = Doc.GetStyle(s);
                Raw(0, "STYLE"); S(2, s); I(70, 0); D(40, st.FixedHeight);
                D(41, st.WidthFactor > 0 ? st.WidthFactor : 1); D(50, st.Oblique); I(71, 0); D(42, 2.5);
                string f = (st.FontFile ?? "").ToLowerInvariant();
                // Font files other than .ttf or .shx are replaced by arial.ttf.
                S(3, f.EndsWith(".ttf") || f.EndsWith(".shx") ? st.FontFile : "arial.ttf"); S(4, "");
            }
            Raw(0, "ENDTAB");
            Raw(0, "ENDSEC");
            string tables = sb.ToString();
            sb.Clear();

            StringBuilder all = new StringBuilder();
            all.Append(tables);
            all.Append("  0\r\nSECTION\r\n  2\r\nBLOCKS\r\n").Append(blocks).Append("  0\r\nENDSEC\r\n");
            all.Append("  0\r\nSECTION\r\n  2\r\nENTITIES\r\n").Append(body0).Append("  0\r\nENDSEC\r\n  0\r\nEOF\r\n");
            // Joins the sections in the order HEADER, TABLES, BLOCKS, ENTITIES, then EOF, and
            // writes the file in code page 1251.
            File.WriteAllText(path, all.ToString(), cp);
        }
    }

    // ------------------------------------------------------------ БАЗОВЫЙ ОБЪЕКТ
    public abstract class Entity
    {
        [Browsable(false)] public abstract string Type { get; }
        public abstract void Draw(DrawCtx c);
        public abstract void Transform(M2 m);
        public abstract void Write(DxfOut w);

        /// <summary>
        /// Defaults: layer "0", color and line type by layer, no true color, line weight by layer,
        /// extrusion along +Z.
        /// </summary>
        protected Entity() { Layer = "0"; LineType = "BYLAYER"; Color = 256; TrueColor = -1; LineWeight = -1; LtScale = 1; Extrusion = new Pt(0, 0, 1); Handle = ""; }

        [Category("Общие"), DisplayName("Тип объекта")] public string TypeName { get { return Type; } }
        [Category("Общие"), DisplayName("Слой")] public string Layer { get; set; }
        [Category("Общие"), DisplayName("Цвет (0 — по блоку, 256 — по слою)")] public int Color { get; set; }
        [Category("Общие"), DisplayName("Цвет RGB (−1 — нет)")] public int TrueColor { get; set; }
        [Category("Общие"), DisplayName("Тип линии")] public string LineType { get; set; }
        [Category("Общие"), DisplayName("Вес линии (сотые мм; −1 по слою)")] public int LineWeight { get; set; }
        [Category("Общие"), DisplayName("Масштаб типа линии")] public double LtScale { get; set; }
        [Category("Общие"), DisplayName("Дескриптор"), ReadOnly(true)] public string Handle { get; set; }
        [Browsable(false)] public Pt Extrusion { get; set; }
        [Browsable(false)] public bool Invisible { get; set; }
        [Browsable(false)] public string Owner { get; set; }

        /// <summary>Точки привязки объекта с кодом режима привязки.</summary>
        public virtual IEnumerable<KeyValuePair<Pt, int>> Snaps() { yield break; }
        /// <summary>Каноническая строка геометрии — для сравнения объектов.</summary>
        public virtual string Geom() { return ""; }
        /// <summary>Сигнатура общих свойств.</summary>
        public string Props() { return Layer + "|" + Color + "|" + TrueColor + "|" + LineType + "|" + LineWeight; }
        [Browsable(false)] public virtual double Length { get { return double.NaN; } }
        [Browsable(false)] public virtual double Area { get { return double.NaN; } }

        public Entity Clone()
        {
            // MemberwiseClone copies fields shallowly, so subclasses that hold lists must copy
            // them in DeepCopy or the clone will share them.
            Entity e = (Entity)MemberwiseClone();
            // Глубинное копирование списков самого подкласса
            e.DeepCopy();
            return e;
        }
        protected virtual void DeepCopy() { }

        /// <summary>Перевод из OCS в WCS по направлению выдавливания.</summary>
        public virtual void NormalizeOcs() { }

        /// <summary>
        /// True when the extrusion points straight down (-Z) within 1e-9.
        /// </summary>
        protected bool NegZ { get { return Math.Abs(Extrusion.X) < 1e-9 && Math.Abs(Extrusion.Y) < 1e-9 && Extrusion.Z < 0; } }

        protected M2 Ocs { get { return G.OcsMatrix(Extrusion); } }
        /// <summary>
        /// Rounds to 5 decimals and uses invariant text, so values that differ only in tiny float
        /// noise produce the same Geom string.
        /// </summary>
        protected static string R(double v) { return Math.Round(v, 5).ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Only X and Y are included; Z does not affect the signature.
        /// </summary>
        protected static string R(Pt p) { return R(p.X) + "," + R(p.Y); }
    }

    // ------------------------------------------------------------ ПРИМИТИВЫ
    public class LineE : Entity
    {
        public override string Type { get { return "LINE"; } }
        [Category("Геометрия"), DisplayName("Начало")] public Pt P1 { get; set; }
        [Category("Геометрия"), DisplayName("Конец")] public Pt P2 { get; set; }
        [Category("Геометрия"), DisplayName("Длина")] public override double Length { get { return Pt.Dist(P1, P2); } }
        /// <summary>
        /// Both endpoints pass through the context matrix before being drawn.
        /// </summary>
        public override void Draw(DrawCtx c) { if (!c.Visible(this)) return; c.R.Polyline(new[] { c.M.Apply(P1), c.M.Apply(P2) }, false, c.StyleOf(this, 0)); }
        public override void Transform(M2 m) { P1 = m.Apply(P1); P2 = m.Apply(P2); }
        public override IEnumerable<KeyValuePair<Pt, int>> Snaps()
        {
            yield return new KeyValuePair<Pt, int>(P1, 0);
            yield return new KeyValuePair<Pt, int>(P2, 0);
            // The midpoint is offered with snap mode 1 and Z set to 0, while the endpoints use
            // mode 0.
            yield return new KeyValuePair<Pt, int>(new Pt((P1.X + P2.X) / 2, (P1.Y + P2.Y) / 2, 0), 1);
        }
        /// <summary>
        /// The endpoint strings are sorted so that a reversed line gives the same signature.
        /// </summary>
        public override string Geom() { string a = R(P1), b = R(P2); return string.CompareOrdinal(a, b) < 0 ? a + ";" + b : b + ";" + a; }
        public override void Write(DxfOut w) { w.Head("LINE", this); w.P(10, P1); w.P(11, P2); }
    }
    public class PointE : Entity
    {
        public override string Type { get { return "POINT"; } }
        [Category("Геометрия"), DisplayName("Положение")] public Pt P { get; set; }
        public override void Draw(DrawCtx c)
        {
            if (!c.Visible(this)) return;
            Pt p = c.M.Apply(P);
            double px = c.R.PixelSize * 2;
            Style st = c.StyleOf(this, 0);
            switch (c.Doc.PdMode)
            {
                // Modes 0 and 1 draw the point as a one-vertex polyline; every other mode draws a
                // cross.
                case 0: case 1: c.R.Polyline(new[] { p }, false, st); break;
                default:
                    // A positive PdSize is an absolute size scaled by the view, so size 4 at scale
                    // 1 gives a half-arm of 2. Otherwise the half-arm is 6 pixels (pixel size
                    // times 2 times 3).
                    double s = c.Doc.PdSize > 0 ? c.Doc.PdSize * c.M.ScaleFactor / 2 : px * 3;
                    c.R.Polyline(new[] { new Pt(p.X - s, p.Y, 0), new Pt(p.X + s, p.Y, 0) }, false, st);
                    c.R.Polyline(new[] { new Pt(p.X, p.Y - s, 0), new Pt(p.X, p.Y + s, 0) }, false, st);
                    break;
            }
        }
        public override void Transform(M2 m) { P = m.Apply(P); }
        public override IEnumerable<KeyValuePair<Pt, int>> Snaps() { yield return new KeyValuePair<Pt, int>(P, 0); }
        public override string Geom() { return R(P); }
        public override void Write(DxfOut w) { w.Head("POINT", this); w.P(10, P); }
    }
}
