/*
 * Defines the circle, arc and elliptical arc entities. Each draws itself by turning its curve into
 * points and handing them to Polyline, updates its geometry under an M2 transform, flips itself
 * when NegZ is set, reports snap points with a kind code, builds a Geom string and writes DXF
 * groups. ArcE inherits the centre and radius from CircleE and reuses its Transform, Geom and
 * ObjectToString-free members. It adds start and end angles in degrees. EllipseE keeps its own
 * parameter range in radians and is written out as a polyline approximation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CadView
{
    public class CircleE : Entity
    {
        public override string Type { get { return "CIRCLE"; } }
        [DisplayName("Центр"), Category("Геометрия")]
        public Pt C { get; set; }
        [DisplayName("Радиус"), Category("Геометрия")]
        public double Rad { get; set; }

        [DisplayName("Длина окружности"), Category("Геометрия")]
        public override double Length { get { return 2 * Math.PI * Rad; } }
        [DisplayName("Площадь"), Category("Геометрия")]
        public override double Area { get { return Math.PI * Rad * Rad; } }

        public override void Draw(DrawCtx c)
        {
            if (!c.Visible(this)) return;
            M2 m = c.M * Ocs;
            // Step is pixel size divided by the scale factor, so it is measured in entity units.
            // For example, a pixel size of 0.5 at scale 2 gives 0.25. The Math.Max floor keeps a
            // zero scale from dividing by zero.
            double step = c.R.PixelSize / Math.Max(m.ScaleFactor, 1e-300);
            List<Pt> pts = G.Arc(C, Rad, 0, 0, step, true).Select(m.Apply).ToList();
            c.R.Polyline(pts, true, c.StyleOf(this, 0));
        }

        public override void Transform(M2 m)
        {
            C = m.Apply(C);
            Rad *= m.ScaleFactor;
        }
        public override void NormalizeOcs()
        {
            // Only the X and Z of the centre are negated. Resetting Extrusion to (0,0,1) records
            // that the flip has been applied.
            if (NegZ) { C = new Pt(-C.X, C.Y, -C.Z); Extrusion = new Pt(0, 0, 1); }
        }

        public override IEnumerable<KeyValuePair<Pt, int>> Snaps()
        {
            // Kind 2 marks the centre. Kind 0 marks the four quadrant points at 0°, 90°, 180° and
            // 270°, which are placed at Z = 0.
            yield return new KeyValuePair<Pt, int>(C, 2);
            for (int i = 0; i < 4; i++)
                yield return new KeyValuePair<Pt, int>(new Pt(C.X + Rad * Math.Cos(i * Math.PI / 2), C.Y + Rad * Math.Sin(i * Math.PI / 2), 0), 0);
        }
        public override string Geom() { return R(C) + ";" + R(Rad); }

        public override void Write(DxfOut w)
        {
            w.Head("CIRCLE", this);
            w.P(10, C); w.D(40, Rad); w.Ext(this);
        }
    }

    /// <summary>Дуга. Углы — от оси X против часовой, в градусах, в СКП.</summary>
    public class ArcE : CircleE
    {
        public override string Type { get { return "ARC"; } }
        [DisplayName("Начальный угол, °"), Category("Геометрия")]
        public double A0 { get; set; }
        [DisplayName("Конечный угол, °"), Category("Геометрия")]
        public double A1 { get; set; }

        // длина дуги = R * угол * π/180
        private double Sweep
        {
            get
            {
                // The difference is wrapped into (0, 360], so an arc that crosses 0° still has a
                // positive sweep. For example, A0 = 350 and A1 = 10 give 20. Equal angles give
                // 360, a full circle.
                double d = A1 - A0;
                while (d <= 0) d += 360;
                return d;
            }
        }
        [DisplayName("Длина дуги"), Category("Геометрия")]
        public override double Length { get { return Rad * Sweep * Math.PI / 180; } }
        [Browsable(false)]
        public override double Area { get { return double.NaN; } }

        public override void Draw(DrawCtx c)
        {
            if (!c.Visible(this)) return;
            M2 m = c.M * Ocs;
            double step = c.R.PixelSize / Math.Max(m.ScaleFactor, 1e-300);
            List<Pt> pts = G.Arc(C, Rad, A0 * Math.PI / 180, A1 * Math.PI / 180, step, false).Select(m.Apply).ToList();
            c.R.Polyline(pts, false, c.StyleOf(this, 0));
        }

        public override void Transform(M2 m)
        {
            double axisDeg = m.Rotation * 180 / Math.PI;
            // A mirror reverses the direction of travel, so the angles are reflected about the
            // axis angle and also swapped to keep A0→A1 counter-clockwise. The centre and radius
            // are then updated by base.Transform.
            if (m.Mirrored) { double t = A0; A0 = axisDeg - A1; A1 = axisDeg - t; }
            else { A0 += axisDeg; A1 += axisDeg; }
            base.Transform(m);
        }
        public override void NormalizeOcs()
        {
            if (NegZ)
            {
                // зеркалирование вокруг оси OCS: a -> 180 - a (по углу, как в AutoCAD)
                double t = A0; A0 = 180 - A1; A1 = 180 - t;
                C = new Pt(-C.X, C.Y, -C.Z); Extrusion = new Pt(0, 0, 1);
            }
        }

        private Pt At(double deg)
        {
            return new Pt(C.X + Rad * Math.Cos(deg * Math.PI / 180), C.Y + Rad * Math.Sin(deg * Math.PI / 180), 0);
        }
        public override IEnumerable<KeyValuePair<Pt, int>> Snaps()
        {
            yield return new KeyValuePair<Pt, int>(C, 2);
            yield return new KeyValuePair<Pt, int>(At(A0), 0);
            yield return new KeyValuePair<Pt, int>(At(A1), 0);
            // The midpoint is found by going half of Sweep from A0, so it stays correct when the
            // arc crosses 0°. The midpoint gets kind 1 and the endpoints get kind 0.
            yield return new KeyValuePair<Pt, int>(At(A0 + Sweep / 2), 1);
        }
        public override string Geom() { return base.Geom() + ";" + R(A0) + ";" + R(A1); }

        public override void Write(DxfOut w)
        {
            w.Head("ARC", this);
            w.P(10, C); w.D(40, Rad); w.D(50, A0); w.D(51, A1); w.Ext(this);
        }
    }

    /// <summary>Эллипс: центр, вектор большой полуоси, отношение малой к большой, параметры начала и конца.</summary>
    public class EllipseE : Entity
    {
        public override string Type { get { return "ELLIPSE"; } }
        [DisplayName("Центр"), Category("Геометрия")] public Pt C { get; set; }
        [DisplayName("Большая полуось (вектор)"), Category("Геометрия")] public Pt Major { get; set; }
        [DisplayName("Отношение осей"), Category("Геометрия")] public double Ratio { get; set; }
        [DisplayName("Начальный параметр"), Category("Геометрия")] public double P0 { get; set; }
        [DisplayName("Конечный параметр"), Category("Геометрия")] public double P1 { get; set; }

        public List<Pt> Points(double pix)
        {
            // The semi-major length comes from the Major vector, and the minor length is that
            // value scaled by Ratio. The Major direction gives the rotation of the whole ellipse.
            double a = Major.Len2D, b = a * Ratio;
            double rot = Math.Atan2(Major.Y, Major.X);
            double p0 = P0, p1 = P1;
            while (p1 <= p0) p1 += 2 * Math.PI;
            // полный эллипс: диапазон 2π или P0=P1=0
            if (Math.Abs(p1 - p0 - 2 * Math.PI) < 1e-9 || (P0 == 0 && P1 == 0)) { p0 = 0; p1 = 2 * Math.PI; }
            int n = G.Segments(a, p1 - p0, pix);
            double cr = Math.Cos(rot), sr = Math.Sin(rot);
            List<Pt> pts = new List<Pt>(n + 1);
            // n + 1 samples are taken, so both p0 and p1 are included. Each point on the
            // axis-aligned ellipse is rotated by rot and then moved by C.
            for (int i = 0; i <= n; i++)
            {
                double t = p0 + (p1 - p0) * i / n;
                double x = a * Math.Cos(t), y = b * Math.Sin(t);
                pts.Add(new Pt(C.X + x * cr - y * sr, C.Y + x * sr + y * cr, 0));
            }
            return pts;
        }
        private bool Full
        {
            // Uses the same wrap as Points but with a looser 1e-6 tolerance. Equal P0 and P1 wrap
            // to 2π and count as full. The result decides whether the drawn and written polyline
            // is closed.
            get { double d = P1 - P0; while (d <= 0) d += 2 * Math.PI; return Math.Abs(d - 2 * Math.PI) < 1e-6; }
        }

        public override void Draw(DrawCtx c)
        {
            if (!c.Visible(this)) return;
            // Unlike the circle and arc, this does not go through Ocs. A NegZ ellipse gets an
            // extra M2.Scale(-1, 1) in front of c.M instead.
            M2 m = NegZ ? c.M * M2.Scale(-1, 1) : c.M;
            var pts = Points(c.Pix).Select(m.Apply).ToList();
            c.R.Polyline(pts, Full, c.StyleOf(this, 0));
        }

        public override void Transform(M2 m)
        {
            C = m.Apply(C);
            // ApplyVec is used because Major is a direction relative to C, not a location. Ratio
            // is left unchanged.
            Major = m.ApplyVec(Major);
            if (m.Mirrored) { double t = P0; P0 = -P1; P1 = -t; }
        }
        public override void NormalizeOcs()
        {
            if (NegZ)
            {
                C = new Pt(-C.X, C.Y, 0);
                Major = new Pt(-Major.X, Major.Y, 0);
                // Negating and swapping keeps P0→P1 increasing while reflecting the parameters
                // across the major axis.
                double t = P0; P0 = -P1; P1 = -t; // (2pi - t1, 2pi - t0)
                Extrusion = new Pt(0, 0, 1);
            }
        }
        public override IEnumerable<KeyValuePair<Pt, int>> Snaps()
        {
            yield return new KeyValuePair<Pt, int>(C, 2);
        }
        [DisplayName("Длина"), Category("Геометрия")]
        public override double Length
        {
            // The sampling argument is tied to the ellipse's own size (Major.Len2D / 500), so the
            // length does not depend on the current zoom.
            get { return G.PolyLength(Points(Major.Len2D / 500), false); }
        }
        public override string Geom() { return R(C) + ";" + R(Major) + ";" + R(Ratio) + ";" + R(P0) + ";" + R(P1); }

        /// <summary>
        /// No ELLIPSE record is written. The curve is sampled at Major.Len2D / 300 and passed to
        /// WritePolyApprox, closed only when Full.
        /// </summary>
        public override void Write(DxfOut w) { w.WritePolyApprox(this, Points(Major.Len2D / 300), Full); }
    }
}
