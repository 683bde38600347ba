/*
 * Turns DXF geometry and text into drawable points and plain strings. Arcs given by bulge or by
 * center and angles are flattened into point lists whose density comes from Segments and a pixel
 * size. OCS normals are mapped to world axes, NURBS splines are sampled by de Boor evaluation, and
 * hatch rings are cut into scan-line segments. Polygon helpers give area, length, point-to-segment
 * distance, even-odd containment and ear-clipping triangles, with Triangulate relying on the sign
 * of PolyArea for orientation. Text helpers strip DXF and MTEXT control codes, and ParseD and
 * ParseI read numbers in invariant culture, falling back to 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CadView {
/// <summary>Математика DXF: дуги, сплайны, OCS.</summary>
public static class G {
    /// <summary>
    /// Shared invariant culture, so numbers written with a dot decimal separator parse the same
    /// under any system locale.
    /// </summary>
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Число сегментов для дуги радиуса r на экран.</summary>
    public static int Segments(double r, double sweep, double pix) {
        // A degenerate radius or pixel size falls back to a fixed 8 segments.
        if (r <= 0 || pix <= 0) return 8;
        // The allowed sagitta is about a third of a pixel, but never below a millionth of the
        // radius, so huge circles do not demand absurd segment counts.
        double dev = Math.Max(pix * 0.35, r * 1e-6);          // допуск в долях пикселя
        // When the tolerance reaches the radius, the arc is below pixel accuracy, so about one
        // segment per quarter turn, and at least 3, is used.
        if (dev >= r) return Math.Max(3, (int)(sweep / (Math.PI / 2)) + 1);
        // A chord whose midpoint lies dev inside a circle of radius r spans 2·acos(1 − dev/r); r =
        // 100 and dev = 0.35 give about 0.167 rad, so a full circle needs ceil(6.283 / 0.167) = 38
        // segments.
        double step = 2 * Math.Acos(1 - dev / r);
        int n = (int)Math.Ceiling(Math.Abs(sweep) / Math.Max(step, 1e-4));
        // Clamped to 2..1440, so tiny arcs still bend and deep zoom cannot explode the point
        // count.
        return Math.Max(2, Math.Min(n, 1440));
    }

    /// <summary>Дуга по выпуклости (полилиния).</summary>
    public static void BulgeArc(Pt a, Pt b, double bulge, double pix, List<Pt> outp) {
        // The start point is never appended here, so the caller's list must already end with a; a
        // zero bulge is a straight segment and adds only b.
        if (Math.Abs(bulge) < 1e-9) { outp.Add(b); return; }
        double chord = Pt.Dist(a, b);
        if (chord < 1e-12) { outp.Add(b); return; }
        // Bulge is tan(θ/4), so the included angle is 4·atan(bulge); bulge 1 gives θ = π, a half
        // circle, and the sign gives the turning direction.
        double theta = 4 * Math.Atan(bulge);                  // полный угол дуги
        // Radius from chord and half angle: chord 2 with bulge 1 gives r = 2 / (2·sin(π/2)) = 1.
        double r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
        Pt mid = new Pt((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0);
        // Distance from the chord midpoint to the center, clamped at 0 so rounding cannot feed a
        // negative value to Sqrt.
        double h = Math.Sqrt(Math.Max(0, r * r - chord * chord / 4));
        Pt d = new Pt((b.X - a.X) / chord, (b.Y - a.Y) / chord, 0);
        Pt nrm = new Pt(-d.Y, d.X, 0);
        // The center lies left of a→b for a positive bulge and right for a negative one, and moves
        // to the other side of the chord when the arc exceeds a half circle.
        double sgn = (bulge > 0 ? 1 : -1) * (Math.Abs(theta) > Math.PI ? -1 : 1);
        Pt c = new Pt(mid.X + nrm.X * h * sgn, mid.Y + nrm.Y * h * sgn, 0);
        // Angles start at a and advance by θ/n, so a negative θ walks clockwise.
        double a0 = Math.Atan2(a.Y - c.Y, a.X - c.X);
        int n = Segments(r, Math.Abs(theta), pix);
        for (int i = 1; i <= n; i++) {
            double ang = a0 + theta * i / n;
            // The last point is b itself rather than a recomputed point, so consecutive segments
            // join exactly; generated points keep a's Z.
            outp.Add(i == n ? b : new Pt(c.X + r * Math.Cos(ang), c.Y + r * Math.Sin(ang), a.Z));
        }
    }

    /// <summary>Центр и радиус дуги по выпуклости (для DXF ARC).</summary>
    public static Pt BulgeCenter(Pt a, Pt b, double bulge, out double r) {
        // Repeats the center and radius construction of BulgeArc without producing points,
        // returning the radius through r.
        double chord = Pt.Dist(a, b);
        double theta = 4 * Math.Atan(bulge);
        r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
        Pt mid = new Pt((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0);
        double h = Math.Sqrt(Math.Max(0, r * r - chord * chord / 4));
        Pt d = new Pt((b.X - a.X) / chord, (b.Y - a.Y) / chord, 0);
        Pt nrm = new Pt(-d.Y, d.X, 0);
        double sgn = (bulge > 0 ? 1 : -1) * (Math.Abs(theta) > Math.PI ? -1 : 1);
        return new Pt(mid.X + nrm.X * h * sgn, mid.Y + nrm.Y * h * sgn, 0);
    }

    /// <summary>Дуга по центру/радиусу и углам → точки.</summary>
    public static List<Pt> Arc(Pt c, double r, double a0, double a1, double pix, bool full = false) {
        // Open arcs with a1 not above a0 wrap forward by whole turns: a0 = 3π/2 and a1 = π/2 give
        // a sweep of π, and equal angles give a full turn.
        double sweep = full ? 2 * Math.PI : a1 - a0;
        if (!full) while (sweep <= 0) sweep += 2 * Math.PI;
        int n = Segments(r, sweep, pix);
        var list = new List<Pt>(n + 1);
        // n segments yield n + 1 points, both ends included, all at the center's Z.
        for (int i = 0; i <= n; i++) {
            double a = a0 + sweep * i / n;
            list.Add(new Pt(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a), c.Z));
        }
        return list;
    }

    /// <summary>Вектор OCS → WCS. Если OCS = Z (0,0,1) — без изменений.</summary>
    public static Pt OcsToWcs(Pt p, Pt n) {
        if (Math.Abs(n.X) < 1e-12 && Math.Abs(n.Y) < 1e-12 && n.Z > 0) return p;
        Pt nz = n.Norm();
        Pt ax, ay;
        // Arbitrary axis rule: when the normal is within 1/64 of the Z axis in X and Y, the OCS X
        // axis is world Y × N, otherwise world Z × N; Y then completes the right-handed set as N ×
        // X.
        if (Math.Abs(nz.X) < 0.015625 && Math.Abs(nz.Y) < 0.015625)
            ax = Pt.Cross(new Pt(0, 1, 0), nz).Norm();
        else
            ax = Pt.Cross(new Pt(0, 0, 1), nz).Norm();
        ay = Pt.Cross(nz, ax).Norm();
        // The axes act as matrix columns, so the result is p.X·ax + p.Y·ay + p.Z·nz.
        return new Pt(
            ax.X * p.X + ay.X * p.Y + nz.X * p.Z,
            ax.Y * p.X + ay.Y * p.Y + nz.Y * p.Z,
            ax.Z * p.X + ay.Z * p.Y + nz.Z * p.Z);
    }

    /// <summary>Нормаль OCS направлена по +Z.</summary>
    public static bool IsZUp(Pt n) { return Math.Abs(n.X) < 1e-12 && Math.Abs(n.Y) < 1e-12 && n.Z > 0; }

    /// <summary>Линейная часть OCS→WCS для вершин LWPOLYLINE.</summary>
    public static M2 OcsMatrix(Pt n) {
        if (IsZUp(n)) return M2.Identity;
        // Maps the origin and the unit X and Y vectors and keeps their XY differences as the
        // linear part; Z components are dropped, so the matrix projects onto the world XY plane.
        Pt o = OcsToWcs(new Pt(0, 0, 0), n);
        Pt xx = OcsToWcs(new Pt(1, 0, 0), n);
        Pt yy = OcsToWcs(new Pt(0, 1, 0), n);
        var m = new M2();
        m.A = xx.X - o.X; m.B = xx.Y - o.Y;
        m.C = yy.X - o.X; m.D = yy.Y - o.Y;
        m.E = o.X; m.F = o.Y;
        return m;
    }

    /// <summary>NURBS-сплайн →выборка количества точек (алгоритм де Бура).</summary>
    public static List<Pt> Nurbs(IList<Pt> ctrl, IList<double> knots, IList<double> weights, int degree, int count) {
        var res = new List<Pt>();
        int n = ctrl.Count;
        // Fewer than 2 control points, a degree below 1 or a knot count other than n + degree + 1
        // returns the control points unchanged, in a new list.
        if (n < 2 || degree < 1 || knots.Count != n + degree + 1) return new List<Pt>(ctrl);
        // The valid parameter range runs from knots[degree] to knots[n]; 4 points of degree 3 with
        // knots 0,0,0,0,1,1,1,1 give t from 0 to 1.
        double t0 = knots[degree], t1 = knots[n];
        // Weights count only when one is given per control point; otherwise every weight is 1 and
        // the curve is non-rational.
        var w = (weights != null && weights.Count == n) ? weights : null;
        for (int i = 0; i <= count; i++) {
            double t = t0 + (t1 - t0) * i / count;
            // The final sample is pulled just inside t1, so the half-open span test below still
            // finds a span holding t.
            if (i == count) t = t1 - 1e-10 * (t1 - t0);
            // Linear search for the span with knots[span] ≤ t < knots[span + 1], capped at n − 1.
            int span = degree;
            while (span < n - 1 && t >= knots[span + 1]) span++;
            // Works in homogeneous coordinates: each affected control point is scaled by its
            // weight, and the weight is the fourth component.
            double[,] v = new double[degree + 1, 4];
            for (int j = 0; j <= degree; j++) {
                int k = span - degree + j;
                var p = ctrl[k];
                double ww = w != null ? w[k] : 1.0;
                v[j, 0] = p.X * ww; v[j, 1] = p.Y * ww; v[j, 2] = p.Z * ww; v[j, 3] = ww;
            }
            // At each level r the points blend with their predecessors by ratio a; j runs
            // downward, so v[j − 1] is read before this level overwrites it, and a zero knot
            // interval gives a = 0.
            for (int r = 1; r <= degree; r++)
                for (int j = degree; j >= r; j--) {
                    int kk = span - degree + j;
                    double den = knots[kk + degree - r + 1] - knots[kk];
                    double a = den == 0 ? 0 : (t - knots[kk]) / den;
                    for (int d = 0; d < 4; d++) v[j, d] = (1 - a) * v[j - 1, d] + a * v[j, d];
                }
            // Dividing by the blended weight returns to ordinary coordinates; a zero weight is
            // treated as 1.
            double W = v[degree, 3] == 0 ? 1 : v[degree, 3];
            res.Add(new Pt(v[degree, 0] / W, v[degree, 1] / W, v[degree, 2] / W));
        }
        return res;
    }

    /// <summary>Площадь многоугольника по шнуровке.</summary>
    public static double PolyArea(IList<Pt> p) {
        // Shoelace sum including the closing edge; the sign is positive for counterclockwise
        // rings, and the unit square (0,0), (1,0), (1,1), (0,1) gives +1.
        double s = 0;
        for (int i = 0; i < p.Count; i++) {
            var a = p[i]; var b = p[(i + 1) % p.Count];
            s += a.X * b.Y - b.X * a.Y;
        }
        return s / 2;
    }

    /// <summary>Длина полилинии (замкнутая — с последнего на первый).</summary>
    public static double PolyLength(IList<Pt> p, bool closed) {
        double s = 0;
        for (int i = 1; i < p.Count; i++) s += Pt.Dist(p[i - 1], p[i]);
        // The closing segment is added only with more than two points, so a closed two-point list
        // does not count its one segment twice.
        if (closed && p.Count > 2) s += Pt.Dist(p[p.Count - 1], p[0]);
        return s;
    }

    /// <summary>
    /// Distance in XY: the projection parameter is clamped to [0, 1], so points beyond the ends
    /// measure to the nearest endpoint, and a zero-length segment measures to a.
    /// </summary>
    public static double DistSeg(Pt p, Pt a, Pt b) {
        double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
        double t = l2 < 1e-300 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
        double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// Same clamped projection as DistSeg, returning the nearest point of the segment with Z set to
    /// 0.
    /// </summary>
    public static Pt ProjectSeg(Pt p, Pt a, Pt b) {
        double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
        double t = l2 < 1e-300 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
        return new Pt(a.X + t * dx, a.Y + t * dy, 0);
    }

    /// <summary>
    /// Even-odd ray cast over all rings at once, so a point inside a hole crosses edges of both the
    /// outer ring and the hole and ends up outside.
    /// </summary>
    public static bool PointInRings(Pt p, List<List<Pt>> rings) {
        bool inside = false;
        foreach (var ring in rings)
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++) {
                // An edge counts only if it straddles p's horizontal line with one end strictly
                // above, which also keeps horizontal edges out of the division.
                if (((ring[i].Y > p.Y) != (ring[j].Y > p.Y)) &&
                    (p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X))
                    inside = !inside;
            }
        return inside;
    }

    /// <summary>Линии штриховки: пересечения сканирующих прямых с контурами.</summary>
    public static List<Pt[]> HatchLines(List<List<Pt>> rings, double angle, Pt basePt, double spacing, int maxLines) {
        var res = new List<Pt[]>();
        if (spacing <= 0) return res;
        // Rings are rotated by −angle about basePt so hatch lines become horizontal; unrot maps
        // results back by +angle.
        double ca = Math.Cos(-angle), sa = Math.Sin(-angle);
        Func<Pt, Pt> rot = p => new Pt((p.X - basePt.X) * ca - (p.Y - basePt.Y) * sa, (p.X - basePt.X) * sa + (p.Y - basePt.Y) * ca, 0);
        double cb = Math.Cos(angle), sb = Math.Sin(angle);
        Func<double, double, Pt> unrot = (x, y) => new Pt(basePt.X + x * cb - y * sb, basePt.Y + x * sb + y * cb, 0);
        var rr = new List<List<Pt>>();
        foreach (var r in rings) rr.Add(new List<Pt>(r.Select(rot)));
        double ymin = double.MaxValue, ymax = double.MinValue;
        foreach (var r in rr) foreach (var p in r) { ymin = Math.Min(ymin, p.Y); ymax = Math.Max(ymax, p.Y); }
        if (ymin > ymax) return res;
        // Lines sit at whole multiples of spacing from basePt; ymin −2.5 and ymax 7 with spacing 2
        // give indices −1 through 3.
        long i0 = (long)Math.Ceiling(ymin / spacing), i1 = (long)Math.Floor(ymax / spacing);
        // Too many lines returns null rather than an empty list, so callers must tell the two
        // apart.
        if (i1 - i0 > maxLines) return null;
        var xs = new List<double>();
        for (long i = i0; i <= i1; i++) {
            double y = i * spacing;
            xs.Clear();
            foreach (var r in rr)
                for (int k = 0, j = r.Count - 1; k < r.Count; j = k++) {
                    var a = r[j]; var b = r[k];
                    // Crossings are collected from every ring together, so holes cut gaps in the
                    // lines.
                    if ((a.Y > y) != (b.Y > y))
                        xs.Add(a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                }
            xs.Sort();
            // Sorted crossings pair up as enter and leave, giving even-odd fill; an odd leftover
            // crossing is dropped.
            for (int k = 0; k + 1 < xs.Count; k += 2)
                res.Add(new Pt[] { unrot(xs[k], y), unrot(xs[k + 1], y) });
        }
        return res;
    }

    /// <summary>Треугольники отсечки (алгоритм ear clipping).</summary>
    public static List<int[]> Triangulate(IList<Pt> poly) {
        var tris = new List<int[]>();
        int n = poly.Count;
        if (n < 3) return tris;
        var idx = new List<int>();
        for (int i = 0; i < n; i++) idx.Add(i);
        // Clockwise input is reversed, so convex corners have a positive cross product.
        if (PolyArea(poly) < 0) idx.Reverse();          // привести к CCW
        // Bounds the outer loop at n² passes.
        int guard = n * n;
        while (idx.Count > 3 && guard-- > 0) {
            bool cut = false;
            for (int i = 0; i < idx.Count; i++) {
                int ia = idx[(i + idx.Count - 1) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                Pt a = poly[ia], b = poly[ib], c = poly[ic];
                double area = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                // Reflex and collinear corners are skipped; only corners with positive area can be
                // ears.
                if (area <= 0) continue;                                  // выпуклые углы
                bool inside = false;
                foreach (int j in idx) {
                    if (j == ia || j == ib || j == ic) continue;
                    var p = poly[j];
                    double d1 = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
                    double d2 = (c.X - b.X) * (p.Y - b.Y) - (c.Y - b.Y) * (p.X - b.X);
                    double d3 = (a.X - c.X) * (p.Y - c.Y) - (a.Y - c.Y) * (p.X - c.X);
                    // Any remaining vertex inside or on the candidate triangle rejects the ear.
                    if (d1 >= 0 && d2 >= 0 && d3 >= 0) { inside = true; break; }
                }
                if (inside) continue;
                tris.Add(new int[] { ia, ib, ic });
                // Removing the tip and restarting the scan keeps the neighbour lookup valid after
                // the list shrinks.
                idx.RemoveAt(i);
                cut = true;
                break;
            }
            // When no ear is found the loop stops, and the triangles found so far are returned
            // without covering the rest.
            if (!cut) break;
        }
        // Triangles refer to original vertex indices, and the last three left form the final one.
        if (idx.Count == 3) tris.Add(new int[] { idx[0], idx[1], idx[2] });
        return tris;
    }

    /// <summary>
    /// Matches \U+ followed by four hex digits; each match becomes the single character with that
    /// code.
    /// </summary>
    private static System.Text.RegularExpressions.Regex uni =
        new System.Text.RegularExpressions.Regex(@"\\U\+([0-9A-Fa-f]{4})", System.Text.RegularExpressions.RegexOptions.Compiled);

    public static string DecodeText(string s) {
        if (string.IsNullOrEmpty(s)) return "";
        // \U+0421 → кириллица
        if (s.IndexOf("\\U+", StringComparison.OrdinalIgnoreCase) >= 0)
            s = uni.Replace(s, m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        // %%c %%d %%p %%nnn %%u %%o
        if (s.IndexOf("%%", StringComparison.Ordinal) >= 0) {
            // %%c, %%d and %%p become the diameter, degree and plus-minus signs, %%u, %%o and %%k
            // are dropped, %%% gives one percent sign, and %%nnn gives the character with that
            // decimal code.
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++) {
                char ch = s[i];
                // A lone % or one too close to the end is copied unchanged.
                if (ch == '%' && i + 2 < s.Length && s[i + 1] == '%') {
                    char c = char.ToLowerInvariant(s[i + 2]);
                    if (c == 'c') { sb.Append('Ø'); i += 2; continue; }
                    if (c == 'd') { sb.Append('°'); i += 2; continue; }
                    if (c == 'p') { sb.Append('±'); i += 2; continue; }
                    if (c == 'u' || c == 'o' || c == 'k') { i += 2; continue; }
                    if (c == '%') { sb.Append('%'); i += 2; continue; }
                    if (char.IsDigit(c) && i + 4 < s.Length && int.TryParse(s.Substring(i + 2, 3), out int code)) {
                        sb.Append((char)code); i += 4; continue;
                    }
                }
                sb.Append(ch);
            }
            s = sb.ToString();
        }
        return s;
    }

    /// <summary>
    /// Stacked text: \S, a top part, one of ^, / or #, a bottom part and a semicolon; rewritten as
    /// top/bottom.
    /// </summary>
    private static System.Text.RegularExpressions.Regex mtStack =
        new System.Text.RegularExpressions.Regex(@"\\S([^;]*?)[\^/#]([^;]*?);", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Removes \f or \F font specs, \H, \W, \Q, \T, \A and \C with an argument up to ';', \p
    /// settings, and the bare \L, \O, \K and \N switches.
    /// </summary>
    private static System.Text.RegularExpressions.Regex mtFont =
        new System.Text.RegularExpressions.Regex(@"\\[fF][^;]*;|\\[HhWwQqTtAaCc][^;\\]*;|\\p[^;]*;|\\[LlOoKkNn]",
                                                System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Спецкоды MTEXT в обычный текст, строки по абзацам.</summary>
    public static string[] MTextPlain(string raw) {
        if (raw == null) return new string[0];
        var s = DecodeText(raw);
        // сначала прячем экранированные \\ \{ \} чтобы не путать со спец-кодами
        s = s.Replace("\\\\", "\u0001").Replace("\\{", "\u0002").Replace("\\}", "\u0003");
        s = mtStack.Replace(s, m => m.Groups[1].Value + "/" + m.Groups[2].Value);
        s = mtFont.Replace(s, "");
        // \P and \X become line breaks, and \~ becomes a plain space.
        s = s.Replace("\\P", "\n").Replace("\\X", "\n").Replace("\\~", " ");
        s = s.Replace("^I", "    ").Replace("^J", "\n");
        // Grouping braces are removed only after escaped braces were hidden; the placeholders then
        // restore a literal backslash and braces.
        s = s.Replace("{", "").Replace("}", "");
        s = s.Replace("\u0001", "\\").Replace("\u0002", "{").Replace("\u0003", "}");
        // Splitting on newlines means an empty input yields one empty line.
        return s.Split(new[] { '\n' });
    }

    /// <summary>
    /// Invalid or empty text gives 0.
    /// </summary>
    public static double ParseD(string s) {
        return double.TryParse(s, NumberStyles.Float, Inv, out var d) ? d : 0;
    }
    /// <summary>
    /// Tries an integer first, then a float truncated toward zero, so "2.9" gives 2; anything else
    /// gives 0.
    /// </summary>
    public static int ParseI(string s) {
        return int.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var i) ? i :
               (double.TryParse(s, NumberStyles.Float, Inv, out var d) ? (int)d : 0);
    }
}
}
