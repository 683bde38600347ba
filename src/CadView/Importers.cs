using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CadView
{
    /// <summary>Открытие файлов по расширению: DXF, PDF, STL, OBJ.</summary>
    public static class Importers
    {
        static readonly string[] exts = { ".dxf", ".pdf", ".stl", ".obj" };

        public static string Filter
        {
            get
            {
                return "Все поддерживаемые|" + string.Join(";", exts.Select(x => "*" + x)) + "|" +
                       string.Join("|", exts.Select(x => x.TrimStart('.').ToUpperInvariant() + "|*" + x));
            }
        }

        public static bool Supported(string path) { return exts.Contains(Path.GetExtension(path).ToLowerInvariant()); }

        public static CadDoc Open(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".dxf": return WithFaces(DxfReader.Load(path));
                case ".pdf":
                {
                    var d = PdfImport.Load(path);
                    d.FileName = path; d.Prepare();
                    return d;
                }
                case ".stl": return Model(path, Stl(File.ReadAllBytes(path)));
                case ".obj": return Model(path, Obj(File.ReadAllLines(path)));
            }
            throw new NotSupportedException("Формат «" + ext + "» не поддерживается.");
        }
    
        static CadDoc Model(string path, Mesh3D m)
        {
            m.Finish();
            var d = new CadDoc { Mesh = m, FileName = path };
            d.Prepare();
            return d;
        }

        // новая часть сетки — следующим цветом палитры
        static void Part(Mesh3D m, string name)
        {
            m.Begin(name, Mesh3D.Palette[m.Parts.Count % Mesh3D.Palette.Length]);
        }

        static double D(string s) { return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

        /// <summary>STL: двоичный (80 байт заголовка, число треугольников, записи по 50 байт) или текстовый.</summary>
        static Mesh3D Stl(byte[] b)
        {
            var m = new Mesh3D();
            if (b.Length >= 84 && b.Length == 84 + 50L * BitConverter.ToUInt32(b, 80))
            {
                Part(m, "STL");
                for (int i = 84; i + 50 <= b.Length; i += 50)
                {
                    Func<int, Pt> p = k => new Pt(BitConverter.ToSingle(b, i + k), BitConverter.ToSingle(b, i + k + 4), BitConverter.ToSingle(b, i + k + 8));
                    m.Tri(p(12), p(24), p(36));
                }
                return m;
            }
            var t = Encoding.ASCII.GetString(b).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var v = new List<Pt>();
            for (int i = 0; i < t.Length; i++)
            {
                if (t[i] == "solid") Part(m, i + 1 < t.Length && t[i + 1] != "facet" ? t[i + 1] : "STL");
                else if (t[i] == "vertex" && i + 3 < t.Length)
                {
                    v.Add(new Pt(D(t[i + 1]), D(t[i + 2]), D(t[i + 3])));
                    if (v.Count == 3) { m.Tri(v[0], v[1], v[2]); v.Clear(); }
                }
            }
            if (m.TriCount == 0) throw new InvalidDataException("В файле STL нет треугольников.");
            return m;
        }

        /// <summary>OBJ: вершины v, грани f (индексы с 1 или отрицательные, формы v/vt/vn), o и g — новая часть.</summary>
        static Mesh3D Obj(string[] lines)
        {
            var m = new Mesh3D();
            var v = new List<Pt>();
            foreach (string line in lines)
            {
                var t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0) continue;
                switch (t[0])
                {
                    case "v": v.Add(new Pt(D(t[1]), D(t[2]), t.Length > 3 ? D(t[3]) : 0)); break;
                    case "o": case "g": Part(m, t.Length > 1 ? t[1] : t[0]); break;
                    case "f":
                    {
                        if (m.Parts.Count == 0) Part(m, "OBJ");
                        var f = t.Skip(1).Select(x => { int k = int.Parse(x.Split('/')[0], CultureInfo.InvariantCulture); return v[k < 0 ? v.Count + k : k - 1]; }).ToList();
                        for (int i = 2; i < f.Count; i++) m.Tri(f[0], f[i - 1], f[i]);
                        break;
                    }
                }
            }
            return m;
        }

        /// <summary>3DFACE и сети DXF (на модели) — в 3D-сетку документа, часть на слой.</summary>
        static CadDoc WithFaces(CadDoc d)
        {
            var m = new Mesh3D();
            foreach (var g in d.Layouts[0].Entities.Where(e => e is Face3DE || e is MeshE).GroupBy(e => e.Layer))
            {
                Part(m, g.Key);
                foreach (var e in g)
                {
                    var faces = e is Face3DE ? new List<Pt[]> { ((Face3DE)e).P }
                        : ((MeshE)e).Faces.Select(f => f.Where(i => i != 0).Select(i => ((MeshE)e).Pts[Math.Abs(i) - 1]).ToArray()).ToList();
                    foreach (var f in faces)
                        for (int i = 2; i < f.Length; i++)
                            if (Pt.Dist3(f[i], f[i - 1]) > 1e-12) m.Tri(f[0], f[i - 1], f[i]);
                }
            }
            if (m.TriCount == 0) return d;
            m.Finish();
            d.Mesh = m;
            return d;
        }
    }
}
