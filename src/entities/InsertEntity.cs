/*
 * Defines four drawable CAD entities: a block insert (optionally repeated as a column/row grid), a
 * dimension, a hatch and a filled SOLID/TRACE quad. Drawing combines the context matrix c.M with
 * the entity's own placement (Ocs, the block matrix or Extra), and the resulting points go to the
 * renderer c.R. Inserts recurse into their block's entities through a child context. Transform
 * folds an M2 matrix into each entity's stored parameters. NormalizeOcs, where present, mirrors X
 * data so the extrusion becomes +Z. Geom builds a ';'-joined signature string, and Write emits DXF
 * group codes.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using System.ComponentModel; using System.Drawing;

namespace CadView {
/// <summary>Вставленный блок. Ось столбцов = M·x̂ блока (а не мировые X), строки — её перпендикуляр; так массив под углом остаётся сеткой.</summary>
public class InsertE : Entity {
  public override string Type { get { return "INSERT"; } }
  [Category("Вставка"), DisplayName("Имя блока")] public string Name { get; set; }
  [Category("Вставка"), DisplayName("Точка вставки")] public Pt Pos { get; set; }
  [Category("Вставка"), DisplayName("Масштаб X")] public double Sx { get; set; }
  [Category("Вставка"), DisplayName("Масштаб Y")] public double Sy { get; set; }
  [Browsable(false)] public double Sz { get; set; }
  [Category("Вставка"), DisplayName("Поворот, °")] public double Rotation { get; set; }
  [Category("Вставка"), DisplayName("Столбцов")] public int Cols { get; set; }
  [Category("Вставка"), DisplayName("Строк")] public int Rows { get; set; }
  [Browsable(false)] public double ColSp { get; set; }
  [Browsable(false)] public double RowSp { get; set; }
  [Browsable(false)] public List<AttribE> Attribs { get; set; }
  [Category("Вставка"), DisplayName("Атрибутов")] public int AttrCount { get { return Attribs.Count; } }

  /// <summary>
  /// Defaults of unit scale and a single cell keep BlockMatrix free of extra scaling and let Write
  /// skip codes 41, 42, 70 and 71.
  /// </summary>
  public InsertE() { Sx = Sy = Sz = 1; Cols = Rows = 1; Attribs = new List<AttribE>(); }

  /// <summary>
  /// Factors apply right to left: the block base moves to the origin, then scaling (a zero scale
  /// counts as 1), then the cell offset, then rotation, then Pos, then Ocs. Because the offset
  /// comes after scaling, it runs along the rotated axes and is not scaled. For example, with Pos
  /// (10,0), Rotation 90, ColSp 5, col 1 and base at the origin, block point (0,0) goes to (5,0),
  /// then (0,5), then (10,5).
  /// </summary>
  public M2 BlockMatrix(Block b, int col = 0, int row = 0) {
    return Ocs * M2.Translate(Pos.X, Pos.Y) * M2.Rotate(Rotation * Math.PI / 180.0) * M2.Translate(col * ColSp, row * RowSp) * M2.Scale(Sx == 0 ? 1 : Sx, Sy == 0 ? 1 : Sy) * M2.Translate(-b.Base.X, -b.Base.Y);
  }

  public override void Draw(DrawCtx c) {
    var lay = c.EffLayer(this);
    // A frozen layer skips the whole insert, attributes included. Depth above 24 also stops
    // drawing, which caps how far nested inserts are followed.
    if ((!c.IgnoreVis && lay.Frozen) || Invisible || c.Depth > 24) return;
    var b = c.Doc.GetBlock(Name);
    if (b != null) {
      var col = c.ColorOf(this); var lw = c.LwOf(this); var lt = c.LtOf(this);
      var bb = c.Doc.BlockBounds(b);
      // Math.Max keeps a zero or negative count drawing one copy.
      for (int ci = 0; ci < Math.Max(1, Cols); ci++) for (int ri = 0; ri < Math.Max(1, Rows); ri++) {
        var m = c.M * BlockMatrix(b, ci, ri);
        // Culling runs only at the top level and only with valid bounds: the block bounds, moved
        // by this cell's matrix, are tested against the renderer's view.
        if (c.Depth == 0 && bb.Valid && !c.R.Visible(bb.Transform(m))) continue;
        var cc = c.Child(m, col, c.EffLayerName(this), lw, lt);
        // Attribute definitions are not drawn, because values come from Attribs. Abort leaves the
        // whole method, so attributes are skipped too.
        foreach (var e in b.Entities) { if (e is AttDefE) continue; if (c.R.Abort) return; e.Draw(cc); }
      }
    }
    // Attributes use the parent context, not a cell matrix, so they are drawn once however many
    // cells there are. A hidden, unfrozen layer still shows the block geometry.
    if (lay.Visible || c.IgnoreVis) foreach (var a in Attribs) a.Draw(c);
  }

  /// <summary>
  /// Composes m with the local placement, then splits the result back into parameters. The
  /// translation terms give Pos and the (A,B) column gives Rotation and Sx. Sy is Det/Sx, so a
  /// mirror lands in Sy's sign. For example, a mirror in X applied to an unrotated unit insert
  /// gives Rotation 180, Sx 1 and Sy -1.
  /// </summary>
  public override void Transform(M2 m) {
    var A = M2.Translate(Pos.X, Pos.Y) * M2.Rotate(Rotation * Math.PI / 180.0) * M2.Scale(Sx, Sy);
    var R = m * A;
    Pos = new Pt(R.E, R.F, Pos.Z);
    Rotation = Math.Atan2(R.B, R.A) * 180.0 / Math.PI;
    Sx = Math.Sqrt(R.A * R.A + R.B * R.B); Sy = Sx > 1e-300 ? R.Det / Sx : Sy;
    ColSp *= m.ScaleFactor; RowSp *= m.ScaleFactor;
    foreach (var a in Attribs) a.Transform(m);
  }

  public override void NormalizeOcs() {
    if (!NegZ) return;
    // Mirrors X so the insert looks the same under a +Z extrusion. Negating Sx and ColSp flips the
    // geometry and the column direction, and Pos.Z is dropped to 0.
    Pos = new Pt(-Pos.X, Pos.Y, 0); Rotation = -Rotation; Sx = -Sx; ColSp = -ColSp; Extrusion = new Pt(0, 0, 1);
  }
  /// <summary>
  /// Cloning attributes keeps copies from sharing AttribE objects.
  /// </summary>
  protected override void DeepCopy() { Attribs = Attribs.Select(a => (AttribE)a.Clone()).ToList(); }

  public override IEnumerable<KeyValuePair<Pt, int>> Snaps() { yield return new KeyValuePair<Pt, int>(Pos, 3); }

  public override string Geom() { return Name + ";" + R(Pos) + ";" + R(Sx) + ";" + R(Sy) + ";" + R(Rotation) + ";" + string.Join(",", Attribs.Select(a => a.Value)); }
  public override void Write(DxfOut w) {
    w.Head("INSERT", this);
    // Group 66 announces the attributes written after the entity, which end with SEQEND and the
    // layer.
    if (Attribs.Count > 0) w.I(66, 1);
    w.S(2, w.BlockName(Name)); w.P(10, Pos);
    if (Sx != 1) w.D(41, Sx);
    if (Sy != 1) w.D(42, Sy);
    if (Rotation != 0) w.D(50, Rotation);
    if (Cols > 1) { w.I(70, Cols); w.D(44, ColSp); }
    if (Rows > 1) { w.I(71, Rows); w.D(45, RowSp); }
    w.Ext(this);
    if (Attribs.Count > 0) { foreach (var a in Attribs) a.Write(w); w.Raw(0, "SEQEND"); w.Raw(8, Layer); }
  }
}

/// <summary>Размер. Если есть блок геометрии размера — рисуется он; иначе — выносные линии и текст измерения.</summary>
public class DimensionE : Entity {
  public override string Type { get { return "DIMENSION"; } }
  [Category("Размер"), DisplayName("Блок")] public string Block { get; set; }
  [Category("Размер"), DisplayName("Текст")] public string Text { get; set; }
  [Category("Размер"), DisplayName("Измерение")] public double Measurement { get; set; }
  [Browsable(false)] public Pt Def { get; set; }
  [Browsable(false)] public Pt Mid { get; set; }
  [Browsable(false)] public Pt P13 { get; set; }
  [Browsable(false)] public Pt P14 { get; set; }
  [Browsable(false)] public int DimType { get; set; }
  /// <summary>
  /// Holds every transform applied so far. Both the block path and the fallback path draw through
  /// c.M * Extra.
  /// </summary>
  [Browsable(false)] public M2 Extra = M2.Identity;
  public override void Draw(DrawCtx c) {
    if (c.Opt.HideDims || (!c.IgnoreVis && !c.EffLayer(this).Visible)) return;
    var b = c.Doc.GetBlock(Block);
    var col = c.ColorOf(this);
    if (b != null) { // блок геометрии размера, с накопленным преобразованием Extra
      var cc = c.Child(c.M * Extra, col, c.EffLayerName(this), c.LwOf(this), c.LtOf(this));
      foreach (var e in b.Entities) e.Draw(cc);
      return;
    }
    var st = c.StyleOf(this, 0);
    var t = c.M * Extra;
    // The extension polyline P13–Def–P14 is drawn only when P13 or P14 is not at the origin; both
    // at (0,0) counts as absent.
    if (P13.X != 0 || P13.Y != 0 || P14.X != 0 || P14.Y != 0) c.R.Polyline(new[] { t.Apply(P13), t.Apply(Def), t.Apply(P14) }, false, st);
    // An empty text or "<>" shows the measurement with up to two decimals, so 12.345 becomes
    // "12.35". Otherwise "<>" inside the text is replaced, so "R<>" becomes "R12.35".
    var m = string.IsNullOrEmpty(Text) || Text == "<>" ? Measurement.ToString("0.##") : Text.Replace("<>", Measurement.ToString("0.##"));
    c.R.Text(new TextRun { Text = G.DecodeText(m), Frame = t * M2.Translate(Mid.X, Mid.Y), Height = c.Doc.DimAsz * c.Doc.DimScale, Color = col });
  }
  /// <summary>
  /// Only Extra changes; Def, Mid, P13 and P14 stay in their original coordinates.
  /// </summary>
  public override void Transform(M2 m) { Extra = m * Extra; }
  public override string Geom() { return Block + ";" + R(Def) + ";" + R(Measurement) + ";" + Text; }
  public override void Write(DxfOut w) {
    // Without a block nothing is written. Otherwise the dimension is written as an INSERT of its
    // block, placed at Extra's image of the origin.
    var b = w.Doc.GetBlock(Block); if (b == null) return;
    w.Head("INSERT", this); w.S(2, w.BlockName(Block));
    var p0 = Extra.Apply(new Pt(0, 0, 0)); w.P(10, p0);
    // The same uniform scale goes to both 41 and 42, and only when it differs from 1 by more than
    // 1e-9.
    var s = Extra.ScaleFactor; if (Math.Abs(s - 1) > 1e-9) { w.D(41, s); w.D(42, s); }
    if (Math.Abs(Extra.Rotation) > 1e-9) w.D(50, Extra.Rotation * 180.0 / Math.PI);
  }
}

/// <summary>Линия образца штриховки: угол, базовая точка, смещение между проходами и штрихи.</summary>
public class PatLine { public double Angle; public Pt Base; public Pt Offset; public double[] Dash = new double[0]; }

public class HatchE : Entity {
  public override string Type { get { return "HATCH"; } }
  [Category("Штриховка"), DisplayName("Образец")] public string Pattern { get; set; }
  [Category("Штриховка"), DisplayName("Сплошная")] public bool Solid { get; set; }
  [Category("Штриховка"), DisplayName("Угол, °")] public double Angle { get; set; }
  [Category("Штриховка"), DisplayName("Масштаб")] public double Scale { get; set; }
  [Browsable(false)] public List<List<Pt>> Rings { get; set; }
  [Browsable(false)] public List<PatLine> Lines { get; set; }
  [Browsable(false)] public int Gradient { get; set; } // код градиента — вид остаётся сплошным
  [Browsable(false)] public bool IsWipeout { get; set; }
  [Category("Штриховка"), DisplayName("Контуров")] public int RingCount { get { return Rings.Count; } }
  /// <summary>
  /// Signed ring areas are summed before Abs, so rings wound opposite to the outer one subtract
  /// from the total.
  /// </summary>
  [Category("Штриховка"), DisplayName("Площадь")] public override double Area { get { double s = 0; foreach (var r in Rings) s += G.PolyArea(r); return Math.Abs(s); } }

  public HatchE() { Rings = new List<List<Pt>>(); Lines = new List<PatLine>(); Pattern = "SOLID"; Scale = 1; }

  public override void Draw(DrawCtx c) {
    if (!c.Visible(this) || Rings.Count == 0) return;
    var M = c.M * Ocs;
    var polys = Rings.Select(r => r.Select(M.Apply).ToList()).ToList();
    var col = c.ColorOf(this);
    if (IsWipeout) { c.R.Fill(polys, c.Opt.Bg); return; }
    if (Solid || Gradient != 0) { c.R.Fill(polys, col); return; }
    // Without pattern lines, 45° lines are used whose offset is perpendicular with length
    // 3.175·Scale. With Scale 2, the spacing computed below is 6.35.
    var lines = Lines.Count > 0 ? Lines : new List<PatLine>{ new PatLine{ Angle = 45, Offset = new Pt(-3.175 * Scale * Math.Sin(Math.PI / 4), 3.175 * Scale * Math.Cos(Math.PI / 4), 0) } };
    var st = c.StyleOf(this, 0);
    // One segment budget is shared by all pattern lines; each line's segments reduce what the next
    // may produce.
    int budget = 6000;
    foreach (var pl in lines) {
      double a = pl.Angle * Math.PI / 180.0;
      double sp = Math.Abs(-pl.Offset.X * Math.Sin(a) + pl.Offset.Y * Math.Cos(a));
      // Spacing under 1.2 pixels fills the rings with a translucent colour (alpha 70) instead. The
      // return also skips the remaining pattern lines.
      if (sp * M.ScaleFactor < c.R.PixelSize * 1.2) { c.R.Fill(polys, System.Drawing.Color.FromArgb(70, col)); return; }
      var segs = G.HatchLines(Rings, a, pl.Base, sp, budget);
      // A null result from HatchLines falls back to the same translucent fill.
      if (segs == null) { c.R.Fill(polys, System.Drawing.Color.FromArgb(70, col)); return; }
      budget -= segs.Count;
      var s2 = st;
      // Dash lengths are scaled to the screen only when more than one value exists.
      if (pl.Dash.Length > 1) s2.Dash = pl.Dash.Select(d => d * M.ScaleFactor).ToArray();
      // Segments come from the untransformed rings, so each end is mapped by M here.
      foreach (var sg in segs) c.R.Polyline(new[] { M.Apply(sg[0]), M.Apply(sg[1]) }, false, s2);
    }
  }

  public override void Transform(M2 m) {
    // Линии пересчитываются мировой матрицей: вращение встаёт в угол и смещения, её масштаб — в расстояния проходов
    // и в длины штрихов.
    Rings = Rings.Select(r => r.Select(m.Apply).ToList()).ToList();
    double rot = m.Rotation;
    double sc = m.ScaleFactor;
    // Base is mapped as a point and Offset as a vector, so translation moves only Base.
    foreach (var l in Lines) { l.Base = m.Apply(l.Base); l.Offset = m.ApplyVec(l.Offset); l.Angle += rot * 180.0 / Math.PI; l.Dash = l.Dash.Select(d => d * sc).ToArray(); }
    Angle += rot * 180.0 / Math.PI;
    Scale *= sc;
  }

  public override void NormalizeOcs() {
    if (!NegZ) return;
    Rings = Rings.Select(r => r.Select(p => new Pt(-p.X, p.Y, 0)).ToList()).ToList();
    // Mirroring turns angle a into 180−a, so 30° becomes 150°.
    foreach (var l in Lines) { l.Base = new Pt(-l.Base.X, l.Base.Y, 0); l.Offset = new Pt(-l.Offset.X, l.Offset.Y, 0); l.Angle = 180.0 - l.Angle; }
    Extrusion = new Pt(0, 0, 1);
  }
  /// <summary>
  /// New lists and dash arrays keep the copy's rings and lines independent of the source.
  /// </summary>
  protected override void DeepCopy() { Rings = Rings.Select(r => new List<Pt>(r)).ToList(); Lines = Lines.Select(l => new PatLine { Angle = l.Angle, Base = l.Base, Offset = l.Offset, Dash = (double[])l.Dash.Clone() }).ToList(); }

  public override string Geom() { return Pattern + ";" + string.Join("|", Rings.Select(r => string.Join(";", r.Select(R)))); }
  public override void Write(DxfOut w) { w.WriteHatch(this); }
}

/// <summary>SOLID / TRACE — заполненный четырёхугольник; вершины хранятся в порядке DXF, поэтому при рисовании 3-я и 4-я меняются местами.</summary>
public class SolidE : Entity {
  [Browsable(false)] public bool IsTrace;
  public override string Type { get { return IsTrace ? "TRACE" : "SOLID"; } }
  [Browsable(false)] public Pt[] P { get; set; }
  public SolidE() { P = new Pt[4]; }

  public override void Draw(DrawCtx c) {
    if (!c.Visible(this)) return;
    var M = c.M * Ocs;
    // For corners stored as (0,0), (1,0), (0,1), (1,1), the drawn order (0,0), (1,0), (1,1), (0,1)
    // gives an outline that does not cross itself.
    var poly = new List<Pt>{ M.Apply(P[0]), M.Apply(P[1]), M.Apply(P[3]), M.Apply(P[2]) };
    c.R.Fill(new List<List<Pt>>{ poly }, c.ColorOf(this));
  }
  public override void Transform(M2 m) { P = P.Select(m.Apply).ToArray(); }
  public override void NormalizeOcs() { if (NegZ) { P = P.Select(p => new Pt(-p.X, p.Y, 0)).ToArray(); Extrusion = new Pt(0, 0, 1); } }
  protected override void DeepCopy() { P = (Pt[])P.Clone(); }

  /// <summary>
  /// Every corner snaps with kind 0, while an insert offers only Pos, with kind 3.
  /// </summary>
  public override IEnumerable<KeyValuePair<Pt, int>> Snaps() { foreach (var p in P) yield return new KeyValuePair<Pt, int>(p, 0); }

  public override string Geom() { return string.Join(";", P.Select(R)); }
  public override void Write(DxfOut w) {
    // Corners are written in stored DXF order, without the swap used for drawing.
    w.Head(Type, this); w.P(10, P[0]); w.P(11, P[1]); w.P(12, P[2]); w.P(13, P[3]); w.Ext(this);
  }
}
}
