/*
 * Value types for CAD geometry: a point or vector, a 2D affine matrix and an XY bounding box. Pt
 * turns into semicolon-separated text through ToString and is parsed back by PtConverter. M2 maps
 * points and vectors, and BBox.Transform uses it by mapping a box's four corners. All three are
 * structs, so each assignment makes a copy, and mutating calls such as BBox.Add must be made on a
 * variable.
 */
using System;
using System.Globalization;
using System.Linq;
using System.IO.Compression;
using System.Windows.Forms;
using System.ComponentModel;

namespace CadView
{
    /// <summary>
    /// Z defaults to 0 for 2D use; Len2D and Dist ignore Z, while Len, Dist3, DotP and Cross use
    /// all three components.
    /// </summary>
    [TypeConverter(typeof(PtConverter))]
    public struct Pt
    {
        public double X, Y, Z;
        public Pt(double x, double y, double z = 0) { X = x; Y = y; Z = z; }
        public static Pt operator +(Pt a, Pt b) { return new Pt(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Pt operator -(Pt a, Pt b) { return new Pt(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Pt operator *(Pt a, double k) { return new Pt(a.X * k, a.Y * k, a.Z * k); }
        public double Len { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        public double Len2D { get { return Math.Sqrt(X * X + Y * Y); } }
        public static double Dist(Pt a, Pt b) { double dx = a.X - b.X, dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }
        public static double Dist3(Pt a, Pt b) { return (a - b).Len; }
        /// <summary>
        /// A vector shorter than 1e-300 is returned unchanged, so normalizing a zero vector gives
        /// zero instead of NaN.
        /// </summary>
        public Pt Norm() { double l = Len; return l < 1e-300 ? this : this * (1 / l); }
        /// <summary>
        /// Right-handed: Cross((1,0,0), (0,1,0)) is (0,0,1).
        /// </summary>
        public static Pt Cross(Pt a, Pt b) { return new Pt(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        public static double DotP(Pt a, Pt b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        /// <summary>
        /// Z is written only when |Z| &gt; 1e-12, with at most four decimals in the current
        /// culture, so (1.5, 2, 0) gives "1,5; 2" where comma is the decimal mark.
        /// </summary>
        public override string ToString() { return F(X) + "; " + F(Y) + (Math.Abs(Z) > 1e-12 ? "; " + F(Z) : ""); }
        public static string F(double v) { return v.ToString("0.####", CultureInfo.CurrentCulture); }
    }

    public class PtConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext c, Type t) { return t == typeof(string) || base.CanConvertFrom(c, t); }
        public override object ConvertFrom(ITypeDescriptorContext c, CultureInfo culture, object value)
        {
            string s = value as string;
            if (s == null) return base.ConvertFrom(c, culture, value);
            var p = s.Split(';');
            // Components are split on ';' so a comma can serve as the decimal mark; commas become
            // dots and are parsed invariantly, so "1,5" and "1.5" both read as 1.5. Missing
            // components become 0, extra ones are ignored, and an empty or non-numeric part throws
            // from double.Parse.
            double[] d = p.Select(x => double.Parse(x.Trim().Replace(',', '.'), CultureInfo.InvariantCulture)).ToArray();
            return new Pt(d.Length > 0 ? d[0] : 0, d.Length > 1 ? d[1] : 0, d.Length > 2 ? d[2] : 0);
        }
    }

    /// <summary>
    /// Affine matrix mapping (x, y) to (A·x + C·y + E, B·x + D·y + F); Z passes through untouched.
    /// </summary>
    public struct M2
    {
        /// <summary>
        /// default(M2) is all zeros, so Identity must set A and D explicitly.
        /// </summary>
        public static readonly M2 Identity = new M2 { A = 1, D = 1 };
        public double A, B, C, D, E, F;
        public Pt Apply(Pt p) { return new Pt(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F, p.Z); }
        /// <summary>
        /// Same as Apply without the E/F translation, for directions and offsets.
        /// </summary>
        public Pt ApplyVec(Pt v) { return new Pt(A * v.X + C * v.Y, B * v.X + D * v.Y, v.Z); }
        /// <summary>
        /// The right operand is applied first: Translate(5,0) * Scale(2,2) maps (1,0) to (2,0) and
        /// then to (7,0).
        /// </summary>
        public static M2 operator *(M2 m, M2 n)
        {
            return new M2
            {
                A = m.A * n.A + m.C * n.B,
                B = m.B * n.A + m.D * n.B,
                C = m.A * n.C + m.C * n.D,
                D = m.B * n.C + m.D * n.D,
                E = m.A * n.E + m.C * n.F + m.E,
                F = m.B * n.E + m.D * n.F + m.F
            };
        }
        public static M2 Translate(double x, double y) { return new M2 { A = 1, D = 1, E = x, F = y }; }
        /// <summary>
        /// Counterclockwise with Y up: Rotate(π/2) maps (1,0) to (0,1).
        /// </summary>
        public static M2 Rotate(double rad) { double c = Math.Cos(rad), s = Math.Sin(rad); return new M2 { A = c, B = s, C = -s, D = c }; }
        public static M2 Scale(double sx, double sy) { return new M2 { A = sx, D = sy }; }
        public static M2 Shear(double tanX) { return new M2 { A = 1, C = tanX, D = 1 }; }
        public double Det { get { return A * D - B * C; } }
        /// <summary>
        /// Geometric mean of the axis scales, so Scale(4,1) gives 2; Rotation reads the angle of
        /// the mapped X axis, and Scale(-1,1) counts as mirrored.
        /// </summary>
        public double ScaleFactor { get { return Math.Sqrt(Math.Abs(Det)); } }
        public double Rotation { get { return Math.Atan2(B, A); } }
        public bool Mirrored { get { return Det < 0; } }
        public M2 Inverse()
        {
            double det = Det;
            // A singular matrix yields Identity rather than throwing.
            if (Math.Abs(det) < 1e-300) return Identity;
            M2 r = new M2 { A = D / det, B = -B / det, C = -C / det, D = A / det };
            // The inverse translation is the inverse linear part applied to -(E, F);
            // Translate(3,4) inverts to E = -3, F = -4.
            r.E = -(r.A * E + r.C * F);
            r.F = -(r.B * E + r.D * F);
            return r;
        }
    }

    /// <summary>
    /// Valid marks a non-empty box; Width, Height and Center mean nothing while it is false, and
    /// Intersects and Contains return false.
    /// </summary>
    public struct BBox
    {
        public double MinX, MinY, MaxX, MaxY;
        public bool Valid;
        /// <summary>
        /// The extreme values are never compared against, because Add takes the first point as both
        /// corners while Valid is false.
        /// </summary>
        public static BBox Empty { get { return new BBox { MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue }; } }
        public void Add(Pt p)
        {
            // NaN or infinite points are skipped so the box stays finite.
            if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y)) return;
            if (!Valid) { MinX = MaxX = p.X; MinY = MaxY = p.Y; Valid = true; return; }
            if (p.X < MinX) MinX = p.X;
            if (p.X > MaxX) MaxX = p.X;
            if (p.Y < MinY) MinY = p.Y;
            if (p.Y > MaxY) MaxY = p.Y;
        }
        public void Add(BBox b)
        {
            if (!b.Valid) return;
            Add(new Pt(b.MinX, b.MinY));
            Add(new Pt(b.MaxX, b.MaxY));
        }
        public double Width { get { return MaxX - MinX; } }
        public double Height { get { return MaxY - MinY; } }
        public Pt Center { get { return new Pt((MinX + MaxX) / 2, (MinY + MaxY) / 2); } }
        /// <summary>
        /// Comparisons are inclusive, so boxes that only touch at an edge intersect.
        /// </summary>
        public bool Intersects(BBox o) { return Valid && o.Valid && MinX <= o.MaxX && MaxX >= o.MinX && MinY <= o.MaxY && MaxY >= o.MinY; }
        public bool Contains(BBox o) { return Valid && o.Valid && MinX <= o.MinX && MaxX >= o.MaxX && MinY <= o.MinY && MaxY >= o.MaxY; }
        /// <summary>
        /// Valid is not checked; a negative d shrinks the box.
        /// </summary>
        public BBox Inflate(double d) { BBox b = this; b.MinX -= d; b.MinY -= d; b.MaxX += d; b.MaxY += d; return b; }
        public double DistTo(Pt p)
        {
            // Zero inside or on the edge; for box (0,0)–(10,10) and point (13,14), dx = 3, dy = 4,
            // result 5.
            double dx = Math.Max(0, Math.Max(MinX - p.X, p.X - MaxX)), dy = Math.Max(0, Math.Max(MinY - p.Y, p.Y - MaxY));
            return Math.Sqrt(dx * dx + dy * dy);
        }
        public BBox Transform(M2 m)
        {
            // The result bounds the four mapped corners, so after a rotation it can be larger than
            // the rotated content's own box; an invalid box stays invalid.
            BBox r = Empty;
            if (!Valid) return r;
            r.Add(m.Apply(new Pt(MinX, MinY))); r.Add(m.Apply(new Pt(MaxX, MinY)));
            r.Add(m.Apply(new Pt(MinX, MaxY))); r.Add(m.Apply(new Pt(MaxX, MaxY)));
            return r;
        }
    }
}
