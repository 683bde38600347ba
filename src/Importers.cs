/*
 * Opens a drawing file and picks the reader by its lower-cased extension. DXF and DWG go through
 * DxfReader, and DWG is first converted to DXF by an external converter in a temporary folder;
 * their 3D faces and meshes are then gathered into a Mesh3D. STL and OBJ are parsed here into a
 * Mesh3D wrapped in an empty document. HP-GL becomes lines and polylines on one layer per pen, and
 * raster files become one image entity. Every path except DXF and DWG ends in Named, which sets
 * FileName and calls Prepare.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CadView
{
    /// <summary>Открытие файлов по расширению: DXF, DWG (через ODA File Converter), PDF, STL, OBJ, PLT/HPGL, растровые изображения.</summary>
    public static class Importers
    {
        /// <summary>
        /// Raster extensions are kept apart because Open checks them after the switch and builds an
        /// image document for them.
        /// </summary>
        static readonly string[] raster = { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif" };
        static readonly string[] exts = new[] { ".dxf", ".dwg", ".pdf", ".stl", ".obj", ".plt", ".hpgl", ".hpg" }.Concat(raster).ToArray();

        public static string Filter
        {
            get
            {
                // Builds a file-dialog filter of label|pattern pairs: first an "all" entry joining
                // every pattern with ';', then one entry per extension, such as DXF|*.dxf.
                return "Все поддерживаемые|" + string.Join(";", exts.Select(x => "*" + x)) + "|" +
                       string.Join("|", exts.Select(x => x.TrimStart('.').ToUpperInvariant() + "|*" + x));
            }
        }

        /// <summary>
        /// The check is case-insensitive; a path without an extension gives an empty string, which
        /// matches no entry.
        /// </summary>
        public static bool Supported(string path) { return exts.Contains(Path.GetExtension(path).ToLowerInvariant()); }

        public static CadDoc Open(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".dxf": return WithFaces(DxfReader.Load(path));
                case ".dwg": return WithFaces(Dwg(path));
                case ".pdf": return Named(PdfImport.Load(path), path);
                case ".stl": return Model(path, Stl(File.ReadAllBytes(path)));
                case ".obj": return Model(path, Obj(File.ReadAllLines(path)));
                case ".plt": case ".hpgl": case ".hpg": return Named(Hpgl(File.ReadAllText(path)), path);
            }
            if (raster.Contains(ext))
            {
                Bitmap bmp;
                // The bytes are copied into memory and the Bitmap is built from the decoded image,
                // so both stream and image can be disposed without keeping the file open.
                using (var ms = new MemoryStream(File.ReadAllBytes(path)))       // файл не остаётся занятым
                using (var im = Image.FromStream(ms)) bmp = new Bitmap(im);
                var d = new CadDoc { IsRaster = true };
                // The image sits at the origin with unit U and V axes, and its size in world units
                // equals its pixel size, so one pixel is one unit.
                d.Layouts[0].Entities.Add(new ImageE { Pos = new Pt(0, 0), U = new Pt(1, 0), V = new Pt(0, 1), Size = new Pt(bmp.Width, bmp.Height), Bmp = bmp, Path = path });
                return Named(d, path);
            }
            throw new NotSupportedException("Формат «" + ext + "» не поддерживается.");
        }

        static CadDoc Named(CadDoc d, string path)
        {
            d.FileName = path; d.Prepare();
            return d;
        }

        static CadDoc Model(string path, Mesh3D m)
        {
            m.Finish();
            return Named(new CadDoc { Mesh = m }, path);
        }

        // новая часть сетки — следующим цветом палитры
        static void Part(Mesh3D m, string name)
        {
            // Each new part takes the next palette colour in turn, wrapping around; with a palette
            // of 8, the ninth part reuses the first colour.
            m.Begin(name, Mesh3D.Palette[m.Parts.Count % Mesh3D.Palette.Length]);
        }

        /// <summary>
        /// Numbers are parsed with the invariant culture, so '.' is always the decimal separator
        /// whatever the system locale.
        /// </summary>
        static double D(string s) { return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

        /// <summary>STL: двоичный (80 байт заголовка, число треугольников, записи по 50 байт) или текстовый.</summary>
        static Mesh3D Stl(byte[] b)
        {
            var m = new Mesh3D();
            // A file counts as binary only when its length is exactly 84 + 50 × the triangle count
            // stored at byte 80; for example, 2 triangles need 184 bytes. Anything else is read as
            // text.
            if (b.Length >= 84 && b.Length == 84 + 50L * BitConverter.ToUInt32(b, 80))
            {
                Part(m, "STL");
                for (int i = 84; i + 50 <= b.Length; i += 50)
                {
                    // Each 50-byte record starts with a 12-byte normal, which is skipped; the
                    // three vertices are float triples at offsets 12, 24 and 36.
                    Func<int, Pt> p = k => new Pt(BitConverter.ToSingle(b, i + k), BitConverter.ToSingle(b, i + k + 4), BitConverter.ToSingle(b, i + k + 8));
                    m.Tri(p(12), p(24), p(36));
                }
                return m;
            }
            // The text form is split into whitespace-separated tokens. Only "solid" and "vertex"
            // tokens matter; every three vertices in a row make one triangle.
            var t = Encoding.ASCII.GetString(b).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var v = new List<Pt>();
            for (int i = 0; i < t.Length; i++)
            {
                // The token after "solid" names the part unless it is already "facet", meaning the
                // solid has no name.
                if (t[i] == "solid") Part(m, i + 1 < t.Length && t[i + 1] != "facet" ? t[i + 1] : "STL");
                else if (t[i] == "vertex" && i + 3 < t.Length)
                {
                    v.Add(new Pt(D(t[i + 1]), D(t[i + 2]), D(t[i + 3])));
                    if (v.Count == 3) { m.Tri(v[0], v[1], v[2]); v.Clear(); }
                }
            }
            // The text reader is the only one that rejects an empty result; a binary file with a
            // zero count passes the length check and returns an empty mesh.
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
                    // A vertex line with only two coordinates gets z = 0.
                    case "v": v.Add(new Pt(D(t[1]), D(t[2]), t.Length > 3 ? D(t[3]) : 0)); break;
                    // A bare "o" or "g" line without a name uses the keyword itself as the part
                    // name.
                    case "o": case "g": Part(m, t.Length > 1 ? t[1] : t[0]); break;
                    case "f":
                    {
                        // Faces that appear before any o/g line go into a default part named OBJ.
                        if (m.Parts.Count == 0) Part(m, "OBJ");
                        // Only the vertex index before the first '/' is used. Positive indices
                        // count from 1; negative ones count back from the vertices read so far, so
                        // with 5 vertices, -1 is index 4, the last.
                        var f = t.Skip(1).Select(x => { int k = int.Parse(x.Split('/')[0], CultureInfo.InvariantCulture); return v[k < 0 ? v.Count + k : k - 1]; }).ToList();
                        // Polygons are split as a fan from their first vertex; a quad a,b,c,d
                        // gives triangles abc and acd.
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
            // Only entities of the first layout are scanned, and each layer becomes one mesh part.
            foreach (var g in d.Layouts[0].Entities.Where(e => e is Face3DE || e is MeshE).GroupBy(e => e.Layer))
            {
                Part(m, g.Key);
                foreach (var e in g)
                {
                    var faces = e is Face3DE ? new List<Pt[]> { ((Face3DE)e).P }
                        : ((MeshE)e).Faces.Select(f => f.Where(i => i != 0).Select(i => Math.Abs(i) - 1).Where(i => i < ((MeshE)e).Pts.Count).Select(i => ((MeshE)e).Pts[i]).ToArray()).ToList();
                    foreach (var f in faces)
                        for (int i = 2; i < f.Length; i++)
                            if (Pt.Dist3(f[i], f[i - 1]) > 1e-12) m.Tri(f[0], f[i - 1], f[i]);
                }
            }
            // Without triangles, the document is returned untouched and Finish is not called.
            if (m.TriCount == 0) return d;
            m.Finish();
            d.Mesh = m;
            return d;
        }

        /// <summary>HP-GL: IN, SP, PU, PD, PA, PR; 40 шагов плоттера на мм; каждый ход с опущенным пером — полилиния на слое пера.</summary>
        static CadDoc Hpgl(string text)
        {
            var d = new CadDoc();
            int pen = 1; bool down = false, abs = true;
            Pt cur = new Pt(0, 0);
            var run = new List<Pt>();
            // Turns the pen-down run collected so far into an entity on the current pen's layer,
            // then starts a new run. Runs shorter than two points are discarded.
            Action flush = () =>
            {
                if (run.Count >= 2)
                {
                    string layer = "Перо " + pen;
                    // The layer colour is set only when the layer is first created, taken from the
                    // renderer's pen table with the alpha masked off. Pen 0 maps to the last entry
                    // via (0 - 1 + n) % n.
                    if (!d.Layers.ContainsKey(layer)) d.GetLayer(layer).TrueColor = HpglRenderer.pens[(pen - 1 + HpglRenderer.pens.Length) % HpglRenderer.pens.Length].ToArgb() & 0xFFFFFF;
                    // Two points become a LineE; three or more become a polyline.
                    if (run.Count == 2) d.Layouts[0].Entities.Add(new LineE { P1 = run[0], P2 = run[1], Layer = layer });
                    else
                    {
                        var pl = new LwPolyE { Layer = layer };
                        foreach (var p in run) pl.V.Add(new Vertex { P = p });
                        d.Layouts[0].Entities.Add(pl);
                    }
                }
                run = new List<Pt>();
            };
            // Instructions are split on ';' and line breaks. The first two letters are the opcode
            // and the rest are numbers split on commas or spaces, so "PD400,0" gives PD with 400
            // and 0. Numbers that fail to parse are dropped.
            foreach (string ins in text.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = ins.Trim();
                if (t.Length < 2) continue;
                string op = t.Substring(0, 2).ToUpperInvariant();
                var n = new List<double>();
                foreach (string x in t.Substring(2).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    double v;
                    if (double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) n.Add(v);
                }
                switch (op)
                {
                    // IN resets pen state, mode and position, and continue skips the coordinate
                    // handling below.
                    case "IN": flush(); down = false; abs = true; cur = new Pt(0, 0); continue;
                    case "SP": flush(); pen = n.Count > 0 ? (int)n[0] : 0; continue;
                    case "PU": flush(); down = false; break;
                    // Pen-down does not flush, so consecutive PD instructions extend the same run.
                    case "PD": down = true; break;
                    case "PA": abs = true; break;
                    case "PR": abs = false; break;
                    default: continue;          // прочие инструкции пропускаются
                }
                // A fresh run starts at the current position, so the first drawn segment begins
                // where the pen came down.
                if (down && run.Count == 0) run.Add(cur);
                for (int i = 0; i + 1 < n.Count; i += 2)
                {
                    // Plotter units are converted at 40 per mm: 400 becomes 10 mm. In relative
                    // mode each pair is added to the current position. An odd trailing number is
                    // ignored.
                    var p = new Pt(n[i] / 40.0, n[i + 1] / 40.0);
                    cur = abs ? p : cur + p;
                    if (down) run.Add(cur);
                }
            }
            // The final flush keeps a run that the file leaves with the pen still down.
            flush();
            return d;
        }

        /// <summary>DWG → DXF внешней программой ODA File Converter во временную папку.
        /// Где она — из переменной среды ODA_FILE_CONVERTER, иначе из обычного места установки.</summary>
        static CadDoc Dwg(string path)
        {
            string exe = Environment.GetEnvironmentVariable("ODA_FILE_CONVERTER");
            if (string.IsNullOrEmpty(exe))
            {
                string oda = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ODA");
                // Without the environment variable, the folders named ODAFileConverter* under
                // Program Files\ODA are sorted by name and the last one holding the executable
                // wins. If none is found, a fixed Linux path is tried.
                exe = (Directory.Exists(oda) ? Directory.GetDirectories(oda, "ODAFileConverter*").OrderBy(x => x).Select(x => Path.Combine(x, "ODAFileConverter.exe")).LastOrDefault(File.Exists) : null)
                      ?? "/usr/bin/ODAFileConverter";
            }
            if (!File.Exists(exe)) throw new FileNotFoundException("Для открытия DWG нужна программа ODA File Converter: не найдена (" + exe + "). Укажите её в переменной среды ODA_FILE_CONVERTER.");
            // A new GUID-named folder keeps concurrent conversions from sharing output.
            string tmp = Path.Combine(Path.GetTempPath(), "cadview_dwg_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                string full = Path.GetFullPath(path);
                // The converter takes an input folder, an output folder, the target version and
                // type, two flags and a file-name filter. Only the requested file from its folder
                // is converted.
                var psi = new System.Diagnostics.ProcessStartInfo(exe, "\"" + Path.GetDirectoryName(full) + "\" \"" + tmp + "\" ACAD2018 DXF 0 1 \"" + Path.GetFileName(full) + "\"")
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                      StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
                string msg;
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    // Stderr is read asynchronously while stdout is read to the end; reading both
                    // pipes one after the other can block once the unread pipe fills.
                    var err = p.StandardError.ReadToEndAsync();
                    msg = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    msg = (msg + err.Result).Trim();
                }
                // The output folder is searched recursively and the first DXF found is used. The
                // converter's own messages go into the error text when none is produced.
                string dxf = Directory.GetFiles(tmp, "*.dxf", SearchOption.AllDirectories).FirstOrDefault();
                if (dxf == null) throw new InvalidDataException("ODA File Converter не создал DXF из «" + Path.GetFileName(path) + "»" + (msg.Length > 0 ? ": " + msg : "."));
                var d = DxfReader.Load(dxf);
                d.FileName = path;
                return d;
            }
            finally { try { Directory.Delete(tmp, true); } catch { } }
        }
    }
}
