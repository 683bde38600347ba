/*
 * Builds a triangle mesh from a flat float list, grouping consecutive triangles into named,
 * colored parts. Begin opens a part before its first Tri, or Tri opens a default part. Finish must
 * run after all triangles are added: it sets part counts and per-triangle part indices, computes
 * normals, welds vertices on a size-relative grid and records which edges to draw. FaceArea needs
 * the weld and vertex-to-triangle data from Finish, and without it returns one triangle's area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace CadView {

/// <summary>Треугольная сетка 3D-модели: части, нормали, рёбра, площади граней.</summary>
public class Mesh3D {
    /// <summary>
    /// A part is a contiguous run of triangles; Start is its first triangle index and Finish fills
    /// Count from the next part's Start.
    /// </summary>
    public class Part {
        public string Name;
        public Color Color;
        public int Start;
        public int Count;
        public bool Visible = true;
    }

    public static readonly Color[] Palette = {
        Color.FromArgb(70, 120, 210), Color.FromArgb(220, 120, 60), Color.FromArgb(90, 170, 90),
        Color.FromArgb(200, 70, 90), Color.FromArgb(150, 110, 200), Color.FromArgb(60, 170, 180),
        Color.FromArgb(200, 180, 60), Color.FromArgb(150, 150, 150)
    };

    /// <summary>
    /// Nine floats per triangle: three corners, each X, Y, Z.
    /// </summary>
    public readonly List<float> V = new List<float>();
    public readonly List<Part> Parts = new List<Part>();
    public List<int[]> Edges = new List<int[]>();
    /// <summary>
    /// Each entry holds two endpoints followed by the owning triangle index stored as a float.
    /// </summary>
    public List<float[]> EdgeLines = new List<float[]>();
    /// <summary>
    /// Per-triangle unit normals, three floats each, set by Finish.
    /// </summary>
    public float[] N;
    public int[] TriPart;
    /// <summary>
    /// Welded vertex id for each triangle corner, at index t·3 + k.
    /// </summary>
    private int[] weld;
    /// <summary>
    /// Triangles touching each welded vertex, indexed by welded id.
    /// </summary>
    private List<int>[] vertTris;

    public int TriCount { get { return V.Count / 9; } }

    public void Begin(string name, Color c) {
        Parts.Add(new Part { Name = name, Color = c, Start = TriCount });
    }

    public void Tri(Pt a, Pt b, Pt c) {
        // Triangles added before any Begin go into a default part with the first palette color.
        if (Parts.Count == 0) Begin("Модель", Palette[0]);
        V.Add((float)a.X); V.Add((float)a.Y); V.Add((float)a.Z);
        V.Add((float)b.X); V.Add((float)b.Y); V.Add((float)b.Z);
        V.Add((float)c.X); V.Add((float)c.Y); V.Add((float)c.Z);
    }

    public Pt Vtx(int tri, int k) {
        // Corner k of triangle t starts at float t·9 + k·3; triangle 2, corner 1 starts at float
        // 21.
        int o = tri * 9 + k * 3;
        return new Pt(V[o], V[o + 1], V[o + 2]);
    }

    /// <summary>Габариты: minX, minY, minZ, maxX, maxY, maxZ.</summary>
    public double[] Bounds() {
        // Starts inverted so the first vertex sets all six values; an empty mesh returns the
        // inverted extremes.
        double[] bb = { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
        for (int i = 0; i < V.Count; i += 3)
            for (int k = 0; k < 3; k++) {
                bb[k] = Math.Min(bb[k], V[i + k]);
                bb[k + 3] = Math.Max(bb[k + 3], V[i + k]);
            }
        return bb;
    }

    /// <summary>Закрыть части, посчитать нормали, сварить вершины и найти видимые рёбра.</summary>
    public void Finish() {
        int tc = TriCount;
        for (int i = 0; i < Parts.Count; i++)
            Parts[i].Count = (i + 1 < Parts.Count ? Parts[i + 1].Start : tc) - Parts[i].Start;
        Parts.RemoveAll(p => p.Count <= 0);
        TriPart = new int[tc];
        for (int i = 0; i < Parts.Count; i++)
            for (int t = Parts[i].Start; t < Parts[i].Start + Parts[i].Count; t++) TriPart[t] = i;

        N = new float[tc * 3];
        for (int t = 0; t < tc; t++) {
            Pt a = Vtx(t, 0), b = Vtx(t, 1), c = Vtx(t, 2);
            // Normals follow the corner order a, b, c by the right-hand rule.
            Pt nn = Pt.Cross(b - a, c - a).Norm();
            N[t * 3] = (float)nn.X; N[t * 3 + 1] = (float)nn.Y; N[t * 3 + 2] = (float)nn.Z;
        }

        double[] bb = Bounds();
        double size = Math.Max(bb[3] - bb[0], Math.Max(bb[4] - bb[1], bb[5] - bb[2]));
        // Weld tolerance is a millionth of the largest extent; coordinates are rounded to this
        // grid and equal keys share an id, so size 100 gives a 1e-4 grid.
        double tol = size > 0 ? size * 1e-6 : 1e-6;
        var map = new Dictionary<Tuple<long, long, long>, int>();
        weld = new int[tc * 3];
        int count = 0;
        for (int v = 0; v < tc * 3; v++) {
            var key = Tuple.Create((long)Math.Round(V[v * 3] / tol), (long)Math.Round(V[v * 3 + 1] / tol), (long)Math.Round(V[v * 3 + 2] / tol));
            int id;
            if (!map.TryGetValue(key, out id)) { id = count++; map[key] = id; }
            weld[v] = id;
        }

        vertTris = new List<int>[count];
        for (int t = 0; t < tc; t++)
            for (int k = 0; k < 3; k++) {
                int w = weld[t * 3 + k];
                if (vertTris[w] == null) vertTris[w] = new List<int>(4);
                vertTris[w].Add(t);
            }

        // ребро: {треугольник, вершина1, вершина2, сосед (-1), больше двух соседей}
        var edges = new Dictionary<long, int[]>();
        for (int t = 0; t < tc; t++)
            for (int k = 0; k < 3; k++) {
                int va = weld[t * 3 + k], vb = weld[t * 3 + (k + 1) % 3];
                // Edges collapsed by welding are skipped.
                if (va == vb) continue;
                // The smaller welded id goes in the high 32 bits, so both directions of an edge
                // map to one key.
                long key = va < vb ? ((long)va << 32) | (uint)vb : ((long)vb << 32) | (uint)va;
                int[] e;
                if (edges.TryGetValue(key, out e)) {
                    // The first repeat records the neighbour triangle; any later one marks the
                    // edge as shared by more than two triangles.
                    if (e[3] < 0) e[3] = t; else e[4] = 1;
                } else {
                    edges[key] = new int[] { t, k, (k + 1) % 3, -1, 0 };
                }
            }

        EdgeLines.Clear();
        foreach (var e in edges.Values) {
            // Boundary edges and edges with more than two triangles are always drawn.
            bool show = e[3] < 0 || e[4] == 1;
            if (!show) {
                int t1 = e[0], t2 = e[3];
                double dot = N[t1 * 3] * N[t2 * 3] + N[t1 * 3 + 1] * N[t2 * 3 + 1] + N[t1 * 3 + 2] * N[t2 * 3 + 2];
                // A shared edge is drawn when its normals differ by more than about 32° (cosine
                // below 0.85) or its triangles belong to different parts.
                show = dot < 0.85 || TriPart[t1] != TriPart[t2];
            }
            if (show) {
                Pt p1 = Vtx(e[0], e[1]), p2 = Vtx(e[0], e[2]);
                EdgeLines.Add(new float[] { (float)p1.X, (float)p1.Y, (float)p1.Z, (float)p2.X, (float)p2.Y, (float)p2.Z, e[0] });
            }
        }
    }

    public double TriArea(int t) {
        Pt a = Vtx(t, 0);
        return Pt.Cross(Vtx(t, 1) - a, Vtx(t, 2) - a).Len / 2;
    }

    /// <summary>Площадь плоской грани, в которую входит треугольник t0.</summary>
    public double FaceArea(int t0, out int tris) {
        tris = 0;
        // Without weld data from Finish, only the triangle itself is counted.
        if (weld == null) { tris = 1; return TriArea(t0); }
        float nx = N[t0 * 3], ny = N[t0 * 3 + 1], nz = N[t0 * 3 + 2];
        Pt p0 = Vtx(t0, 0);
        // Plane offset of t0 along its normal, used to reject parallel triangles on a different
        // plane.
        double plane = nx * p0.X + ny * p0.Y + nz * p0.Z;
        double[] bb = Bounds();
        double size = Math.Max(bb[3] - bb[0], Math.Max(bb[4] - bb[1], bb[5] - bb[2]));
        var seen = new HashSet<int> { t0 };
        var stack = new Stack<int>();
        stack.Push(t0);
        double area = 0;
        // Depth-first fill over triangles sharing a welded vertex, nearly parallel (cosine at
        // least 0.9995, about 1.8°) and within size·1e-5 of the plane; each triangle enters seen
        // before it is pushed, so it is counted once.
        while (stack.Count > 0) {
            int t = stack.Pop();
            area += TriArea(t);
            tris++;
            for (int k = 0; k < 3; k++)
                foreach (int m in vertTris[weld[t * 3 + k]]) {
                    if (seen.Contains(m)) continue;
                    double dot = N[m * 3] * nx + N[m * 3 + 1] * ny + N[m * 3 + 2] * nz;
                    if (dot < 0.9995) continue;
                    Pt q = Vtx(m, 0);
                    if (Math.Abs(nx * q.X + ny * q.Y + nz * q.Z - plane) > size * 1e-5) continue;
                    // Neighbours must share two welded corners, an edge, so faces touching only at
                    // a corner stay separate.
                    int shared = 0;
                    for (int i = 0; i < 3; i++)
                        for (int j = 0; j < 3; j++)
                            if (weld[t * 3 + i] == weld[m * 3 + j]) shared++;
                    if (shared >= 2) { seen.Add(m); stack.Push(m); }
                }
        }
        return area;
    }
}
}
