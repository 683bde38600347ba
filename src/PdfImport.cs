/*
 * Reads a PDF as Latin-1 text, so each character matches one byte, and builds a map from object id
 * to dictionary text and raw stream bytes, including objects packed in object streams. Pages are
 * taken from the Root, Pages and Kids tree, or else from every object typed /Page, and each of the
 * first 50 gets its own layout. Every page's content streams are decoded with Decode and joined,
 * its inherited resources are found, and the result goes to PdfCtx.Run. Run pulls operands and
 * operators from Tokenizer, tracks the graphics and text state, and appends lines, polylines,
 * solid hatches, text and images to the layout's entities. Each stroke or fill colour gets a layer
 * named after its RGB value.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CadView
{
    /// <summary>
    /// Минимально достаточный импорт PDF: объекты/ObjStm, FlateDecode, контентный
    /// поток страниц с операторами графики и текста (Tj/TJ, шрифты ToUnicode, Type0/Identity-H),
    /// Form XObject, изображения (DCT), шрифты/CMap. Цвета слоёв — rgb в True Color.
    /// </summary>
    public static class PdfImport
    {
        /// <summary>
        /// Matches "id gen obj" headers. Only the id is used and the generation is ignored, so a
        /// later object with the same id replaces an earlier one in the map.
        /// </summary>
        static readonly Regex objRx = new Regex(@"(\d+)\s+(\d+)\s+obj\b", RegexOptions.Compiled);

        /// <summary>
        /// Dict holds the text before the "stream" keyword, or the whole body for non-stream
        /// objects. Stream holds the raw undecoded bytes, or null when there are none, as for
        /// objects taken from object streams.
        /// </summary>
        public class Obj { public string Dict = ""; public byte[] Stream; }

        /// <summary>
        /// Throws when the text contains /Encrypt or no page can be found. Otherwise it returns a
        /// document with one layout per page, up to 50.
        /// </summary>
        public static CadDoc Load(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            // Code page 28591 maps each byte to the char with the same code, so a string index is
            // also a byte offset into file. The Array.Copy of stream bytes below depends on this.
            string txt = Encoding.GetEncoding(28591).GetString(file);
            // Any occurrence anywhere in the file counts, including inside stream data.
            if (txt.Contains("/Encrypt")) throw new Exception("PDF зашифрован — импорт невозможен.");

            var objs = new Dictionary<int, Obj>();
            foreach (Match m in objRx.Matches(txt))
            {
                int id = int.Parse(m.Groups[1].Value);
                int start = m.Index + m.Length;
                // The body runs from just after the header to the next "endobj", or to the end of
                // the file if there is none.
                int end = txt.IndexOf("endobj", start, StringComparison.Ordinal);
                if (end < 0) end = txt.Length;
                string body = txt.Substring(start, end - start);
                var o = new Obj();
                // The object counts as a stream only if "endstream" follows the keyword and a ">>"
                // comes before it. Otherwise the whole body is kept as dictionary text.
                int s = body.IndexOf("stream", StringComparison.Ordinal);
                if (s >= 0 && body.IndexOf("endstream", s, StringComparison.Ordinal) > s
                    && body.LastIndexOf(">>", s, StringComparison.Ordinal) >= 0)
                {
                    o.Dict = body.Substring(0, s);
                    // Skips the 6-letter keyword and an optional CR and LF. For example,
                    // "stream\r\n" puts rawStart 8 characters after s.
                    int rawStart = s + 6;
                    if (rawStart < body.Length && body[rawStart] == '\r') rawStart++;
                    if (rawStart < body.Length && body[rawStart] == '\n') rawStart++;
                    int es = body.IndexOf("endstream", rawStart, StringComparison.Ordinal);
                    int sStart = start + rawStart;
                    // This span still includes any end-of-line bytes before endstream. A direct
                    // /Length replaces it only when it is positive and not longer. An indirect
                    // "/Length n g R" is ignored. Example: endstream 1002 bytes after rawStart and
                    // /Length 1000 gives 1000.
                    int sLenB = es - rawStart;   // граница по endstream — истинная длина
                    var lm = Regex.Match(o.Dict, @"/Length\s+(\d+)(\s+\d+\s+R)?");
                    if (lm.Success && !lm.Groups[2].Success)
                    {
                        int L = int.Parse(lm.Groups[1].Value);
                        if (L <= sLenB && L > 0) sLenB = L;
                    }
                    // The Math.Max clamp keeps a negative span from reaching the array
                    // constructor.
                    o.Stream = new byte[Math.Max(0, sLenB)];
                    Array.Copy(file, sStart, o.Stream, 0, o.Stream.Length);
                }
                else o.Dict = body;
                // Assignment rather than Add, so the last definition of an id in the file wins.
                objs[id] = o;
            }

            // объекты в потоках объектов
            foreach (var kv in objs.ToList())
            {
                // Only objects whose dictionary mentions /ObjStm and that carry stream bytes are
                // unpacked.
                if (!kv.Value.Dict.Contains("/ObjStm") || kv.Value.Stream == null) continue;
                byte[] d = Decode(kv.Value);
                if (d == null) continue;
                string st = Encoding.GetEncoding(28591).GetString(d);
                // IntOf returns 0 for a missing key, so a missing /N or /First yields no entries.
                int n = IntOf(kv.Value.Dict, "/N");
                int first = IntOf(kv.Value.Dict, "/First");
                // The header before /First is a list of "object-id offset" pairs. Offsets are
                // relative to /First.
                var head = st.Substring(0, Math.Min(first, st.Length)).Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Reads pairs two tokens at a time and stops after N pairs or when the tokens run
                // out.
                for (int i = 0; i + 1 < head.Length && i / 2 < n; i += 2)
                {
                    int oid = int.Parse(head[i]); int off = int.Parse(head[i + 1]);
                    // An object's text ends at the next pair's offset, or at the end of the data
                    // for the last one. Example: header "12 0 13 45" with First 20 gives object 12
                    // the span [20,65) and object 13 the span from 65 to the end.
                    int nextOff = (i + 3 < head.Length) ? int.Parse(head[i + 3]) : st.Length - first;
                    // Objects already defined directly in the file keep priority. Unpacked objects
                    // get dictionary text only and no stream.
                    if (first + off < st.Length && !objs.ContainsKey(oid))
                        objs[oid] = new Obj { Dict = st.Substring(first + off, Math.Max(0, Math.Min(nextOff - off, st.Length - first - off))) };
                }
            }

            // страницы в порядке документа: дерево Pages → Kids (если нет — объекты с /Type /Page)
            var pageIds = new List<int>();
            // Takes the first /Root reference found anywhere in the raw text.
            var rootM = Regex.Match(txt, @"/Root\s+(\d+)\s+\d+\s+R");
            if (rootM.Success && objs.TryGetValue(int.Parse(rootM.Groups[1].Value), out Obj root))
            {
                var pagesRef = Regex.Match(root.Dict, @"/Pages\s+(\d+)\s+\d+\s+R");
                // The depth-first walk keeps page order as given by the Kids arrays.
                if (pagesRef.Success) CollectPages(objs, int.Parse(pagesRef.Groups[1].Value), pageIds, 0);
            }
            if (pageIds.Count == 0)
                pageIds = objs.Where(o => Regex.IsMatch(o.Value.Dict, @"/Type\s*/Page(?!s)")).Select(o => o.Key).OrderBy(x => x).ToList();
            if (pageIds.Count == 0) throw new Exception("В PDF не найдено страниц.");

            var doc = new CadDoc();
            // The first page reuses the document's existing layout. Later pages get new layouts
            // with Paper = false, and pages past 50 are not imported.
            for (int pn = 0; pn < pageIds.Count && pn < 50; pn++)     // лист на страницу, не больше 50
            {
                var lt = pn == 0 ? doc.Layouts[0] : new Layout { Name = "Стр. " + (pn + 1), Paper = false };
                if (pn > 0) doc.Layouts.Add(lt);
                var po = objs[pageIds[pn]];

                var contents = new List<byte>();
                // /Contents is either one reference or a bracketed array of references. Every
                // reference found is followed in order.
                var cm = Regex.Match(po.Dict, @"/Contents\s*(\[[^\]]*\]|\d+\s+\d+\s+R)");
                if (cm.Success)
                    foreach (Match r in Regex.Matches(cm.Groups[1].Value, @"(\d+)\s+\d+\s+R"))
                        if (objs.TryGetValue(int.Parse(r.Groups[1].Value), out Obj co))
                        {
                            // A referenced object with no stream whose text starts with "[" is an
                            // indirect array. Its references are decoded in turn.
                            if (co.Stream == null && co.Dict.TrimStart().StartsWith("["))
                            {
                                foreach (Match rr in Regex.Matches(co.Dict, @"(\d+)\s+\d+\s+R"))
                                    if (objs.TryGetValue(int.Parse(rr.Groups[1].Value), out Obj cc))
                                    { byte[] d = Decode(cc); if (d != null) { contents.AddRange(d); contents.Add((byte)'\n'); } }
                            }
                            else
                            {
                                byte[] d = Decode(co);
                                // Streams that Decode rejects (null) are skipped silently.
                                if (d != null) { contents.AddRange(d); contents.Add((byte)'\n'); }
                            }
                        }

                // /Resources may sit on the page or on an ancestor in the Pages tree. Resolve
                // turns a reference into the referenced dictionary text.
                string res = Resolve(objs, Inherit(objs, pageIds[pn], "/Resources"));
                var ctx = new PdfCtx { Objs = objs, Out = lt.Entities, Doc = doc };
                // The starting matrix scales both axes by 127/360, which equals 25.4/72. This
                // turns PDF points into millimetres, with no translation.
                ctx.Run(contents.ToArray(), res, new[] { 127.0 / 360, 0, 0, 127.0 / 360, 0, 0 }, 0);
            }
            return doc;
        }

        /// <summary>
        /// Walks up the /Parent chain for at most 20 levels and returns the first raw value of key
        /// found. It returns an empty string when the key is never found, an object is missing or
        /// there is no parent.
        /// </summary>
        static string Inherit(Dictionary<int, Obj> objs, int page, string key)
        {
            int cur = page;
            for (int depth = 0; depth < 20; depth++)
            {
                if (!objs.TryGetValue(cur, out Obj o)) return "";
                string v = DictValue(o.Dict, key);
                if (v != null) return v;
                var pr = Regex.Match(o.Dict, @"/Parent\s+(\d+)\s+\d+\s+R");
                if (!pr.Success) return "";
                cur = int.Parse(pr.Groups[1].Value);
            }
            return "";
        }
        /// <summary>
        /// Appends page ids depth-first. A depth above 30 stops the recursion, which also ends
        /// reference cycles. The Kids match stops at the first "]", so only references before it
        /// are followed.
        /// </summary>
        static void CollectPages(Dictionary<int, Obj> objs, int id, List<int> outp, int depth)
        {
            if (depth > 30 || !objs.TryGetValue(id, out Obj o)) return;
            if (Regex.IsMatch(o.Dict, @"/Type\s*/Page(?!s)")) { outp.Add(id); return; }          // /Type /Page (но не /Pages)
            var km = Regex.Match(o.Dict, @"/Kids\s*\[([^\]]*)\]");
            if (!km.Success) return;
            foreach (Match r in Regex.Matches(km.Groups[1].Value, @"(\d+)\s+\d+\s+R"))
                CollectPages(objs, int.Parse(r.Groups[1].Value), outp, depth + 1);
        }

        /// <summary>
        /// Returns the first unsigned integer that follows key and whitespace, or 0 when there is
        /// none. Because whitespace is required, "/N" does not match "/Names".
        /// </summary>
        static int IntOf(string dict, string key)
        {
            var m = Regex.Match(dict, Regex.Escape(key) + @"\s+(\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        // достать значение ключа словаря (учёт вложенности << >> и [ ])
        public static string DictValue(string dict, string key)
        {
            int i = 0;
            while (true)
            {
                i = dict.IndexOf(key, i, StringComparison.Ordinal);
                if (i < 0) return null;
                int after = i + key.Length;
                if (after < dict.Length && (char.IsLetterOrDigit(dict[after]) || dict[after] == '_'))
                { i = after; continue; }                // это префикс другого имени (/Font → /FontResource) — ищем дальше
                int j = after;
                while (j < dict.Length && char.IsWhiteSpace(dict[j])) j++;
                if (j >= dict.Length) return null;
                if (dict[j] == '<' && j + 1 < dict.Length && dict[j + 1] == '<')
                    return Balanced(dict, j, "<<", ">>");
                if (dict[j] == '[') return Balanced(dict, j, "[", "]");
                var m = Regex.Match(dict.Substring(j), @"^(\d+\s+\d+\s+R|/[^\s/<>\[\]()]+|[-+.\d]+|\([^)]*\)|true|false)");
                return m.Success ? m.Value : null;
            }
        }
        /// <summary>
        /// Counts open and close markers from start and returns the text up to and including the
        /// close that brings depth back to 0. Example: "&lt;&lt; /A &lt;&lt; /B 1 &gt;&gt;
        /// &gt;&gt;" goes through depths 1, 2, 1, 0. Unbalanced input returns the rest of the
        /// string.
        /// </summary>
        static string Balanced(string s, int start, string open, string close)
        {
            int depth = 0, i = start;
            while (i < s.Length)
            {
                if (string.CompareOrdinal(s, i, open, 0, open.Length) == 0) { depth++; i += open.Length; }
                else if (string.CompareOrdinal(s, i, close, 0, close.Length) == 0)
                { depth--; i += close.Length; if (depth == 0) return s.Substring(start, i - start); }
                else i++;
            }
            return s.Substring(start);
        }
        /// <summary>
        /// Only a value that is exactly "n g R" gets resolved. It yields that object's dictionary
        /// text, never its stream, or "" if the object is absent. A null value gives "", and
        /// anything else is returned unchanged.
        /// </summary>
        public static string Resolve(Dictionary<int, Obj> objs, string v)
        {
            if (v == null) return "";
            var m = Regex.Match(v.Trim(), @"^(\d+)\s+\d+\s+R$");
            if (m.Success) return objs.TryGetValue(int.Parse(m.Groups[1].Value), out Obj o) ? o.Dict : "";
            return v;
        }

        /// <summary>
        /// The filter is detected by substring anywhere in the dictionary. Flate, including the
        /// abbreviated "/Fl ", is tried before DCT when both appear. The outcome is inflated bytes,
        /// raw bytes, or null when the data can't be used.
        /// </summary>
        public static byte[] Decode(Obj o)
        {
            if (o == null || o.Stream == null) return null;
            if (o.Dict.Contains("/FlateDecode") || o.Dict.Contains("/Fl "))
            {
                try
                {
                    // Skips the two-byte zlib header because DeflateStream reads raw deflate data.
                    // A stream shorter than two bytes makes this constructor throw, and the outer
                    // catch returns null.
                    using (var ms = new MemoryStream(o.Stream, 2, Math.Max(0, o.Stream.Length - 2)))
                    using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
                    using (var outp = new MemoryStream())
                    {
                        byte[] buf = new byte[65536];
                        // A read error ends decompression but keeps everything inflated so far.
                        try { int n; while ((n = ds.Read(buf, 0, buf.Length)) > 0) outp.Write(buf, 0, n); }
                        catch { /* значимые данные уже прочитаны */ }
                        return outp.ToArray();
                    }
                }
                catch { return null; }
            }
            // JPEG data is returned as stored, for image loading.
            if (o.Dict.Contains("/DCTDecode")) return o.Stream;
            // These filters are not decoded, so callers get null and skip the object.
            if (Regex.IsMatch(o.Dict, @"/Filter\s*/(LZW|ASCII85|ASCIIHex|RunLength|CCITT|JBIG2|JPX)")) return null;
            // Streams with no filter, or one not listed above, are returned raw.
            return o.Stream;
        }

        /// <summary>
        /// Interprets one content stream against the shared object map. It writes entities to Out
        /// and creates layers through Doc. GState holds the current matrix, the stroke and fill
        /// colours and the line width.
        /// </summary>
        class PdfCtx
        {
            public Dictionary<int, Obj> Objs;
            public List<Entity> Out;
            public CadDoc Doc;
            class GState { public double[] Ctm; public System.Drawing.Color Stroke = System.Drawing.Color.Black, Fill = System.Drawing.Color.Black; public double W = 1; }

            /// <summary>
            /// Matrices are six-element affine arrays [a b c d e f] used with row vectors. Mul(a,
            /// b) applies a first and then b, so "cm" puts the new matrix before the current CTM.
            /// </summary>
            static double[] Mul(double[] a, double[] b) => new[]
            {
                a[0]*b[0]+a[1]*b[2], a[0]*b[1]+a[1]*b[3],
                a[2]*b[0]+a[3]*b[2], a[2]*b[1]+a[3]*b[3],
                a[4]*b[0]+a[5]*b[2]+b[4], a[4]*b[1]+a[5]*b[3]+b[5]
            };
            /// <summary>
            /// Maps the user-space point (x, y) through m, with z set to 0.
            /// </summary>
            static Pt Tr(double[] m, double x, double y) => new Pt(x * m[0] + y * m[2] + m[4], x * m[1] + y * m[3] + m[5], 0);

            /// <summary>
            /// Builds a name from the hex RGB, e.g. pure red gives "PDF_FF0000". It sets the
            /// layer's TrueColor to the 24-bit RGB with alpha masked off on every call.
            /// </summary>
            string LayerFor(System.Drawing.Color c)
            {
                string nm = "PDF_" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
                var lr = Doc.GetLayer(nm); lr.TrueColor = c.ToArgb() & 0xFFFFFF; return nm;
            }

            /// <summary>
            /// Non-operator tokens gather in ops until an operator consumes them, and then ops is
            /// cleared. Path points are stored already transformed. cur stays in user space so
            /// curve control points can be transformed together. Form XObjects recurse with depth +
            /// 1, stopping past 8.
            /// </summary>
            public void Run(byte[] content, string resources, double[] ctm, int depth)
            {
                if (depth > 8 || content == null) return;
                var gs = new GState { Ctm = ctm };
                var stack = new Stack<GState>();
                var ops = new List<object>();
                var path = new List<List<Pt>>();
                List<Pt> sub = null;
                Pt cur = new Pt();
                double[] tm = { 1, 0, 0, 1, 0, 0 }, tlm = { 1, 0, 0, 1, 0, 0 };
                double font = 12, leading = 0, tc = 0, tz = 1;
                string font0 = null;
                // Font and XObject dictionaries are resolved once per Run and reused for every Tj
                // and Do.
                string fonts = Resolve(Objs, DictValue(resources, "/Font")) ?? "";
                string xobjs = Resolve(Objs, DictValue(resources, "/XObject")) ?? "";
                // кэш CMap/2-байтовости по шрифту (не перечитывать ресурсы на каждый Tj)
                var cmaps = new Dictionary<string, Dictionary<int, string>>();
                var twoByte = new Dictionary<string, bool>();
                var tk = new Tokenizer(content);
                object o;
                while ((o = tk.Next()) != null)
                {
                    // Numbers, names, strings, arrays and inline dictionaries are all kept as
                    // pending operands.
                    if (!(o is Op op)) { ops.Add(o); continue; }
                    try
                    {
                        // num(k) reads the k-th operand counting back from the last. A non-number
                        // yields 0. Too few operands make the index throw, and the catch below
                        // skips the operator.
                        Func<int, double> num = k => ops[ops.Count - 1 - k] is double d ? d : 0;
                        switch (op.Name)
                        {
                            // Pushes an independent copy with a cloned CTM, so later cm calls
                            // don't change the saved state. A Q with an empty stack is ignored.
                            case "q": stack.Push(new GState { Ctm = (double[])gs.Ctm.Clone(), Stroke = gs.Stroke, Fill = gs.Fill, W = gs.W }); break;
                            case "Q": if (stack.Count > 0) gs = stack.Pop(); break;
                            // Operands a b c d e f arrive in order, so num(5) is a and num(0) is
                            // f.
                            case "cm": gs.Ctm = Mul(new[] { num(5), num(4), num(3), num(2), num(1), num(0) }, gs.Ctm); break;
                            case "w": gs.W = num(0); break;
                            case "RG": gs.Stroke = Rgb(num(2), num(1), num(0)); break;
                            case "rg": gs.Fill = Rgb(num(2), num(1), num(0)); break;
                            case "G": gs.Stroke = Rgb(num(0), num(0), num(0)); break;
                            case "g": gs.Fill = Rgb(num(0), num(0), num(0)); break;
                            case "K": gs.Stroke = Cmyk(num(3), num(2), num(1), num(0)); break;
                            case "k": gs.Fill = Cmyk(num(3), num(2), num(1), num(0)); break;
                            // Uses every numeric operand whatever the colour space: four or more
                            // are read as CMYK from the last four, three as RGB, one or two as
                            // gray from the last. Name operands such as patterns are ignored.
                            case "SC": case "SCN": case "sc": case "scn":
                                {
                                    var nums = ops.OfType<double>().ToList();
                                    System.Drawing.Color cc = nums.Count >= 4 ? Cmyk(nums[nums.Count - 4], nums[nums.Count - 3], nums[nums.Count - 2], nums[nums.Count - 1])
                                        : nums.Count >= 3 ? Rgb(nums[nums.Count - 3], nums[nums.Count - 2], nums[nums.Count - 1])
                                        : nums.Count >= 1 ? Rgb(nums[nums.Count - 1], nums[nums.Count - 1], nums[nums.Count - 1]) : System.Drawing.Color.Black;
                                    if (op.Name == "SC" || op.Name == "SCN") gs.Stroke = cc; else gs.Fill = cc;
                                    break;
                                }
                            // Starts a new subpath with the transformed point. cur keeps the
                            // untransformed point for the curve operators.
                            case "m": sub = new List<Pt> { Tr(gs.Ctm, num(1), num(0)) }; path.Add(sub); cur = new Pt(num(1), num(0), 0); break;
                            case "l":
                                // A line with no preceding moveto starts a subpath of its own.
                                if (sub == null) { sub = new List<Pt>(); path.Add(sub); }
                                sub.Add(Tr(gs.Ctm, num(1), num(0))); cur = new Pt(num(1), num(0), 0); break;
                            case "c":
                                // Bez adds nothing when no subpath exists, but cur still moves to
                                // the end point.
                                Bez(gs, sub, cur, new Pt(num(5), num(4), 0), new Pt(num(3), num(2), 0), new Pt(num(1), num(0), 0)); cur = new Pt(num(1), num(0), 0); break;
                            // "v" uses the current point as the first control point. "y" below
                            // uses the end point as the second.
                            case "v": Bez(gs, sub, cur, cur, new Pt(num(3), num(2), 0), new Pt(num(1), num(0), 0)); cur = new Pt(num(1), num(0), 0); break;
                            case "y": Bez(gs, sub, cur, new Pt(num(3), num(2), 0), new Pt(num(1), num(0), 0), new Pt(num(1), num(0), 0)); cur = new Pt(num(1), num(0), 0); break;
                            // Closes visually by repeating the first point. Subpaths with fewer
                            // than two points are left as they are.
                            case "h": if (sub != null && sub.Count > 1) sub.Add(sub[0]); break;
                            case "re":
                                {
                                    double x = num(3), y = num(2), w = num(1), h = num(0);
                                    // A rectangle becomes a closed five-point ring built from its
                                    // four corners in user space.
                                    sub = new List<Pt> { Tr(gs.Ctm, x, y), Tr(gs.Ctm, x + w, y), Tr(gs.Ctm, x + w, y + h), Tr(gs.Ctm, x, y + h), Tr(gs.Ctm, x, y) };
                                    path.Add(sub); cur = new Pt(x, y, 0); break;
                                }
                            // "s" sets Closed on the polylines. Every painting operator then
                            // discards the path.
                            case "S": case "s": Stroke(path, gs, op.Name == "s"); path = new List<List<Pt>>(); sub = null; break;
                            // Nonzero and even-odd fills are treated alike.
                            case "f": case "F": case "f*": Fill(path, gs); path = new List<List<Pt>>(); sub = null; break;
                            // Fill first, then stroke. The lowercase "b" variants also close the
                            // strokes.
                            case "B": case "B*": case "b": case "b*": Fill(path, gs); Stroke(path, gs, op.Name.StartsWith("b")); path = new List<List<Pt>>(); sub = null; break;
                            case "n": path = new List<List<Pt>>(); sub = null; break;
                            // Each text object starts with identity text and line matrices.
                            case "BT": tm = new[] { 1.0, 0, 0, 1, 0, 0 }; tlm = (double[])tm.Clone(); break;
                            // The font name comes two operands back. The tokenizer has already
                            // stripped its slash.
                            case "Tf": font0 = ops.Count >= 2 ? ops[ops.Count - 2] as string : null; font = num(0); break;
                            case "TL": leading = num(0); break;
                            case "Tc": tc = num(0); break;
                            case "Tw": num(0); break;
                            // Horizontal scaling is given in percent, so Tz 100 becomes 1.
                            case "Tz": tz = num(0) / 100; break;
                            // Translates the line matrix by (tx, ty) and resets the text matrix to
                            // it.
                            case "Td": tlm = Mul(new[] { 1.0, 0, 0, 1, num(1), num(0) }, tlm); tm = (double[])tlm.Clone(); break;
                            // Also sets leading to -ty, e.g. "0 -14 TD" leaves leading at 14.
                            case "TD": leading = -num(0); tlm = Mul(new[] { 1.0, 0, 0, 1, num(1), num(0) }, tlm); tm = (double[])tlm.Clone(); break;
                            case "Tm": tlm = new[] { num(5), num(4), num(3), num(2), num(1), num(0) }; tm = (double[])tlm.Clone(); break;
                            // Moves to the next line by dropping the line matrix by the leading.
                            case "T*": tlm = Mul(new[] { 1.0, 0, 0, 1, 0, -leading }, tlm); tm = (double[])tlm.Clone(); break;
                            case "Tj": case "'": case "\"": case "TJ":
                                {
                                    // The quote operators move to the next line first. The string
                                    // is the last operand, so the spacing operands of " are not
                                    // applied.
                                    if (op.Name != "Tj" && op.Name != "TJ") { tlm = Mul(new[] { 1.0, 0, 0, 1, 0, -leading }, tlm); tm = (double[])tlm.Clone(); }
                                    var sb = new StringBuilder();
                                    var last = ops.Count > 0 ? ops[ops.Count - 1] : null;
                                    var chunks = new List<byte[]>();
                                    // Tj takes one string. TJ takes the string parts of its array
                                    // and ignores its numeric kerning adjustments.
                                    if (last is byte[]) chunks.Add((byte[])last);
                                    else if (last is List<object> ar) foreach (var e in ar) if (e is byte[]) chunks.Add((byte[])e);
                                    foreach (var ss in chunks) sb.Append(DecodeStr(ss, font0, fonts, cmaps, twoByte));
                                    string txt = sb.ToString();
                                    if (txt.Trim().Length > 0)
                                    {
                                        // Text rendering matrix = [size*Tz 0 0 size 0 0] × Tm ×
                                        // CTM. Its translation part is the insertion point.
                                        var res = Mul(new[] { font * tz, 0, 0, font, 0, 0 }, Mul(tm, gs.Ctm));
                                        var pos = new Pt(res[4], res[5], 0);
                                        // Example: size 10 with identity Tm and the page's 127/360
                                        // scale gives res[3] ≈ 3.528, so h ≈ 2.54.
                                        double h = Math.Sqrt(res[2] * res[2] + res[3] * res[3]) * 0.72;
                                        // Rotation is the direction of the rendering matrix's x
                                        // axis, in degrees.
                                        double ang = Math.Atan2(res[1], res[0]) * 180 / Math.PI;
                                        if (h > 1e-6) Out.Add(new TextE { Value = txt, Pos = pos, Height = h, Rotation = ang, Layer = LayerFor(gs.Fill), Color = 256 });
                                    }
                                    // The advance is estimated from Arial widths at size*0.72 plus
                                    // character spacing for each character. It is applied even to
                                    // blank strings so spaces still move the pen. The shift is
                                    // scaled by Tz in text space.
                                    double adv = TextGeom.Width(txt, "Arial", false, false, font * 0.72) + txt.Length * tc;
                                    tm = Mul(new[] { 1.0, 0, 0, 1, adv * tz, 0 }, tm);
                                    break;
                                }
                            case "Do":
                                {
                                    string name = ops.Count > 0 ? ops[ops.Count - 1] as string : null;
                                    if (name != null)
                                    {
                                        // Looks up the XObject name and follows the first
                                        // reference in its value.
                                        var xd = DictValue(xobjs, "/" + name);
                                        var rm = xd != null ? Regex.Match(xd, @"(\d+)\s+\d+\s+R") : Match.Empty;
                                        if (rm.Success && Objs.TryGetValue(int.Parse(rm.Groups[1].Value), out Obj xo))
                                        {
                                            if (xo.Dict.Contains("/Form"))
                                            {
                                                // /Matrix is used only when exactly six numbers are
                                                // found. Otherwise identity is kept.
                                                var mtx = DictValue(xo.Dict, "/Matrix");
                                                double[] m = { 1, 0, 0, 1, 0, 0 };
                                                if (mtx != null)
                                                {
                                                    var n = Regex.Matches(mtx, @"[-+]?\d*\.?\d+").Cast<Match>().Select(x => G.ParseD(x.Value)).ToArray();
                                                    if (n.Length == 6) m = n;
                                                }
                                                string res = Resolve(Objs, DictValue(xo.Dict, "/Resources"));
                                                // The form runs with its own resources, or the
                                                // caller's if it has none, under Matrix × CTM. The
                                                // nested Run starts a fresh GState, so colours and
                                                // width return to their defaults there.
                                                Run(Decode(xo), string.IsNullOrEmpty(res) ? resources : res, Mul(m, gs.Ctm), depth + 1);
                                            }
                                            else if (xo.Dict.Contains("/Image"))
                                            {
                                                // The image fills the unit square of user space. Its
                                                // corner and two edge vectors come from mapping
                                                // (0,0), (1,0) and (0,1).
                                                var p0 = Tr(gs.Ctm, 0, 0);
                                                var p1 = Tr(gs.Ctm, 1, 0);
                                                var p2 = Tr(gs.Ctm, 0, 1);
                                                System.Drawing.Bitmap bmp = null;
                                                // Only JPEG data is turned into a bitmap. If that
                                                // fails, or the image uses another filter, the
                                                // entity is added with a null bitmap.
                                                if (xo.Dict.Contains("/DCTDecode"))
                                                { try { bmp = new System.Drawing.Bitmap(new MemoryStream(xo.Stream)); } catch { } }
                                                Out.Add(new ImageE { Pos = p0, U = p1 - p0, V = p2 - p0, Size = new Pt(1, 1, 0), Bmp = bmp, Layer = "PDF_Изображения" });
                                            }
                                        }
                                    }
                                    break;
                                }
                        }
                    }
                    catch { /* неподдерживаемый/битый оператор — пропускаем */ }
                    // Runs after every operator, including ones that threw or that the switch does
                    // not know, so operands never carry over to the next operator.
                    ops.Clear();
                }
            }

            /// <summary>
            /// Components in 0..1 are scaled by 255, clamped and truncated, e.g. 0.5 gives 127.
            /// </summary>
            static System.Drawing.Color Rgb(double r, double g, double b) => System.Drawing.Color.FromArgb(Cl(r), Cl(g), Cl(b));
            /// <summary>
            /// Plain CMYK to RGB without a colour profile. Example: c=1 with k=0 gives (0,255,255).
            /// </summary>
            static System.Drawing.Color Cmyk(double c, double m, double y, double k) =>
                System.Drawing.Color.FromArgb(Cl((1 - c) * (1 - k)), Cl((1 - m) * (1 - k)), Cl((1 - y) * (1 - k)));
            static int Cl(double v) => (int)Math.Max(0, Math.Min(255, v * 255));

            /// <summary>
            /// Flattens a cubic Bézier into 12 segments. It appends the points for t = 1/12 through
            /// 1, since the start point is already in the subpath. Each point is transformed by the
            /// CTM in effect at this call.
            /// </summary>
            void Bez(GState gs, List<Pt> sub, Pt p0, Pt p1, Pt p2, Pt p3)
            {
                if (sub == null) return;
                for (int i = 1; i <= 12; i++)
                {
                    double t = i / 12.0, mt = 1 - t;
                    double x = mt * mt * mt * p0.X + 3 * mt * mt * t * p1.X + 3 * mt * t * t * p2.X + t * t * t * p3.X;
                    double y = mt * mt * mt * p0.Y + 3 * mt * mt * t * p1.Y + 3 * mt * t * t * p2.Y + t * t * t * p3.Y;
                    sub.Add(Tr(gs.Ctm, x, y));
                }
            }
            /// <summary>
            /// scale is the square root of |det CTM|, the mean linear scale. The weight is in
            /// hundredths and clamped to 0..211. Example: width 1 under the 127/360 page scale
            /// gives 35. Two-point subpaths become LineE and longer ones LwPolyE.
            /// </summary>
            void Stroke(List<List<Pt>> path, GState gs, bool close)
            {
                double scale = Math.Sqrt(Math.Abs(gs.Ctm[0] * gs.Ctm[3] - gs.Ctm[1] * gs.Ctm[2]));
                int lw = (int)Math.Round(gs.W * scale * 100.0);
                foreach (var s in path)
                {
                    if (s.Count < 2) continue;
                    var pl = new LwPolyE { Layer = LayerFor(gs.Stroke), Closed = close, LineWeight = Math.Max(0, Math.Min(211, lw)) };
                    foreach (var p in s) pl.V.Add(new Vertex { P = p });
                    if (s.Count == 2) Out.Add(new LineE { P1 = s[0], P2 = s[1], Layer = pl.Layer, LineWeight = pl.LineWeight });
                    else Out.Add(pl);
                }
            }
            /// <summary>
            /// Drops subpaths with fewer than three points and copies the rest, so the hatch does
            /// not share lists with the path. All rings go into one solid hatch on the fill
            /// colour's layer.
            /// </summary>
            void Fill(List<List<Pt>> path, GState gs)
            {
                var rings = path.Where(s => s.Count > 2).Select(s => new List<Pt>(s)).ToList();
                if (rings.Count == 0) return;
                var h = new HatchE { Solid = true, Pattern = "SOLID", Layer = LayerFor(gs.Fill) };
                h.Rings.AddRange(rings);
                Out.Add(h);
            }

            /// <summary>
            /// Caches the ToUnicode map and the two-byte flag per font name on first use. The map
            /// can be null, so the flag gets its own cache. The font counts as two-byte when its
            /// dictionary text mentions Identity-H or Type0.
            /// </summary>
            string DecodeStr(byte[] s, string font, string fontsDict, Dictionary<string, Dictionary<int, string>> cmaps, Dictionary<string, bool> twoByte)
            {
                Dictionary<int, string> cmap = null;
                bool two = false;
                if (font != null)
                {
                    if (!cmaps.TryGetValue(font, out cmap))
                    {
                        string f = Resolve(Objs, DictValue(fontsDict, "/" + font));
                        two = f != null && (f.Contains("/Identity-H") || f.Contains("/Type0"));
                        string tu = f != null ? DictValue(f, "/ToUnicode") : null;
                        var rm = tu != null ? Regex.Match(tu, @"(\d+)\s+\d+\s+R") : Match.Empty;
                        if (rm.Success && Objs.TryGetValue(int.Parse(rm.Groups[1].Value), out Obj co))
                            cmap = ParseCMap(Decode(co));
                        cmaps[font] = cmap;
                        twoByte[font] = two;
                    }
                    else two = twoByte[font];
                }
                var sb = new StringBuilder();
                int step = two ? 2 : 1;
                // In two-byte mode codes are big-endian pairs and an odd trailing byte is dropped.
                for (int i = 0; i + step - 1 < s.Length; i += step)
                {
                    int code = two ? (s[i] << 8) | s[i + 1] : s[i];
                    // Codes missing from the map fall back to the byte's own character in
                    // single-byte mode. Bytes 0xC0–0xFF go through code page 1252 only when the
                    // font has no map. Unmapped two-byte codes produce nothing.
                    if (cmap != null && cmap.TryGetValue(code, out string ch)) sb.Append(ch);
                    else if (!two) sb.Append(code >= 0xC0 && code <= 0xFF && cmap == null
                        ? Encoding.GetEncoding(1252).GetString(new[] { (byte)code }) : ((char)code).ToString());
                }
                return sb.ToString();
            }

            /// <summary>
            /// Parses ToUnicode bfchar and bfrange blocks into a map from code to string. Later
            /// entries overwrite earlier ones, and null data returns null.
            /// </summary>
            static Dictionary<int, string> ParseCMap(byte[] data)
            {
                if (data == null) return null;
                string txt = Encoding.GetEncoding(28591).GetString(data);
                var map = new Dictionary<int, string>();
                // Each group of four hex digits becomes one UTF-16 char, and a two-digit value
                // becomes one char. Other leftover digits are dropped, e.g. six digits give one
                // char.
                Func<string, string> toU = h =>
                {
                    var sb = new StringBuilder();
                    for (int i = 0; i + 3 < h.Length + 1 && i + 4 <= h.Length; i += 4) sb.Append((char)Convert.ToInt32(h.Substring(i, 4), 16));
                    if (h.Length == 2) sb.Append((char)Convert.ToInt32(h, 16));
                    return sb.ToString();
                };
                foreach (Match b in Regex.Matches(txt, @"beginbfchar(.*?)endbfchar", RegexOptions.Singleline))
                    foreach (Match m in Regex.Matches(b.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>"))
                        map[Convert.ToInt32(m.Groups[1].Value, 16)] = toU(m.Groups[2].Value);
                foreach (Match b in Regex.Matches(txt, @"beginbfrange(.*?)endbfrange", RegexOptions.Singleline))
                    foreach (Match m in Regex.Matches(b.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*(<([0-9A-Fa-f]+)>|\[([^\]]*)\])"))
                    {
                        int lo = Convert.ToInt32(m.Groups[1].Value, 16), hi = Convert.ToInt32(m.Groups[2].Value, 16);
                        // Ranges wider than 0xFFFF codes are skipped.
                        if (hi - lo > 0xFFFF) continue;
                        if (m.Groups[4].Success)
                        {
                            string hex = m.Groups[4].Value;
                            // Only the last four hex digits of the destination are used, counting
                            // up per code. Example: <0010> <0012> <0041> maps 0x10, 0x11, 0x12 to
                            // A, B, C.
                            int start = Convert.ToInt32(hex.Substring(Math.Max(0, hex.Length - 4)), 16);
                            for (int k = lo; k <= hi; k++) map[k] = ((char)(start + k - lo)).ToString();
                        }
                        else
                        {
                            var items = Regex.Matches(m.Groups[5].Value, @"<([0-9A-Fa-f]+)>").Cast<Match>().ToList();
                            // The array form gives one destination per code and stops when the
                            // array runs out.
                            for (int k = lo; k <= hi && k - lo < items.Count; k++) map[k] = toU(items[k - lo].Groups[1].Value);
                        }
                    }
                return map;
            }
        }

        // ---------- токенайзер контентного потока ----------
        class Op { public string Name; }

        /// <summary>
        /// Next returns a double for a number and a name without its slash. It gives byte[] for
        /// literal and hex strings, List&lt;object&gt; for an array and an empty dictionary for an
        /// inline &lt;&lt; &gt;&gt;. Anything else becomes an Op, and null means the end of the
        /// data.
        /// </summary>
        class Tokenizer
        {
            readonly byte[] b;
            int p;
            public Tokenizer(byte[] data) { b = data; }
            /// <summary>
            /// PDF whitespace: space, tab, LF, CR, form feed and NUL.
            /// </summary>
            static bool Ws(byte c) { return c == 32 || c == 9 || c == 10 || c == 13 || c == 12 || c == 0; }
            static bool Delim(byte c) { return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%'; }

            public object Next()
            {
                while (p < b.Length)
                {
                    byte c = b[p];
                    if (Ws(c)) { p++; continue; }
                    // A comment runs to the end of the line.
                    if (c == '%') { while (p < b.Length && b[p] != 10 && b[p] != 13) p++; continue; }
                    break;
                }
                if (p >= b.Length) return null;
                byte ch = b[p];
                // Elements are read by recursive Next calls. An unterminated array returns what
                // was read so far.
                if (ch == '[')
                {
                    p++;
                    var arr = new List<object>();
                    while (p < b.Length)
                    {
                        if (Ws(b[p])) { p++; continue; }
                        if (b[p] == ']') { p++; break; }
                        object e = Next(); if (e == null) break; arr.Add(e);
                    }
                    return arr;
                }
                if (ch == '(')
                {
                    p++;
                    var bs = new List<byte>();
                    // Unescaped nested parentheses stay in the string and are counted, so only the
                    // balancing ")" ends it.
                    int depth = 1;
                    while (p < b.Length)
                    {
                        byte c = b[p++];
                        if (c == '\\' && p < b.Length)
                        {
                            byte e = b[p++];
                            switch ((char)e)
                            {
                                case 'n': bs.Add(10); break;
                                case 'r': bs.Add(13); break;
                                case 't': bs.Add(9); break;
                                case 'b': bs.Add(8); break;
                                case 'f': bs.Add(12); break;
                                // A backslash before LF, CR or CR LF continues the line and adds
                                // nothing.
                                case '\n': break;
                                case '\r': if (p < b.Length && b[p] == 10) p++; break;
                                default:
                                    // Up to three octal digits. \101 gives 65, and values over 255
                                    // are cut to the low byte, e.g. \777 gives 255.
                                    if (e >= '0' && e <= '7')
                                    {
                                        int v = e - '0';
                                        for (int q = 0; q < 2 && p < b.Length && b[p] >= '0' && b[p] <= '7'; q++) v = v * 8 + (b[p++] - '0');
                                        bs.Add((byte)v);
                                    }
                                    else bs.Add(e);
                                    break;
                            }
                            continue;
                        }
                        if (c == '(') depth++;
                        if (c == ')') { depth--; if (depth == 0) break; }
                        bs.Add(c);
                    }
                    return bs.ToArray();
                }
                if (ch == '<')
                {
                    if (p + 1 < b.Length && b[p + 1] == '<')
                    {
                        // инлайн-словарь — пропустить
                        int depth = 0;
                        while (p < b.Length)
                        {
                            // Tracks nested << >> so the whole inline dictionary is skipped. It
                            // still counts as one operand.
                            if (b[p] == '<' && p + 1 < b.Length && b[p + 1] == '<') { depth++; p += 2; }
                            else if (b[p] == '>' && p + 1 < b.Length && b[p + 1] == '>') { depth--; p += 2; if (depth == 0) break; }
                            else p++;
                        }
                        return new Dictionary<string, object>();
                    }
                    p++;
                    var sb = new StringBuilder();
                    // Hex digits skip whitespace up to ">". An odd count gets a 0 appended, so <4>
                    // gives 0x40.
                    while (p < b.Length && b[p] != '>') { if (!Ws(b[p])) sb.Append((char)b[p]); p++; }
                    p++;
                    if (sb.Length % 2 == 1) sb.Append('0');
                    var bs = new byte[sb.Length / 2];
                    for (int i = 0; i < bs.Length; i++) bs[i] = Convert.ToByte(sb.ToString(i * 2, 2), 16);
                    return bs;
                }
                if (ch == '/')
                {
                    p++;
                    int s = p;
                    while (p < b.Length && !Ws(b[p]) && !Delim(b[p])) p++;
                    return Encoding.ASCII.GetString(b, s, p - s);
                }
                // Stray closing delimiters and braces are skipped.
                if (ch == ']' || ch == '>' || ch == ')' || ch == '{' || ch == '}') { p++; return Next(); }
                int st = p;
                while (p < b.Length && !Ws(b[p]) && !Delim(b[p])) p++;
                // An empty token means the byte is a delimiter not handled above, such as a lone
                // "<" at the end. It is skipped.
                if (p == st) { p++; return Next(); }
                string tok = Encoding.ASCII.GetString(b, st, p - st);
                // Tokens that look numeric but fail to parse fall through and become operators.
                if (char.IsDigit(tok[0]) || tok[0] == '-' || tok[0] == '+' || tok[0] == '.')
                {
                    double d;
                    if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                }
                // Skips the inline image data up to an "EI" with whitespace before it and
                // whitespace or the end of the data after it. The image itself is not imported.
                if (tok == "BI")
                {                                         // инлайн-изображение — пропустить до EI
                    while (p + 2 < b.Length && !(b[p] == 'E' && b[p + 1] == 'I' && (Ws(b[p + 2]) || p + 2 == b.Length) && Ws(b[p - 1]))) p++;
                    p += 2; return Next();
                }
                // Every other token is an operator, including keywords such as true and null.
                return new Op { Name = tok };
            }
        }
    }
}
