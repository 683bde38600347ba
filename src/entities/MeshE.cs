/*
 * Holds a polyface mesh as a point list and faces that refer to points by signed 1-based index.
 * Draw and Write decode each face the same way: zero entries are dropped, the sign is stripped,
 * and indices past the point list are skipped. Draw outlines every face with at least two valid
 * points. Write emits one 3DFACE per face with at least three valid points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CadView
{
    /// <summary>POLYFACE-меш: вершины и грани. Грань — список вершин; отрицательный индекс = невидимое ребро.</summary>
    public class MeshE : Entity
    {
        public MeshE() { Pts = new List<Pt>(); Faces = new List<int[]>(); }
        public override string Type { get { return "POLYFACE"; } }
        [Browsable(false)]
        public List<Pt> Pts { get; set; }
        [Browsable(false)]
        public List<int[]> Faces { get; set; }
        [DisplayName("Граней"), Category("Геометрия")]
        public int FaceCount { get { return Faces.Count; } }

        public override void Draw(DrawCtx c)
        {
            if (!c.Visible(this)) return;
            Style st = c.StyleOf(this, 0);
            foreach (var f in Faces)
            {
                // For example, the face {1, -2, 3, 0} becomes point indices 0, 1, 2. The sign only
                // marks edge visibility and is ignored here. The points go through c.M without any
                // Ocs step.
                List<Pt> pts = f.Where(i => i != 0).Select(i => Math.Abs(i) - 1).Where(i => i < Pts.Count)
                                .Select(i => c.M.Apply(Pts[i])).ToList();
                if (pts.Count > 1) c.R.Polyline(pts, true, st);
            }
        }

        public override void Transform(M2 m) { Pts = Pts.Select(m.Apply).ToList(); }
        protected override void DeepCopy()
        {
            Pts = new List<Pt>(Pts);
            Faces = Faces.Select(f => (int[])f.Clone()).ToList();
        }
        /// <summary>
        /// Only the points contribute, so two meshes with the same points but different faces give
        /// equal strings.
        /// </summary>
        public override string Geom() { return string.Join(";", Pts.Select(R)); }

        public override void Write(DxfOut w)
        {
            foreach (int[] f in Faces)
            {
                List<Pt> ps = f.Where(i => i != 0).Select(i => Math.Abs(i) - 1).Where(i => i < Pts.Count).Select(i => Pts[i]).ToList();
                if (ps.Count < 3) continue;
                w.Head("3DFACE", this);
                // A 3DFACE has four corners, so a triangle repeats its third point as the fourth.
                // Faces with more than four points keep only the first four.
                w.P(10, ps[0]); w.P(11, ps[1]); w.P(12, ps[2]); w.P(13, ps.Count > 3 ? ps[3] : ps[2]);
            }
        }
    }
}
