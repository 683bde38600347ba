/*
 * Turns a DXF drawing file, in ASCII or binary form, into a CadDoc. Load reads the bytes and picks
 * a reader that flattens the file into a list of GP group-code/value pairs. Parse then walks that
 * list section by section: the header fills document settings, and the tables fill layers, line
 * types, text styles and block-record handles. Block and entity records become Chunk groups that
 * BuildEntities turns into entity objects, and the objects section supplies image paths and layout
 * names. Layout names wait in thread-static fields until ResolveLayouts runs, so on a thread
 * ReadObjects must run before ResolveLayouts for the names to land. Parse ends by ordering paper
 * layouts by tab order, turning viewport frozen-layer handles into layer names and calling
 * Prepare.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CadView {
/// <summary>
/// The class is static. Its only static fields are the per-thread layout scratch used while one
/// Parse is in progress.
/// </summary>
public static class DxfReader {
    /// <summary>
    /// Reads the whole file into memory. FileName is set to the path exactly as passed in.
    /// </summary>
    public static CadDoc Load(string path) {
        var bytes = File.ReadAllBytes(path);
        // A file counts as binary only when it begins with the binary signature. Anything else
        // goes through the text reader.
        List<GP> pairs = IsBinary(bytes) ? ReadBinary(bytes) : ReadAscii(bytes);
        var doc = Parse(pairs);
        doc.FileName = path;
        return doc;
    }

    /// <summary>
    /// Compares the first bytes with the ASCII signature text. Files shorter than 22 bytes count as
    /// text even if they start with it, since the binary reader starts at offset 22.
    /// </summary>
    static bool IsBinary(byte[] b) {
        var sig = Encoding.ASCII.GetBytes("AutoCAD Binary DXF");
        if (b.Length < 22) return false;
        for (int i = 0; i < sig.Length; i++) if (b[i] != sig[i]) return false;
        return true;
    }

    /// <summary>
    /// Chooses how to decode string values. A version at or above AC1021 gives UTF-8, then a UTF-8
    /// byte-order mark does, then the digits of $DWGCODEPAGE are tried as a code page, and 1251 is
    /// used when none apply. Example: ANSI_1252 keeps 1252 and asks for that encoding. A code page
    /// the platform cannot supply throws, is caught, and falls through to 1251.
    /// </summary>
    static Encoding DetectEncoding(byte[] b) {
        // Prefer $ACADVER / $DWGCODEPAGE written as plain ASCII at start of file.
        int head = Math.Min(b.Length, 1 << 20);
        // Only the first 1,048,576 bytes (1 << 20) are searched. They are decoded as ASCII so the
        // variable names match whatever the real encoding is; non-ASCII bytes come out as '?'.
        string s = Encoding.ASCII.GetString(b, 0, head);
        // Both values stay empty when their variable is missing. An empty version sorts below
        // AC1021, and an empty code page yields no digits.
        string ver = ""; string cp = "";
        int iv = s.IndexOf("$ACADVER", StringComparison.Ordinal);
        if (iv >= 0) {
            // Splitting on newline or NUL covers both text lines and NUL-terminated strings. In
            // the text layout, piece 0 is the rest of the name line, piece 1 the group code and
            // piece 2 the value.
            var lines = s.Substring(iv, Math.Min(200, s.Length - iv)).Split('\n', '\0');
            if (lines.Length > 2) ver = lines[2].Trim();
        }
        int ic = s.IndexOf("$DWGCODEPAGE", StringComparison.Ordinal);
        if (ic >= 0) {
            var lines = s.Substring(ic, Math.Min(200, s.Length - ic)).Split('\n', '\0');
            if (lines.Length > 2) cp = lines[2].Trim();
        }
        // With ordinal comparison, for example AC1024 is at or above AC1021, while AC1018 is below
        // it.
        if (string.CompareOrdinal(ver, "AC1021") >= 0) return new UTF8Encoding(false);
        // This check needs more than three bytes, so a file holding only the three mark bytes is
        // not matched.
        if (b.Length > 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return new UTF8Encoding(false);
        string digits = new string(cp.Where(char.IsDigit).ToArray());
        int code;
        if (int.TryParse(digits, out code)) { try { return Encoding.GetEncoding(code); } catch { } }
        return Encoding.GetEncoding(1251);
    }

    /// <summary>
    /// Decodes the whole file with the detected encoding and reads it two lines at a time, group
    /// code then value, into GP pairs.
    /// </summary>
    static List<GP> ReadAscii(byte[] bytes) {
        var enc = DetectEncoding(bytes);
        // Removing a byte-order mark that survived decoding lets the first code line parse as an
        // integer.
        string text = enc.GetString(bytes).TrimStart('\uFEFF');
        // The capacity is only a guess of one pair per 12 characters; the list still grows as
        // needed.
        var pairs = new List<GP>(text.Length / 12);
        int pos = 0, len = text.Length;
        // Returns the next line without its newline or a trailing carriage return, so LF and CRLF
        // files split the same way. It returns null once pos passes the end of the text.
        Func<string> line = () => {
            if (pos >= len) return null;
            int nl = text.IndexOf('\n', pos);
            if (nl < 0) nl = len;
            string r = text.Substring(pos, nl - pos);
            pos = nl + 1;
            return r.TrimEnd('\r');
        };
        while (true) {
            string cs = line(); if (cs == null) break;
            // A code line with no value line after it ends reading, so a trailing odd line is
            // dropped.
            string vs = line(); if (vs == null) break;
            // A code line that is not an integer is discarded together with the line already read
            // as its value.
            int c; if (!int.TryParse(cs.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out c)) continue;
            if (c == 999) continue; // comment
            // Codes 1 and 3 carry text whose leading and trailing spaces matter, so only they keep
            // their whitespace. All other values are trimmed.
            pairs.Add(new GP(c, (c == 1 || c == 3) ? vs : vs.Trim()));
        }
        return pairs;
    }

    /// <summary>
    /// Decodes the binary form. After the 22-byte start, each group is a code followed by a value
    /// whose size and type depend on the code range. Every value becomes the same string form the
    /// text reader produces, so Parse handles both forms alike.
    /// </summary>
    static List<GP> ReadBinary(byte[] b) {
        var pairs = new List<GP>();
        int i = 22;
        // The first group is code 0. If the bytes at offsets 22 and 23 are both zero, codes are
        // 2-byte integers; otherwise the code is one byte and byte 23 already begins the value
        // text.
        bool ext = b.Length > 24 && b[22] == 0 && b[23] == 0;
        Encoding ansi = DetectEncoding(b);
        while (i < b.Length) {
            int code;
            // In extended mode every code takes 2 bytes. In 1-byte mode, a code byte of 255 means
            // a 2-byte code follows it.
            if (ext) { code = BitConverter.ToInt16(b, i); i += 2; }
            else { code = b[i++]; if (code == 255) { code = BitConverter.ToInt16(b, i); i += 2; } }
            string v;
            // Real-number ranges hold 8-byte doubles. The ranges below hold 2-, 4- and 8-byte
            // integers, a 1-byte flag, or length-prefixed binary data, and any other code is a
            // NUL-terminated string.
            if ((code >= 10 && code <= 59) || (code >= 110 && code <= 149) || (code >= 210 && code <= 239) ||
                (code >= 460 && code <= 469) || (code >= 1010 && code <= 1059)) {
                // Round-trip format R with the invariant culture keeps every digit, so the value
                // parsed later equals the stored double.
                v = BitConverter.ToDouble(b, i).ToString("R", CultureInfo.InvariantCulture); i += 8;
            } else if ((code >= 60 && code <= 79) || (code >= 170 && code <= 179) || (code >= 270 && code <= 289) ||
                       (code >= 370 && code <= 389) || (code >= 400 && code <= 409) || (code >= 1060 && code <= 1070)) {
                v = BitConverter.ToInt16(b, i).ToString(); i += 2;
            } else if ((code >= 90 && code <= 99) || (code >= 420 && code <= 429) ||
                       (code >= 440 && code <= 459) || code == 1071) {
                v = BitConverter.ToInt32(b, i).ToString(); i += 4;
            } else if (code >= 160 && code <= 169) {
                v = BitConverter.ToInt64(b, i).ToString(); i += 8;
            } else if (code >= 290 && code <= 299) { v = b[i].ToString(); i += 1; }
            else if ((code >= 310 && code <= 319) || code == 1004) {
                // Binary chunks carry a one-byte length, so each holds at most 255 bytes. They are
                // written as hex digits with no separators; for example, bytes 0x0A 0xFF become
                // 0AFF.
                int n = b[i++]; v = BitConverter.ToString(b, i, n).Replace("-", ""); i += n;
            } else {
                // A string ends at the next NUL or at the end of the buffer, and i moves past the
                // terminator.
                int end = i; while (end < b.Length && b[end] != 0) end++;
                v = ansi.GetString(b, i, end - i); i = end + 1;
            }
            pairs.Add(new GP(code, v));
            // Reading stops at the EOF marker, so bytes after it are never read.
            if (code == 0 && v == "EOF") break;
        }
        return pairs;
    }

    /// <summary>
    /// This extension lets Chunk parse a double at a known index of its pair list.
    /// </summary>
    static double ParseDouble(this List<GP> l, int i) { return G.ParseD(l[i].V); }

    // ---------------- structural parsing ----------------
    class Chunk {
        /// <summary>
        /// Holds one record: G[0] is the code-0 pair naming the type, followed by all pairs up to
        /// the next code 0. Lookups start at index 1 and return the first match, so later repeats
        /// of a code are reached only through All or by scanning G.
        /// </summary>
        public List<GP> G;
        public string Type { get { return G[0].V; } }
        public string S(int code, string def = null) {
            for (int i = 1; i < G.Count; i++) if (G[i].C == code) return G[i].V;
            return def;
        }
        public double D(int code, double def = 0) {
            for (int i = 1; i < G.Count; i++) if (G[i].C == code) return ParseDouble(G, i);
            return def;
        }
        public int I(int code, int def = 0) {
            // CadView.G is spelled out because the field G hides the class G inside Chunk.
            for (int i = 1; i < G.Count; i++) if (G[i].C == code) return CadView.G.ParseI(G[i].V);
            return def;
        }
        public bool Has(int code) {
            for (int i = 1; i < G.Count; i++) if (G[i].C == code) return true;
            return false;
        }
        /// <summary>
        /// Reads a point from the code and the codes 10 and 20 above it; for example, P(10) takes X
        /// from 10, Y from 20 and Z from 30. Only the X code decides whether the point exists, and
        /// a missing Y or Z reads as 0.
        /// </summary>
        public Pt P(int code, Pt def = default(Pt)) { return Has(code) ? new Pt(D(code), D(code + 10), D(code + 20)) : def; }
        /// <summary>
        /// Yields every value with the code in file order, for repeated groups such as frozen-layer
        /// handles or pattern dashes.
        /// </summary>
        public IEnumerable<string> All(int code) {
            for (int i = 1; i < G.Count; i++) if (G[i].C == code) yield return G[i].V;
        }
    }

    /// <summary>
    /// Cuts pairs from i into Chunks, each starting at a code-0 pair. It stops without consuming a
    /// code-0 pair equal to endMarker, ENDSEC or EOF, leaving i on it for the caller. Stray
    /// non-zero pairs before the first chunk are skipped.
    /// </summary>
    static List<Chunk> Chunks(List<GP> p, ref int i, string endMarker) {
        var res = new List<Chunk>();
        while (i < p.Count) {
            if (p[i].C == 0 && (p[i].V == endMarker || p[i].V == "ENDSEC" || p[i].V == "EOF")) return res;
            if (p[i].C != 0) { i++; continue; }
            var ch = new Chunk { G = new List<GP> { p[i] } };
            i++;
            while (i < p.Count && p[i].C != 0) { ch.G.Add(p[i]); i++; }
            res.Add(ch);
        }
        return res;
    }

    /// <summary>
    /// Makes a single forward pass in which each section reader advances the shared index i. Block
    /// and model-space chunks are only collected during the pass; they become entities after it,
    /// once layout names have been resolved.
    /// </summary>
    public static CadDoc Parse(List<GP> p) {
        var d = new CadDoc();
        // Maps block-record handle to block name. It is filled from TABLES and used to resolve
        // layout owners.
        var brHandles = new Dictionary<string, string>();
        // Maps layer handle to layer name. It is used at the end to translate viewport
        // frozen-layer handles.
        var layerHandles = new Dictionary<string, string>();
        // Maps block name to (layout name, tab order), ignoring case. It is filled only through
        // ResolveLayouts.
        var layoutNames = new Dictionary<string, KeyValuePair<string, int>>(StringComparer.OrdinalIgnoreCase);
        List<Chunk> modelChunks = null;
        var blockChunks = new List<KeyValuePair<Chunk, List<Chunk>>>();

        int i = 0;
        while (i < p.Count) {
            // A SECTION pair must be followed by a pair whose value names the section; i then
            // skips both.
            if (p[i].C == 0 && p[i].V == "SECTION" && i + 1 < p.Count) {
                string sec = p[i + 1].V; i += 2;
                switch (sec) {
                    case "HEADER": ReadHeader(d, p, ref i); break;
                    case "TABLES": ReadTables(d, p, ref i, brHandles, layerHandles); break;
                    case "BLOCKS":
                        // Walks the BLOCKS section one BLOCK at a time and skips any pairs between
                        // blocks.
                        while (i < p.Count && !(p[i].C == 0 && (p[i].V == "ENDSEC" || p[i].V == "EOF"))) {
                            if (p[i].C == 0 && p[i].V == "BLOCK") {
                                var head = new Chunk { G = new List<GP> { p[i] } }; i++;
                                // The block header is every non-zero pair after BLOCK: name, base
                                // point, flags, handle and layer.
                                while (i < p.Count && p[i].C != 0) { head.G.Add(p[i]); i++; }
                                var ents = Chunks(p, ref i, "ENDBLK");
                                blockChunks.Add(new KeyValuePair<Chunk, List<Chunk>>(head, ents));
                                // After Chunks stops on ENDBLK, that marker and its own pairs are
                                // skipped so they do not start a chunk.
                                if (i < p.Count && p[i].V == "ENDBLK") { i++; while (i < p.Count && p[i].C != 0) i++; }
                            } else i++;
                        }
                        break;
                    case "ENTITIES": modelChunks = Chunks(p, ref i, "ENDSEC"); break;
                    case "OBJECTS": ReadObjects(d, p, ref i, layoutNames); break;
                    default:
                        while (i < p.Count && !(p[i].C == 0 && p[i].V == "ENDSEC")) i++;
                        break;
                }
            } else i++;
        }
        // This runs after all sections because layout owners in OBJECTS are block-record handles
        // from TABLES. It writes the resolved names into layoutNames.
        ResolveLayouts(brHandles);

        var defs = new List<Block>();
        foreach (var kv in blockChunks) {
            var h = kv.Key;
            // The name falls back from code 2 to code 3 to empty, and the layer defaults to 0.
            var blk = new Block {
                Name = h.S(2, h.S(3, "")),
                Base = h.P(10),
                Flags = h.I(70),
                Handle = h.S(5, ""),
                Layer = h.S(8, "0")
            };
            blk.Entities = BuildEntities(d, kv.Value, null);
            // Every block whose name starts with *Paper_Space is a layout candidate. Every block
            // not starting with *Model_Space is kept by name, and a later block with the same name
            // replaces an earlier one.
            if (blk.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase)) defs.Add(blk);
            if (!blk.Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase)) d.Blocks[blk.Name] = blk;
        }

        Layout paperLayout = null;
        if (modelChunks != null) {
            // Entities marked paper space by group 67 are split from model-space ones.
            var ents = BuildEntities(d, modelChunks, delegate(Entity e) { });
            foreach (Entity e in ents) {
                // Entities not marked paper space go into the document's first layout.
                if (e.Owner == "PAPER") {
                    // Paper-space entities from ENTITIES share one layout with a default name.
                    // That name is replaced below by the *Paper_Space layout name if one was
                    // resolved.
                    if (paperLayout == null) paperLayout = new Layout { Name = "Лист1", Paper = true };
                    paperLayout.Entities.Add(e);
                } else d.Layouts[0].Entities.Add(e);
            }
        }
        // Collects pairs of tab order and layout, sorted before being appended after the existing
        // layouts.
        var tmpLayouts = new List<KeyValuePair<int, Layout>>();
        if (paperLayout != null) {
            KeyValuePair<string, int> n;
            // Without a layout record for *Paper_Space, this layout takes order 1.
            if (layoutNames.TryGetValue("*Paper_Space", out n)) {
                paperLayout.Name = n.Key;
                tmpLayouts.Add(new KeyValuePair<int, Layout>(n.Value, paperLayout));
            } else tmpLayouts.Add(new KeyValuePair<int, Layout>(1, paperLayout));
        }
        // Counter for the default names and orders of further paper blocks.
        int extra = 2;
        foreach (Block b in defs) {
            // Empty paper blocks make no layout.
            if (b.Entities.Count == 0) continue;
            // The plain *Paper_Space block is skipped when ENTITIES already supplied that layout,
            // so its contents are not listed twice.
            if (b.Name.Equals("*Paper_Space", StringComparison.OrdinalIgnoreCase) && paperLayout != null) continue;
            var lay = new Layout { Name = "Лист" + extra, Paper = true, Entities = b.Entities };
            // Example: the first extra block gets the default name with suffix 2 and order 102,
            // unless a layout record supplies its name and order.
            int order = 100 + extra;
            KeyValuePair<string, int> nm;
            if (layoutNames.TryGetValue(b.Name, out nm)) { lay.Name = nm.Key; order = nm.Value; }
            tmpLayouts.Add(new KeyValuePair<int, Layout>(order, lay));
            extra++;
        }
        // OrderBy is stable, so layouts with equal order keep the order in which they were added.
        foreach (KeyValuePair<int, Layout> kv in tmpLayouts.OrderBy(x => x.Key)) d.Layouts.Add(kv.Value);

        // viewport frozen layer handles -> names
        foreach (var ent in d.AllEntities().OfType<ViewportE>()) {
            // The list holds handles read from group 331. It is copied before clearing so it can
            // be refilled with layer names, and handles with no matching layer are dropped.
            var names = ent.FrozenLayers.ToList();
            ent.FrozenLayers.Clear();
            foreach (string n in names) {
                string hid;
                if (layerHandles.TryGetValue(n, out hid)) ent.FrozenLayers.Add(hid);
            }
        }
        // Called last, once all blocks and layouts are in place.
        d.Prepare();
        return d;
    }

    /// <summary>
    /// Each code-9 pair names a variable, and every following pair until the next code 9 is its
    /// value. For a variable with several values, each assignment overwrites the last. i is left on
    /// ENDSEC.
    /// </summary>
    static void ReadHeader(CadDoc d, List<GP> p, ref int i) {
        string nvar = null;
        while (i < p.Count && !(p[i].C == 0 && p[i].V == "ENDSEC")) {
            GP g = p[i];
            if (g.C == 9) nvar = g.V;
            else if (nvar != null) {
                switch (nvar) {
                    case "$ACADVER": d.Version = g.V; break;
                    // Zero or negative line-type and dimension scales become 1.
                    case "$LTSCALE": d.LtScale = G.ParseD(g.V); if (d.LtScale <= 0) d.LtScale = 1; break;
                    case "$DIMSCALE": d.DimScale = G.ParseD(g.V); if (d.DimScale <= 0) d.DimScale = 1; break;
                    case "$DIMASZ": d.DimAsz = G.ParseD(g.V); break;
                    case "$PDMODE": d.PdMode = G.ParseI(g.V); break;
                    case "$PDSIZE": d.PdSize = G.ParseD(g.V); break;
                    case "$INSUNITS": d.InsUnits = G.ParseI(g.V); break;
                }
            }
            i++;
        }
    }

    /// <summary>
    /// Treats the whole TABLES section as one run of chunks. TABLE and ENDTAB markers and unlisted
    /// record types fall through the switch and are ignored.
    /// </summary>
    static void ReadTables(CadDoc d, List<GP> p, ref int i, Dictionary<string, string> brHandles, Dictionary<string, string> layerHandles) {
        var chunks = Chunks(p, ref i, "ENDSEC");
        foreach (var c in chunks) {
            switch (c.Type) {
                case "LAYER": {
                    string name = c.S(2);
                    if (name == null) break;
                    // The color defaults to 7. A negative color marks the layer off and its
                    // absolute value is the color; for example, -3 gives Color 3 with Off true.
                    int color = c.I(62, 7);
                    // Absent optional groups give TrueColor -1, line type CONTINUOUS, lineweight
                    // -3 and plotting on.
                    var n = new Layer {
                        Name = name,
                        Color = Math.Abs(color),
                        Off = color < 0,
                        TrueColor = c.Has(420) ? c.I(420) : -1,
                        LineType = c.S(6, "CONTINUOUS"),
                        LineWeight = c.I(370, -3),
                        Plot = c.I(290, 1) != 0
                    };
                    int f = c.I(70);
                    // Flag bit 1 marks a frozen layer and bit 4 a locked one.
                    n.Frozen = (f & 1) != 0;
                    n.Locked = (f & 4) != 0;
                    // A later layer with the same name replaces the earlier one.
                    d.Layers[name] = n;
                    string lhandle = c.S(5);
                    if (lhandle != null) layerHandles[lhandle] = name;
                    break;
                }
                case "LTYPE": {
                    string name = c.S(2); if (name == null) break;
                    // The pattern is every code-49 value, in order.
                    d.LineTypes[name] = new LineTypeDef {
                        Name = name,
                        Desc = c.S(3, ""),
                        Pattern = c.All(49).Select(G.ParseD).ToArray()
                    };
                    break;
                }
                case "STYLE": {
                    // Styles with a missing or empty name are skipped.
                    string name = c.S(2); if (string.IsNullOrEmpty(name)) break;
                    var n = new TextStyle {
                        Name = name,
                        FontFile = c.S(3, ""),
                        BigFont = c.S(4, ""),
                        WidthFactor = c.D(41, 1.0),
                        Oblique = c.D(50, 0),
                        FixedHeight = c.D(40, 0)
                    };
                    // ACAD XDATA: font file name (1000) and style flags (1071)
                    bool acad = false;
                    // Scans the extended data in order. Each 1001 group switches whether the
                    // following groups belong to ACAD, so 1000 and 1071 groups of other
                    // applications are ignored.
                    for (int k = 1; k < c.G.Count; k++) {
                        if (c.G[k].C == 1001) acad = c.G[k].V == "ACAD";
                        else if (acad && c.G[k].C == 1000 && !string.IsNullOrEmpty(c.G[k].V))
                            n.FontFile = c.G[k].V;
                        else if (acad && c.G[k].C == 1071) {
                            int flags = G.ParseI(c.G[k].V);
                            // Bits 0x02000000 and 0x01000000 of the flag word set bold and italic.
                            n.Bold = (flags & 0x02000000) != 0;
                            n.Italic = (flags & 0x01000000) != 0;
                        }
                    }
                    d.Styles[name] = n;
                    break;
                }
                case "BLOCK_RECORD": {
                    string h = c.S(5), nm = c.S(2);
                    // These handles let layout owner handles be mapped to block names.
                    if (h != null && nm != null) brHandles[h] = nm;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Records image definition paths by handle. Each LAYOUT's owner handle is queued with its name
    /// (code 1) and tab order (code 71, default 0), and the last code-330 group is taken as the
    /// owner.
    /// </summary>
    static void ReadObjects(CadDoc d, List<GP> p, ref int i, Dictionary<string, KeyValuePair<string, int>> layoutNames) {
        var chunks = Chunks(p, ref i, "ENDSEC");
        foreach (var c in chunks) {
            if (c.Type == "IMAGEDEF") {
                string h = c.S(5), path = c.S(1);
                if (h != null && path != null) d.ImageDefs[h] = path;
            }
            if (c.Type == "LAYOUT") {
                string nm = c.S(1); int order = c.I(71, 0);
                string owner = c.All(330).LastOrDefault();
                // ownerHandle -> (name, tabOrder)
                if (nm != null && owner != null) layoutTmp.Add(new KeyValuePair<string, KeyValuePair<string, int>>(owner, new KeyValuePair<string, int>(nm, order)));
            }
        }
        // owner handles are resolved against block records in ResolveLayouts
        pendingLayouts = layoutNames;
    }
    /// <summary>
    /// Per-thread scratch, so loads on separate threads do not share layout data. The list is
    /// created lazily through layoutTmp because an initializer on a thread-static field would run
    /// for only one thread.
    /// </summary>
    [ThreadStatic] static List<KeyValuePair<string, KeyValuePair<string, int>>> layoutTmpField;
    /// <summary>
    /// Refers to the layoutNames dictionary of the Parse in progress between ReadObjects and
    /// ResolveLayouts, and is null otherwise.
    /// </summary>
    [ThreadStatic] static Dictionary<string, KeyValuePair<string, int>> pendingLayouts;
    static List<KeyValuePair<string, KeyValuePair<string, int>>> layoutTmp {
        get { return layoutTmpField ?? (layoutTmpField = new List<KeyValuePair<string, KeyValuePair<string, int>>>()); }
    }
    /// <summary>
    /// Translates each queued owner handle to a block name and stores the layout under it, skipping
    /// the model layout and owners with no block record. Without an OBJECTS section pendingLayouts
    /// is null and the queue is just emptied. Both fields are reset, so a second call changes
    /// nothing.
    /// </summary>
    static void ResolveLayouts(Dictionary<string, string> brHandles) {
        if (pendingLayouts == null) { layoutTmp.Clear(); return; }
        foreach (var kv in layoutTmp) {
            string blk;
            // Example: a layout whose owner handle maps to *Paper_Space1 is stored as
            // layoutNames[*Paper_Space1] = (its name, its order).
            if (brHandles.TryGetValue(kv.Key, out blk) && !blk.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase))
                pendingLayouts[blk] = kv.Value;
        }
        layoutTmp.Clear(); pendingLayouts = null;
    }

    /// <summary>
    /// Turns chunks into entities in order. A POLYLINE or INSERT consumes the VERTEX or ATTRIB
    /// chunks after it, plus one closing SEQEND, by advancing k; such chunks met alone are skipped.
    /// A chunk whose building throws is dropped and reported like a type Make does not know.
    /// </summary>
    static List<Entity> BuildEntities(CadDoc d, List<Chunk> chunks, Action<Entity> content) {
        var list = new List<Entity>();
        for (int k = 0; k < chunks.Count; k++) {
            Chunk c = chunks[k];
            Entity e = null;
            try {
                if (c.Type == "POLYLINE") {
                    var verts = new List<Chunk>();
                    while (k + 1 < chunks.Count && chunks[k + 1].Type == "VERTEX") { verts.Add(chunks[k + 1]); k++; }
                    if (k + 1 < chunks.Count && chunks[k + 1].Type == "SEQEND") k++;
                    e = Polyline(c, verts);
                } else if (c.Type == "INSERT") {
                    var ins = (InsertE)Make(d, c);
                    while (k + 1 < chunks.Count && chunks[k + 1].Type == "ATTRIB") {
                        var a = Make(d, chunks[k + 1]) as AttribE;
                        // Attributes get the common properties and normalization here, since only
                        // the INSERT itself passes through the step below.
                        if (a != null) { Common(a, chunks[k + 1]); a.NormalizeOcs(); ins.Attribs.Add(a); }
                        k++;
                    }
                    if (k + 1 < chunks.Count && chunks[k + 1].Type == "SEQEND") k++;
                    e = ins;
                } else if (c.Type == "VERTEX" || c.Type == "SEQEND" || c.Type == "ATTRIB") {
                    continue;
                } else e = Make(d, c);
            } catch { e = null; }

            if (e != null) {
                Common(e, c);
                e.NormalizeOcs();
                list.Add(e);
            } else {
                string t = c.Type;
                // Null results other than SEQEND and ENDBLK are recorded by type name, including
                // types whose building threw.
                if (t != "SEQEND" && t != "ENDBLK") d.NoteUnsupported(t);
            }
        }
        return list;
    }

    /// <summary>
    /// Applies shared properties, with defaults when absent: empty handle, layer 0, line type
    /// BYLAYER, color 256, lineweight -1 and line-type scale 1.
    /// </summary>
    static void Common(Entity e, Chunk c) {
        e.Handle = c.S(5, "");
        e.Layer = c.S(8, "0");
        e.LineType = c.S(6, "BYLAYER");
        e.Color = c.I(62, 256);
        // Only the low 24 bits of the true color are kept.
        if (c.Has(420)) e.TrueColor = c.I(420) & 0xFFFFFF;
        e.LineWeight = c.I(370, -1);
        e.LtScale = c.D(48, 1);
        e.Invisible = c.I(60) == 1;
        // Group 67 equal to 1 marks paper space, which Parse uses to split ENTITIES.
        if (c.I(67) == 1) e.Owner = "PAPER";
        // The extrusion is set only if its X or Z group exists, and a missing Z then defaults to
        // 1.
        if (c.Has(210) || c.Has(230)) e.Extrusion = new Pt(c.D(210), c.D(220), c.D(230, 1));
    }

    /// <summary>
    /// Chooses the form from the header flags: bit 64 gives a polyface mesh, bit 16 a polygon mesh,
    /// and otherwise a 2D or 3D polyline stored as LwPolyE.
    /// </summary>
    static Entity Polyline(Chunk c, List<Chunk> verts) {
        int flags = c.I(70);
        if ((flags & 64) != 0) {
            var m = new MeshE();
            foreach (Chunk v in verts) {
                int f = v.I(70);
                // Vertices with bit 64 set or bit 128 clear are positions. Vertices with only bit
                // 128 are face records whose groups 71 to 74 are vertex indices.
                if ((f & 64) != 0 || (f & 128) == 0)
                    m.Pts.Add(v.P(10));
                else if ((f & 128) != 0) {
                    m.Faces.Add(new[] { v.I(71), v.I(72), v.I(73), v.I(74) });
                }
            }
            return m;
        }
        if ((flags & 16) != 0) {
            // m and n are the mesh counts from groups 71 and 72, and the vertices are taken as
            // rows of n.
            int m = c.I(71), n = c.I(72);
            var mesh = new MeshE();
            foreach (Chunk v in verts) mesh.Pts.Add(v.P(10));
            // Faces are built only when both counts are positive and enough vertices exist.
            // Otherwise the mesh keeps its points with no faces.
            if (m * n <= mesh.Pts.Count && m > 0 && n > 0) {
                // Bit 1 closes the m direction and bit 32 the n direction, adding the wrap-around
                // row or column.
                bool cm = (flags & 1) != 0, cn = (flags & 32) != 0;
                for (int a = 0; a < (cm ? m : m - 1); a++)
                    for (int b = 0; b < (cn ? n : n - 1); b++) {
                        int ai = (a + 1) % m, bi = (b + 1) % n;
                        // Indices are 1-based. Example with m = 2 and n = 3, both open: the faces
                        // are [1, 4, 5, 2] and [2, 5, 6, 3].
                        mesh.Faces.Add(new[] { a * n + b + 1, ai * n + b + 1, ai * n + bi + 1, a * n + bi + 1 });
                    }
            }
            return mesh;
        }
        // Bit 1 closes the polyline and bit 8 marks it 3D. Group 30 of the header is the
        // elevation.
        var pl = new LwPolyE {
            Closed = (flags & 1) != 0,
            Is3D = (flags & 8) != 0,
            ConstWidth = c.D(40),
            Elevation = c.D(30)
        };
        foreach (Chunk v in verts) {
            int f = v.I(70);
            if ((f & 16) != 0) continue; // spline-frame control point
            Pt pv = v.P(10);
            // 2D polylines place every vertex at the header elevation, whatever Z the vertex
            // itself carries.
            if (!pl.Is3D) pv.Z = pl.Elevation;
            pl.V.Add(new Vertex { P = pv, Bulge = v.D(42), W0 = v.D(40), W1 = v.D(41) });
        }
        return pl;
    }

    /// <summary>
    /// Maps one chunk to an entity by its type name and returns null for any other type. Common
    /// properties are left to Common.
    /// </summary>
    static Entity Make(CadDoc d, Chunk c) {
        switch (c.Type) {
            case "LINE": return new LineE { P1 = c.P(10), P2 = c.P(11) };
            case "POINT": return new PointE { P = c.P(10) };
            case "CIRCLE": return new CircleE { C = c.P(10), Rad = c.D(40) };
            case "ARC": return new ArcE { C = c.P(10), Rad = c.D(40), A0 = c.D(50), A1 = c.D(51) };
            // When absent, the ratio defaults to 1 and the parameters to a full turn, from 0 to
            // 2π.
            case "ELLIPSE": return new EllipseE {
                C = c.P(10), Major = c.P(11), Ratio = c.D(40, 1), P0 = c.D(41), P1 = c.D(42, Math.PI * 2)
            };
            // Vertex groups repeat, so pairs are read in order rather than with first-match
            // lookups.
            case "LWPOLYLINE": {
                var l = new LwPolyE {
                    Closed = (c.I(70) & 1) != 0,
                    ConstWidth = c.D(43),
                    Elevation = c.D(38)
                };
                // Each code 10 starts a new vertex, and codes 20, 40, 41 and 42 go to the latest
                // one; any of these before the first code 10 are ignored. Z is the elevation from
                // group 38.
                Vertex cur = null;
                foreach (GP g in c.G.Skip(1)) {
                    switch (g.C) {
                        case 10:
                            cur = new Vertex { P = new Pt(G.ParseD(g.V), 0, l.Elevation) };
                            l.V.Add(cur);
                            break;
                        case 20: if (cur != null) cur.P = new Pt(cur.P.X, G.ParseD(g.V), l.Elevation); break;
                        case 40: if (cur != null) cur.W0 = G.ParseD(g.V); break;
                        case 41: if (cur != null) cur.W1 = G.ParseD(g.V); break;
                        case 42: if (cur != null) cur.Bulge = G.ParseD(g.V); break;
                    }
                }
                return l;
            }
            case "SPLINE": {
                // The degree defaults to 3, and flag bit 1 marks the spline closed.
                var s = new SplineE { Degree = c.I(71, 3), Closed = (c.I(70) & 1) != 0 };
                double cx = 0, cy = 0; int cs = 0; // xyz assembly
                double fx = 0, fy = 0; int fs = 0;
                foreach (GP g in c.G.Skip(1)) {
                    switch (g.C) {
                        // cs counts the coordinates gathered for the pending point: 1 after X, 2
                        // after Y. A Z completes the point, while a new X or the end of the groups
                        // flushes a pending XY point with Z 0.
                        case 10: if (cs == 2) s.Ctrl.Add(new Pt(cx, cy, 0)); cx = G.ParseD(g.V); cs = 1; break;
                        case 20: cy = G.ParseD(g.V); cs = 2; break;
                        case 30: if (cs == 2) { s.Ctrl.Add(new Pt(cx, cy, G.ParseD(g.V))); cs = 0; } break;
                        case 40: s.Knots.Add(G.ParseD(g.V)); break;
                        case 41: s.Weights.Add(G.ParseD(g.V)); break;
                        // Fit points in groups 11, 21 and 31 use the same scheme with fs.
                        case 11: if (fs == 2) s.Fit.Add(new Pt(fx, fy, 0)); fx = G.ParseD(g.V); fs = 1; break;
                        case 21: fy = G.ParseD(g.V); fs = 2; break;
                        case 31: if (fs == 2) { s.Fit.Add(new Pt(fx, fy, G.ParseD(g.V))); fs = 0; } break;
                    }
                }
                // Flushes a last control or fit point that had no Z group.
                if (cs == 2) s.Ctrl.Add(new Pt(cx, cy, 0));
                if (fs == 2) s.Fit.Add(new Pt(fx, fy, 0));
                return s;
            }
            // TEXT reads vertical alignment from group 73, while ATTRIB and ATTDEF below use 74.
            case "TEXT": return new TextE {
                Value = c.S(1, ""), Pos = c.P(10), Align = c.P(11),
                Height = c.D(40), Rotation = c.D(50), WidthFactor = c.D(41, 1),
                Oblique = c.D(51), Style = c.S(7, "STANDARD"), Gen = c.I(71),
                HAlign = c.I(72), VAlign = c.I(73)
            };
            case "ATTRIB": return new AttribE {
                Value = c.S(1, ""), Tag = c.S(2, ""), Flags = c.I(70), Pos = c.P(10), Align = c.P(11),
                Height = c.D(40), Rotation = c.D(50), WidthFactor = c.D(41, 1),
                Oblique = c.D(51), Style = c.S(7, "STANDARD"), Gen = c.I(71),
                HAlign = c.I(72), VAlign = c.I(74)
            };
            case "ATTDEF": return new AttDefE {
                Value = c.S(1, ""), Tag = c.S(2, ""), Prompt = c.S(3, ""), Flags = c.I(70),
                Pos = c.P(10), Align = c.P(11), Height = c.D(40), Rotation = c.D(50),
                WidthFactor = c.D(41, 1), Oblique = c.D(51), Style = c.S(7, "STANDARD"),
                Gen = c.I(71), HAlign = c.I(72), VAlign = c.I(74)
            };
            case "MTEXT": {
                var sb = new StringBuilder();
                foreach (GP g in c.G) if (g.C == 3) sb.Append(g.V); // preceding chunks
                // The code-1 piece goes after all code-3 pieces, which are appended in file order.
                sb.Append(c.S(1, ""));
                // The height defaults to 2.5, the attachment to 1 and the line spacing to 1.
                return new MTextE {
                    Value = sb.ToString(), Pos = c.P(10), Height = c.D(40, 2.5), BoxWidth = c.D(41),
                    Attach = c.I(71, 1), Rotation = c.D(50), XDir = c.P(11), Spacing = c.D(44, 1.0),
                    Style = c.S(7, "STANDARD")
                };
            }
            // Column and row counts below 1 are raised to 1, so a single insert counts as a 1 by 1
            // array.
            case "INSERT": return new InsertE {
                Name = c.S(2, ""), Pos = c.P(10),
                Sx = c.D(41, 1), Sy = c.D(42, 1), Sz = c.D(43, 1), Rotation = c.D(50),
                Cols = Math.Max(1, c.I(70, 1)), Rows = Math.Max(1, c.I(71, 1)), ColSp = c.D(44), RowSp = c.D(45)
            };
            // The rotation is the angle of the direction vector (11, 21) in degrees; for example,
            // (0, 1) gives 90. Without group 11 it is 0.
            case "ACAD_TABLE": return new InsertE {
                // table entities reference their generated-graphics block via code 2
                Name = c.S(2, ""), Pos = c.P(10),
                Rotation = c.Has(11) ? Math.Atan2(c.D(21), c.D(11)) * 180.0 / Math.PI : 0
            };
            case "DIMENSION":
            case "ARC_DIMENSION":
            case "LARGE_RADIAL_DIMENSION":
                // All three dimension types share one shape, and group 2 names their block.
                return new DimensionE {
                    Block = c.S(2, ""), Def = c.P(10),
                    Mid = c.P(11), P13 = c.P(13), P14 = c.P(14),
                    Text = c.S(1, ""), Measurement = c.D(42), DimType = c.I(70)
                };
            case "HATCH": return Hatch(c);
            // Without a fourth corner the third is repeated, giving a triangle.
            case "SOLID": return new SolidE { P = new[] { c.P(10), c.P(11), c.P(12), c.Has(13) ? c.P(13) : c.P(12) } };
            // TRACE always reads four corners.
            case "TRACE": return new SolidE { P = new[] { c.P(10), c.P(11), c.P(12), c.P(13) }, IsTrace = true };
            case "3DFACE": return new Face3DE {
                P = new[] { c.P(10), c.P(11), c.P(12), c.Has(13) ? c.P(13) : c.P(12) },
                Hidden = c.I(70)
            };
            case "LEADER": {
                // 71 = arrowhead flag; (nonzero = show arrow)
                var l = new LeaderE { Arrow = c.I(71, 1) != 0 };
                // Vertices come as repeated 10/20 pairs. A 20 without a preceding 10 is ignored,
                // and Z is always 0.
                double lx = 0; bool haveX = false;
                foreach (GP g in c.G.Skip(1)) {
                    if (g.C == 10) { lx = G.ParseD(g.V); haveX = true; }
                    else if (g.C == 20 && haveX) { l.Pts.Add(new Pt(lx, G.ParseD(g.V), 0)); haveX = false; }
                }
                return l;
            }
            case "RAY": return new RayE { Base = c.P(10), Dir = c.P(11) };
            case "XLINE": return new RayE { Base = c.P(10), Dir = c.P(11), IsXLine = true };
            case "IMAGE": return new ImageE {
                Pos = c.P(10), U = c.P(11), V = c.P(12), Size = c.P(13),
                DefHandle = c.S(340)
            };
            case "WIPEOUT": {
                // 14 = clip boundary vertices (absent → full-raster AABB)
                var e = new HatchE { IsWipeout = true, Solid = true, Pattern = "WIPEOUT" };
                Pt pos = c.P(10), u = c.P(11), vd = c.P(12), size = c.P(13);
                var xs = new List<Pt>();
                double wx = 0; bool hx = false;
                foreach (GP g in c.G.Skip(1)) {
                    if (g.C == 14) { wx = G.ParseD(g.V); hx = true; }
                    else if (g.C == 24 && hx) { xs.Add(new Pt(wx, G.ParseD(g.V), 0)); hx = false; }
                }
                var ring = new List<Pt>();
                if (xs.Count == 2) {
                    // Rectangle: expand opposite corners into 4 axis-aligned corners.
                    var a2 = xs[0]; var b2 = xs[1];
                    xs = new List<Pt> { a2, new Pt(b2.X, a2.Y, 0), b2, new Pt(a2.X, b2.Y, 0) };
                }
                // Clip points are in a frame centered on the image with Y pointing down, scaled by
                // size with at least 1 per axis. Example with size (100, 50): (-0.5, 0.5) maps to
                // pos, and (0.5, -0.5) maps to pos + u*100 + vd*50.
                foreach (Pt p in xs)
                    ring.Add(pos + u * ((p.X + 0.5) * Math.Max(1.0, size.X)) + vd * ((0.5 - p.Y) * Math.Max(1.0, size.Y)));
                // With fewer than three mapped points, the ring becomes the rectangle spanned by
                // u*size.X and vd*size.Y from pos.
                if (ring.Count < 3)
                    ring = new List<Pt> { pos, pos + u * size.X, pos + u * size.X + vd * size.Y, pos + vd * size.Y };
                e.Rings.Add(ring);
                return e;
            }
            case "VIEWPORT": {
                // Off is true only when group 68 is present and equal to 0. Frozen layers are kept
                // as handles here and turned into names at the end of Parse.
                var v = new ViewportE {
                    Center = c.P(10), W = c.D(40), H = c.D(41),
                    ViewCenter = c.P(12), ViewHeight = c.D(45), Twist = c.D(51),
                    Id = c.I(69), Off = c.Has(68) && c.I(68) == 0
                };
                foreach (string fh in c.All(331)) v.FrozenLayers.Add(fh);
                return v;
            }
            // MULTILEADER / MLEADER: draw the carried mtext content
            case "MULTILEADER":
            case "MLEADER": {
                string txt = c.S(304, null);
                // Without code-304 text the result is null, so the leader is reported as
                // unsupported.
                if (string.IsNullOrEmpty(txt)) return null;
                return new MTextE { Value = txt, Pos = c.P(12), Height = c.D(41, 2.5), Attach = 1 };
            }
        }
        return null;
    }

    /// <summary>
    /// Reads the hatch groups in file order with one cursor i shared by the Seek and Next helpers.
    /// Seek moves i to the next pair with a given code, or to n if none, and Next parses the value
    /// at i and steps past it. Boundary loops come first (count in 91), each flattened to a ring of
    /// points, then pattern settings and pattern lines.
    /// </summary>
    static Entity Hatch(Chunk c) {
        // Group 70 equal to 1 marks solid fill, and the pattern name SOLID also forces it at the
        // end.
        var h = new HatchE { Pattern = c.S(2, "SOLID"), Solid = c.I(70) == 1 };
        List<GP> g = c.G;
        int i = 1, n = g.Count;
        Func<int, int> Seek = delegate(int code) { while (i < n && g[i].C != code) i++; return i; };
        Func<double> Next = delegate() { return G.ParseD(g[i++].V); };
        // Without a 91 group the hatch has no rings.
        Seek(91); if (i >= n) return h;
        int nLoops = G.ParseI(g[i++].V);
        for (int L = 0; L < nLoops && i < n; L++) {
            Seek(92); if (i >= n) break;
            int flags = G.ParseI(g[i++].V);
            var ring = new List<Pt>();
            // Bit 2 of the loop flags marks a polyline loop; other loops are lists of typed edges.
            if ((flags & 2) != 0) {
                // 72 = has bulge
                bool wb = false;
                if (g[i].C == 72) { wb = G.ParseI(g[i++].V) != 0; }
                if (g[i].C == 73) G.ParseI(g[i++].V); // is-closed; hatch paths are inherently closed
                Seek(93); int m = G.ParseI(g[i++].V);
                var verts = new List<Vertex>();
                for (int v = 0; v < m && i < n; v++) {
                    var vx = new Vertex();
                    if (g[i].C == 10) vx.P = new Pt(Next(), 0, 0);
                    if (i < n && g[i].C == 20) vx.P = new Pt(vx.P.X, Next(), 0);
                    if (wb && i < n && g[i].C == 42) vx.Bulge = Next();
                    verts.Add(vx);
                }
                var tp = new LwPolyE { V = verts, Closed = true };
                // The bulged polyline is flattened by LwPolyE.Points with a tolerance tied to the
                // loop's size.
                ring = tp.Points(EdgeTol(verts.Select(v0 => v0.P)));
            } else {
                Seek(93); int nEdges = G.ParseI(g[i++].V);
                for (int E = 0; E < nEdges && i < n; E++) {
                    Seek(72); int et = G.ParseI(g[i++].V);
                    if (et == 1) { // line
                        // Line edges read start then end. The start is skipped when it lies within
                        // 1e-9 of the last point, so joined edges do not repeat corners.
                        var p0 = new Pt(Next(), Next(), 0); var p1 = new Pt(Next(), Next(), 0);
                        if (ring.Count == 0 || Pt.Dist(ring[ring.Count - 1], p0) > 1e-9) ring.Add(p0);
                        ring.Add(p1);
                    } else if (et == 2) { // circular arc
                        var cen = new Pt(Next(), Next(), 0);
                        double r = Next(), a0 = Next(), a1 = Next();
                        bool ccw = true; if (i < n && g[i].C == 73) ccw = G.ParseI(g[i++].V) != 0;
                        double a = a0 * Math.PI / 180, b = a1 * Math.PI / 180;
                        // Example, counter-clockwise from 350° to 10°: the sweep is 10 - 350 =
                        // -340, raised by a full turn to 20. Clockwise arcs negate both angles and
                        // step t downward.
                        if (!ccw) { a = -a; b = -b; }
                        double sweep = ccw ? b - a : a - b;
                        while (sweep <= 0) sweep += 2 * Math.PI;
                        // The sweep is capped at one full turn.
                        if (sweep > 2 * Math.PI + 1e-9) sweep = 2 * Math.PI;
                        // The segment count comes from G.Segments with a tolerance of 0.4% of the
                        // radius. s runs up to segs inclusive, so both ends are emitted.
                        int segs = G.Segments(r, sweep, r * 0.004);
                        for (int s = 0; s <= segs; s++) {
                            double t = a + (ccw ? 1 : -1) * sweep * s / segs;
                            ring.Add(new Pt(cen.X + r * Math.Cos(t), cen.Y + r * Math.Sin(t), 0));
                        }
                    } else if (et == 3) { // elliptic arc
                        var cen = new Pt(Next(), Next(), 0);
                        var mj = new Pt(Next(), Next(), 0);
                        double ratio = Next(), a0 = Next(), a1 = Next();
                        bool ccw = true; if (i < n && g[i].C == 73) ccw = G.ParseI(g[i++].V) != 0;
                        // The minor length is the major length times the ratio. rot is the major
                        // axis angle, used to turn each local point into place.
                        double mjL = mj.Len2D, mnL = mjL * ratio, rot = Math.Atan2(mj.Y, mj.X);
                        double a = a0 * Math.PI / 180, b = a1 * Math.PI / 180;
                        if (!ccw) { a = -a; b = -b; }
                        double sweep = ccw ? b - a : a - b;
                        while (sweep <= 0) sweep += 2 * Math.PI;
                        // Elliptic arcs use at least 16 segments.
                        int segs = Math.Max(16, G.Segments(mjL, sweep, mjL * 0.004));
                        for (int s = 0; s <= segs; s++) {
                            double t = a + (ccw ? 1 : -1) * sweep * s / segs;
                            double lx = mjL * Math.Cos(t), ly = mnL * Math.Sin(t);
                            ring.Add(new Pt(cen.X + lx * Math.Cos(rot) - ly * Math.Sin(rot), cen.Y + lx * Math.Sin(rot) + ly * Math.Cos(rot), 0));
                        }
                    } else if (et == 4) { // spline
                        // Spline edges give degree 94, optional rational 73 and periodic 74 flags,
                        // knot count 95 and control count 96. Then come the knots (40) and control
                        // points (10/20, each with an optional 42 weight).
                        Seek(94); int deg = G.ParseI(g[i++].V);
                        bool rat = false; if (g[i].C == 73) rat = G.ParseI(g[i++].V) != 0;
                        if (g[i].C == 74) i++;
                        Seek(95); int nk = G.ParseI(g[i++].V);
                        Seek(96); int nc = G.ParseI(g[i++].V);
                        var knots = new List<double>(); var cps = new List<Pt>(); var wts = new List<double>();
                        // Reading stops at the first pair of another code, so shorter lists than
                        // announced are accepted.
                        for (int k = 0; k < nk && i < n; k++) { if (g[i].C != 40) break; knots.Add(Next()); }
                        for (int k = 0; k < nc && i < n; k++) {
                            if (g[i].C != 10) break;
                            var cp = new Pt(Next(), Next(), 0);
                            cps.Add(cp);
                            if (i < n && g[i].C == 42) wts.Add(Next());
                        }
                        if (i < n && g[i].C == 97) { // fit data count
                            int nf = G.ParseI(g[i++].V);
                            // Fit points are read past and discarded; the curve uses control
                            // points only.
                            for (int f = 0; f < nf && i < n && g[i].C == 11; f++) { Next(); Next(); }
                        }
                        while (i < n && (g[i].C == 12 || g[i].C == 22 || g[i].C == 13 || g[i].C == 23)) i++; // endpoint deriv
                        // Weights are used only for rational splines. The sample count is 16 or 8
                        // per control point, whichever is larger.
                        var pts = G.Nurbs(cps, knots, rat ? wts : null, deg, Math.Max(16, cps.Count * 8));
                        ring.AddRange(pts);
                    }
                }
            }
            // Source boundary handles after a loop are skipped.
            if (i < n && g[i].C == 97) { // boundary object handles
                int nh = G.ParseI(g[i++].V);
                for (int v = 0; v < nh && i < n && g[i].C == 330; v++) i++;
            }
            // Rings with two points or fewer are dropped.
            if (ring.Count > 2) h.Rings.Add(ring);
        }
        // The remaining pairs give angle (52), scale (41), gradient (450) and pattern lines (78).
        // Unrecognised pairs are stepped over.
        while (i < n) {
            GP p = g[i];
            if (p.C == 52) h.Angle = G.ParseD(p.V);
            else if (p.C == 41) h.Scale = G.ParseD(p.V);
            else if (p.C == 450) h.Gradient = G.ParseI(p.V);
            else if (p.C == 78) {
                // Each pattern line reads angle 53, base 43/44, offset 45/46 and a dash count 79
                // followed by that many 49 values. Each part is optional, and a missing Y part
                // reads as 0.
                int nd = G.ParseI(p.V);
                i++;
                for (int k = 0; k < nd && i < n; k++) {
                    var pl = new PatLine();
                    if (g[i].C == 53) pl.Angle = Next();
                    if (i < n && g[i].C == 43) { double bx = Next(); double by = (i < n && g[i].C == 44) ? Next() : 0; pl.Base = new Pt(bx, by, 0); }
                    if (i < n && g[i].C == 45) { double ox = Next(); double oy = (i < n && g[i].C == 46) ? Next() : 0; pl.Offset = new Pt(ox, oy, 0); }
                    int ndash = 0;
                    if (i < n && g[i].C == 79) ndash = G.ParseI(g[i++].V);
                    var dl = new List<double>();
                    for (int j = 0; j < ndash && i < n && g[i].C == 49; j++) dl.Add(Next());
                    pl.Dash = dl.ToArray();
                    h.Lines.Add(pl);
                }
                // Next has already moved i past the line groups, so the loop continues without the
                // extra step.
                continue;
            }
            i++;
        }
        if (h.Pattern.Equals("SOLID", StringComparison.OrdinalIgnoreCase)) h.Solid = true;
        return h;
    }

    /// <summary>
    /// Returns 0.2% of the larger side of the points' bounding box plus 1e-9, or 0.01 when the box
    /// is not valid. Example: a 500 by 200 loop gives 1.000000001.
    /// </summary>
    static double EdgeTol(IEnumerable<Pt> pts) {
        BBox b = BBox.Empty;
        foreach (Pt p in pts) b.Add(p);
        return b.Valid ? Math.Max(b.Width, b.Height) * 0.002 + 1e-9 : 0.01;
    }

    /// <summary>
    /// Lets code outside this class run layout resolution with its own block-record map.
    /// </summary>
    internal static void FinishLayouts(Dictionary<string, string> brHandles) { ResolveLayouts(brHandles); }
}

}
