/*
 * Defines CAD entities for splines, single-line text, attributes and multiline text, with drawing,
 * transforming, snapping, geometry keys and DXF output built on Entity. SplineE turns its data
 * into a point list that is cached per pixel size and shared by Draw, Length, Snaps and Write.
 * TextE builds one TextRun whose frame matrix combines the view, OCS, anchor, rotation, mirror
 * flags, alignment offset, oblique shear and width scale. AttribE and AttDefE reuse that layout
 * and its DXF body. MTextE wraps plain paragraphs into several runs, and its Write reuses that
 * layout, so exported lines match drawn ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CadView
{
    // =================== SPLINE ===================
    public class SplineE : Entity
    {
        /// <summary>
        /// Points from the last Points call. The Degree setter, Transform and DeepCopy clear it so
        /// the next call rebuilds it.
        /// </summary>
        List<Pt> cache;
        /// <summary>
        /// Pixel size the cached points were built for, compared in Points to decide whether the
        /// cache can be reused.
        /// </summary>
        double cachePix;
        int degree;

        public SplineE() { Ctrl = new List<Pt>(); Knots = new List<double>(); Weights = new List<double>(); Fit = new List<Pt>(); Degree = 3; }
        public override string Type { get { return "SPLINE"; } }
        [Category("Геометрия"), DisplayName("Степень")] public int Degree { get { return degree; } set { degree = value; cache = null; } }
        [Category("Геометрия"), DisplayName("Управляющих точек")] public int CtrlCount { get { return Ctrl.Count; } }
        [Browsable(false)] public List<Pt> Ctrl { get; set; }
        [Browsable(false)] public List<double> Knots { get; set; }
        [Browsable(false)] public List<double> Weights { get; set; }
        [Browsable(false)] public List<Pt> Fit { get; set; }
        [Category("Геометрия"), DisplayName("Замкнут")] public bool Closed { get; set; }

        public List<Pt> Points(double pix)
        {
            // The cache is reused while the cached pix lies between pix/4 and pix*1.5. For
            // example, points cached at 1.0 serve a request at 2.0, but a request at 0.5 rebuilds
            // them because 1.0 > 0.75.
            if (cache != null && cachePix <= pix * 1.5 && cachePix >= pix / 4) return cache;
            List<Pt> pts;
            // NURBS evaluation is used only with enough control points for the degree and a knot
            // count of Ctrl.Count+Degree+1; 5 points at degree 3 need 9 knots. Otherwise fit
            // points go through Catmull-Rom, or else the control polygon is returned as is.
            if (Ctrl.Count >= Degree + 1 && Knots.Count == Ctrl.Count + Degree + 1)
            {
                double len = G.PolyLength(Ctrl, false);
                // Samples are the control polygon length / pix / 3, capped at 4000, but at least 4
                // per control point. Length 300 at pix 0.1 gives 1000. The 1e-12 floor avoids
                // dividing by zero.
                int n = (int)Math.Max(Ctrl.Count * 4, Math.Min(4000, len / Math.Max(pix, 1e-12) / 3));
                // Capped again because 4 per control point can exceed 4000 on its own.
                pts = G.Nurbs(Ctrl, Knots, Weights, Degree, Math.Min(n, 4000));
            }
            else if (Fit.Count > 1) pts = CatmullRom(Fit, pix);
            else pts = new List<Pt>(Ctrl);
            cache = pts; cachePix = pix; return pts;
        }

        /// <summary>
        /// Uniform Catmull-Rom through consecutive fit points. At the ends the missing neighbour is
        /// clamped to the end point. Needs at least two points, because the last line indexes
        /// p[p.Count-1].
        /// </summary>
        static List<Pt> CatmullRom(List<Pt> p, double pix)
        {
            var res = new List<Pt>();
            for (int i = 0; i < p.Count - 1; i++)
            {
                Pt p0 = p[Math.Max(0, i - 1)], p1 = p[i], p2 = p[i + 1], p3 = p[Math.Min(p.Count - 1, i + 2)];
                // Samples per segment are the chord length over 4 pixels, clamped to 4..64. A
                // chord of 100 at pix 1 gives 25.
                int k = Math.Max(4, Math.Min(64, (int)(Pt.Dist(p1, p2) / Math.Max(pix * 4, 1e-12))));
                for (int j = 0; j < k; j++)
                {
                    // t stops at (k-1)/k, so each segment's end is produced only as the next
                    // segment's start, and the final point is appended after the loop.
                    double t = (double)j / k, t2 = t * t, t3 = t2 * t;
                    res.Add(new Pt(0.5 * (2 * p1.X + (-p0.X + p2.X) * t + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2 + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3),
                                   0.5 * (2 * p1.Y + (-p0.Y + p2.Y) * t + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2 + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3), 0));
                }
            }
            res.Add(p[p.Count - 1]); return res;
        }

        public override void Draw(DrawCtx c)
        {
            if (!c.Visible(this)) return;
            c.R.Polyline(Points(c.Pix).Select(c.M.Apply).ToList(), Closed, c.StyleOf(this));
        }
        /// <summary>
        /// Knots and weights stay as they are; only point positions are mapped, and the cached
        /// points are dropped.
        /// </summary>
        public override void Transform(M2 m)
        {
            Ctrl = Ctrl.Select(m.Apply).ToList();
            Fit = Fit.Select(m.Apply).ToList();
            cache = null;
        }
        /// <summary>
        /// Gives this entity fresh lists, so later edits to it do not change the lists it was
        /// copied from.
        /// </summary>
        protected override void DeepCopy() { Ctrl = new List<Pt>(Ctrl); Knots = new List<double>(Knots); Weights = new List<double>(Weights); Fit = new List<Pt>(Fit); cache = null; }

        public override IEnumerable<KeyValuePair<Pt, int>> Snaps()
        {
            // The huge pix asks for the coarsest result. It also replaces the cache, so a later
            // Draw at a normal pix rebuilds it.
            var P = Points(1e9);
            if (P.Count > 0) yield return new KeyValuePair<Pt, int>(P[0], 0);
            if (P.Count > 0) yield return new KeyValuePair<Pt, int>(P[P.Count - 1], 0);
        }
        /// <summary>
        /// Tessellates at the control polygon length / 2000, which is about 667 samples by the
        /// formula in Points. The 1e-9 keeps pix positive for a zero-length polygon.
        /// </summary>
        [DisplayName("Длина"), Category("Геометрия")]
        public override double Length { get { var pts = Points(G.PolyLength(Ctrl, false) / 2000 + 1e-9); return G.PolyLength(pts, Closed); } }
        /// <summary>
        /// Key built from rounded control and fit points only; degree, knots and weights are left
        /// out.
        /// </summary>
        public override string Geom() { return string.Join(";", Ctrl.Select(R)) + "|" + string.Join(";", Fit.Select(R)); }
        public override void Write(DxfOut w)
        {
            // Uses fit points when there are no control points. Dividing by 1500 gives about 500
            // samples, which are written as a polyline approximation.
            var pts = Points(G.PolyLength(Ctrl.Count > 0 ? Ctrl : Fit, false) / 1500 + 1e-9);
            w.WritePolyApprox(this, pts, Closed);
        }
    }

    // =================== TEXT ===================
    public class TextE : Entity
    {
        public TextE() { Height = 2.5; WidthFactor = 1; Style = "STANDARD"; Value = ""; }
        public override string Type { get { return "TEXT"; } }
        [Category("Текст"), DisplayName("Содержимое")] public string Value { get; set; }
        [Category("Текст"), DisplayName("Точка вставки")] public Pt Pos { get; set; }
        [Category("Текст"), DisplayName("Точка выравнивания")] public Pt Align { get; set; }
        [Category("Текст"), DisplayName("Высота")] public double Height { get; set; }
        [Category("Текст"), DisplayName("Поворот, °")] public double Rotation { get; set; }
        [Category("Текст"), DisplayName("Степень растяжения")] public double WidthFactor { get; set; }
        [Category("Текст"), DisplayName("Наклон, °")] public double Oblique { get; set; }
        [Category("Текст"), DisplayName("Стиль")] public string Style { get; set; }
        [Category("Текст"), DisplayName("Выравнивание по горизонтали (0–5)")] public int HAlign { get; set; }
        [Category("Текст"), DisplayName("Выравнивание по вертикали (0–3)")] public int VAlign { get; set; }
        /// <summary>
        /// Bit 2 mirrors the text along its X axis and bit 4 along its Y axis (see Run and
        /// Transform).
        /// </summary>
        [Browsable(false)] public int Gen { get; set; }
        public virtual string Shown { get { return G.DecodeText(Value); } }

        /// <summary>
        /// Resolves effective height, width factor and oblique angle, falling back to the style,
        /// then measures the width, picks the anchor and offsets, and builds the frame.
        /// </summary>
        public TextRun Run(DrawCtx c)
        {
            TextStyle ts = c.Doc.GetStyle(Style);
            string font = ts.Family;
            // A non-positive height falls back to the style's fixed height, then to 2.5.
            double h = Height > 0 ? Height : (ts.FixedHeight > 0 ? ts.FixedHeight : 2.5);
            double wf = WidthFactor > 0 ? WidthFactor : (ts.WidthFactor > 0 ? ts.WidthFactor : 1);
            double oblique = Oblique != 0 ? Oblique : ts.Oblique;
            string s = Shown;
            double baseW = TextGeom.Width(s, font, ts.Bold, ts.Italic, h) * wf;
            Pt o = Pos; double rot = Rotation * Math.PI / 180;
            double offX = 0, offY = 0;
            double fit;
            // HAlign 3 and 5 fit the text between Pos and Align, rotating it along that direction.
            // 5 stretches the width factor, 3 scales the height. With a width of 10 and a distance
            // of 20, either factor doubles.
            if (HAlign == 3 || HAlign == 5)
            {
                fit = Pt.Dist(Pos, Align);
                if (fit > 1e-9 && baseW > 1e-12)
                {
                    rot = Math.Atan2(Align.Y - Pos.Y, Align.X - Pos.X);
                    if (HAlign == 5) wf *= fit / baseW; else h *= fit / baseW;
                }
            }
            else if (HAlign != 0 || VAlign != 0)
            {
                // Other alignments anchor at Align. offX pulls the text left by half or all of its
                // width. HAlign 4 centres it vertically whatever VAlign is; otherwise VAlign 1, 2
                // and 3 shift it by 0.32h, -h/2 and -h.
                o = Align;
                if (HAlign == 1 || HAlign == 4) offX = -baseW / 2;
                else if (HAlign == 2) offX = -baseW;
                if (HAlign == 4) offY = -h / 2;
                else if (VAlign == 1) offY = h * 0.32;
                else if (VAlign == 2) offY = -h / 2;
                else if (VAlign == 3) offY = -h;
            }
            M2 mir = M2.Scale((Gen & 2) != 0 ? -1 : 1, (Gen & 4) != 0 ? -1 : 1);
            // Glyph coordinates pass right to left: width scale, shear, alignment offset, mirror,
            // rotation, move to the anchor, OCS, view. Because the offset comes before the mirror,
            // mirrored text shifts the mirrored way.
            M2 frame = c.M * Ocs * M2.Translate(o.X, o.Y) * M2.Rotate(rot) * mir
                * M2.Translate(offX, offY) * M2.Shear(Math.Tan(oblique * Math.PI / 180)) * M2.Scale(wf, 1);
            return new TextRun { Text = s, Frame = frame, Height = h, Font = font, Bold = ts.Bold, Italic = ts.Italic, Color = c.ColorOf(this) };
        }
        public override void Draw(DrawCtx c)
        {
            if (c.Opt.HideText || !c.Visible(this)) return;
            c.R.Text(Run(c));
        }
        /// <summary>
        /// Anchors are mapped, then the rotation is re-read from the transform composed with the
        /// current direction and X mirror. A negative determinant flips the sign first and sets
        /// mirror bit 2; otherwise the bit is cleared. Height scales by the transform's scale
        /// factor.
        /// </summary>
        public override void Transform(M2 m)
        {
            Pos = m.Apply(Pos); Align = m.Apply(Align);
            var dir = M2.Rotate(Rotation * Math.PI / 180) * M2.Scale((Gen & 2) != 0 ? -1 : 1, 1);
            var comb = m * dir;
            double sg = comb.Det < 0 ? -1 : 1;
            Rotation = Math.Atan2(sg * comb.B, sg * comb.A) * 180 / Math.PI;
            if (comb.Det < 0) Gen |= 2; else Gen &= ~2;
            Height *= m.ScaleFactor;
        }
        public override void NormalizeOcs()
        {
            if (NegZ)
            {
                // X_w = -px  =>  mirror about the OCS Y-axis: negate the OCS X of the anchor and rotation
                Pos = new Pt(-Pos.X, Pos.Y, 0); Align = new Pt(-Align.X, Align.Y, 0);
                // Toggling bit 2 makes already mirrored text unmirrored. Resetting Extrusion
                // clears NegZ, so a second call changes nothing.
                Rotation = -Rotation; Gen ^= 2;
                Extrusion = new Pt(0, 0, 1);
            }
        }
        public override IEnumerable<KeyValuePair<Pt, int>> Snaps()
        {
            // Snaps to the same point Run uses as its anchor.
            yield return new KeyValuePair<Pt, int>(HAlign != 0 || VAlign != 0 ? Align : Pos, 3);
        }
        public override string Geom() { return Value + ";" + R(Pos) + ";" + R(Height) + ";" + R(Rotation); }
        public override void Write(DxfOut w)
        {
            // TEXT writes vertical alignment under DXF code 73; ATTRIB and ATTDEF use 74 after
            // their own codes.
            w.Head(Type, this);
            WriteBody(w);
            if (VAlign != 0) w.I(73, VAlign);
        }
        protected void WriteBody(DxfOut w)
        {
            w.P(10, Pos); w.D(40, Height); w.S(1, Value);
            // Values equal to their defaults are omitted.
            if (Rotation != 0) w.D(50, Rotation);
            if (WidthFactor != 1) w.D(41, WidthFactor);
            if (Oblique != 0) w.D(51, Oblique);
            w.S(7, w.StyleName(Style));
            if (Gen != 0) w.I(71, Gen);
            if (HAlign != 0) w.I(72, HAlign);
            // The alignment point is written only when some alignment is set, which matches when
            // Run reads Align.
            if (HAlign != 0 || VAlign != 0) w.P(11, Align);
        }
    }

    public class AttribE : TextE
    {
        public override string Type { get { return "ATTRIB"; } }
        [Category("Атрибут"), DisplayName("Тег")] public string Tag { get; set; }
        [Category("Атрибут"), DisplayName("Флаги")] public int Flags { get; set; }
        /// <summary>
        /// Attributes with flag bit 1 are not drawn but are still written.
        /// </summary>
        public override void Draw(DrawCtx c) { if ((Flags & 1) != 0) return; base.Draw(c); }
        public override void Write(DxfOut w)
        {
            w.Head("ATTRIB", this); WriteBody(w);
            w.S(2, Tag ?? "TAG"); w.I(70, Flags);
            if (VAlign != 0) w.I(74, VAlign);
        }
    }

    public class AttDefE : TextE
    {
        public override string Type { get { return "ATTDEF"; } }
        [Category("Атрибут"), DisplayName("Тег")] public string Tag { get; set; }
        [Category("Атрибут"), DisplayName("Подсказка")] public string Prompt { get; set; }
        [Category("Атрибут"), DisplayName("Флаги")] public int Flags { get; set; }
        /// <summary>
        /// Definitions display their tag instead of Value.
        /// </summary>
        public override string Shown { get { return Tag ?? ""; } }
        /// <summary>
        /// Drawn only when Depth is zero and skipped when Depth is greater.
        /// </summary>
        public override void Draw(DrawCtx c) { if (c.Depth > 0) return; base.Draw(c); }
        public override void Write(DxfOut w)
        {
            w.Head("ATTDEF", this); WriteBody(w);
            w.S(3, Prompt ?? ""); w.S(2, Tag ?? "TAG"); w.I(70, Flags);
            if (VAlign != 0) w.I(74, VAlign);
        }
    }

    // =================== MTEXT ===================
    public class MTextE : Entity
    {
        /// <summary>
        /// Matches the first font code. "\fArial|b1|i0;" gives the family Arial, bold on and italic
        /// off.
        /// </summary>
        static readonly Regex fontRx = new Regex(@"\\f([^|;]+)(\|b(\d))?(\|i(\d))?", RegexOptions.IgnoreCase);

        public MTextE() { Height = 2.5; Attach = 1; Style = "STANDARD"; Value = ""; Spacing = 1; }
        public override string Type { get { return "MTEXT"; } }
        [Category("Текст"), DisplayName("Содержимое")] public string Value { get; set; }
        [Category("Текст"), DisplayName("Точка вставки")] public Pt Pos { get; set; }
        [Category("Текст"), DisplayName("Высота")] public double Height { get; set; }
        [Category("Текст"), DisplayName("Ширина рамки")] public double BoxWidth { get; set; }
        [Category("Текст"), DisplayName("Выравнивание (1–9)")] public int Attach { get; set; }
        [Category("Текст"), DisplayName("Поворот, °")] public double Rotation { get; set; }
        [Category("Текст"), DisplayName("Межстрочный интервал")] public double Spacing { get; set; }
        [Category("Текст"), DisplayName("Стиль")] public string Style { get; set; }
        [Browsable(false)] public Pt XDir { get; set; }
        [Category("Текст"), DisplayName("Текст без форматирования")] public string Plain { get { return string.Join(" ", G.MTextPlain(Value)); } }

        public List<TextRun> Runs(DrawCtx c)
        {
            TextStyle ts = c.Doc.GetStyle(Style);
            string font = ts.Family, baseFont = font;
            bool bold = ts.Bold, italic = ts.Italic;
            var fm = fontRx.Match(Value ?? "");
            if (fm.Success)
            {
                // The family is used only if installed, but bold and italic are always taken from
                // the code. A missing |b yields an empty group, so bold becomes false even if the
                // style is bold.
                string f = fm.Groups[1].Value.Trim(); if (TextGeom.IsInstalled(f)) font = f;
                bold = fm.Groups[3].Value == "1"; italic = fm.Groups[5].Value == "1";
            }
            double h = Height > 0 ? Height : 2.5;
            double wf = ts.WidthFactor > 0 ? ts.WidthFactor : 1;
            // word-wrap explicit paragraphs to BoxWidth
            var lines = new List<string>();
            foreach (string para in G.MTextPlain(Value))
            {
                // Wraps only when a paragraph exceeds the box by more than 0.1%. Words are added
                // greedily, so a single word wider than the box stays alone on its line.
                if (BoxWidth > 0 && TextGeom.Width(para, font, bold, italic, h) * wf > BoxWidth * 1.001)
                {
                    string[] words = para.Split(' ');
                    string cur = "";
                    foreach (string w2 in words)
                    {
                        string trial = cur.Length == 0 ? w2 : cur + " " + w2;
                        if (cur.Length > 0 && TextGeom.Width(trial, font, bold, italic, h) * wf > BoxWidth * 1.001) { lines.Add(cur); cur = w2; }
                        else cur = trial;
                    }
                    lines.Add(cur);
                }
                else lines.Add(para);
            }
            // With h 2.5 and spacing 1 the step is about 4.17, and three lines give a total of
            // about 10.83.
            double lineStep = h * 1.6667 * (Spacing > 0 ? Spacing : 1);
            double total = h + (lines.Count - 1) * lineStep;
            // Attach 5 gives row 1 and column 1, a middle-centre anchor.
            int attRow = (Attach - 1) / 3, attCol = (Attach - 1) % 3; // 0 top,1 mid,2 bottom | 0 left,1 center,2 right
            // The first baseline sits one height below Pos for top anchors. Middle and bottom
            // anchors raise it by half or all of the block height.
            double yLine0 = attRow == 0 ? -h : (attRow == 1 ? -h + total / 2 : -h + total);
            double rot = Rotation * Math.PI / 180;
            // A non-zero XDir overrides Rotation.
            if (XDir.X != 0 || XDir.Y != 0) rot = Math.Atan2(XDir.Y, XDir.X);
            M2 frame0 = c.M * Ocs * M2.Translate(Pos.X, Pos.Y) * M2.Rotate(rot);
            var runs = new List<TextRun>();
            Color col = c.ColorOf(this);
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i];
                // Empty lines draw nothing but keep their slot, so blank paragraphs leave gaps.
                if (t.Length == 0) continue;
                double w = TextGeom.Width(t, font, bold, italic, h) * wf;
                double px = attCol == 0 ? 0 : (attCol == 1 ? -w / 2 : -w);
                runs.Add(new TextRun { Text = t, Frame = frame0 * M2.Translate(px, yLine0 - i * lineStep) * M2.Scale(wf, 1), Height = h, Font = font, Bold = bold, Italic = italic, Color = col });
            }
            return runs;
        }
        public override void Draw(DrawCtx c)
        {
            if (c.Opt.HideText || !c.Visible(this)) return;
            foreach (TextRun r in Runs(c)) c.R.Text(r);
        }
        /// <summary>
        /// Unlike TextE, no mirror state is tracked. Either XDir is transformed or the transform's
        /// rotation is added to Rotation.
        /// </summary>
        public override void Transform(M2 m)
        {
            Pos = m.Apply(Pos);
            Height *= m.ScaleFactor; BoxWidth *= m.ScaleFactor;
            if (XDir.X != 0 || XDir.Y != 0) XDir = m.ApplyVec(XDir);
            else Rotation += m.Rotation * 180 / Math.PI;
        }
        public override void NormalizeOcs()
        {
            if (NegZ)
            {
                // Only the anchor is mirrored; Rotation and XDir are left unchanged.
                Pos = new Pt(-Pos.X, Pos.Y, 0);
                Extrusion = new Pt(0, 0, 1);
            }
        }
        public override IEnumerable<KeyValuePair<Pt, int>> Snaps() { yield return new KeyValuePair<Pt, int>(Pos, 3); }
        public override string Geom() { return Value + ";" + R(Pos) + ";" + R(Height); }
        public override void Write(DxfOut w)
        {
            // Lays out the runs with a BoundsRenderer and default options, then writes each
            // laid-out line as its own run.
            var runs = Runs(new DrawCtx { R = new BoundsRenderer(), Doc = w.Doc, Opt = new RenderOptions() });
            foreach (var r in runs) w.WriteTextRun(this, r);
        }
    }
}
