/*
 * Writes a PDF 1.4 file from pages that callers fill with content-stream text and JPEG images.
 * Save numbers the objects in a fixed order: 1 is the catalog, 2 is the page tree, then for each
 * page the page, its content stream and its images. It records each object's byte offset as it
 * goes and ends with the cross-reference table built from those offsets.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace CadView
{
    /// <summary>Запись PDF: страницы в мм, контентные потоки и JPEG-рисунки (DCTDecode) как XObject.</summary>
    public class PdfWriter
    {
        /// <summary>
        /// There are 72 points in an inch of 25.4 mm, so 72/25.4; an A4 width of 210 mm becomes
        /// about 595.28 pt.
        /// </summary>
        const double PT = 2.834645669291339; // пунктов в мм
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        public class Page
        {
            public double W, H;                                     // мм
            public readonly StringBuilder C = new StringBuilder();  // контентный поток
            /// <summary>
            /// Key is the name under which the page's resources list the image; ImgSizes holds the
            /// matching pixel size at the same index.
            /// </summary>
            public readonly List<KeyValuePair<string, byte[]>> Images = new List<KeyValuePair<string, byte[]>>();   // имя → JPEG
            public readonly List<Size> ImgSizes = new List<Size>();
        }

        public readonly List<Page> Pages = new List<Page>();

        public Page AddPage(double wMm, double hMm)
        {
            var p = new Page { W = wMm, H = hMm };
            Pages.Add(p);
            return p;
        }

        public void Save(string path)
        {
            // Code page 28591 is ISO-8859-1, which maps each char 0–255 to one byte, so string
            // lengths equal byte counts and offsets stay exact.
            var enc = Encoding.GetEncoding(28591);
            var offsets = new List<long>();
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                System.Action<string> w = s => { var b = enc.GetBytes(s); fs.Write(b, 0, b.Length); };
                System.Action<string, byte[]> obj = (dict, stream) =>
                {
                    // An object's number is its position in the offset list, starting at 1, so
                    // objects must be written in exactly the order that the references below
                    // assume.
                    offsets.Add(fs.Position);
                    w(offsets.Count + " 0 obj\n" + dict);
                    if (stream != null) { w("\nstream\n"); fs.Write(stream, 0, stream.Length); w("\nendstream"); }
                    w("\nendobj\n");
                };
                // The second line holds bytes above 127 so that readers treat the file as binary.
                w("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
                // 1 — каталог, 2 — дерево страниц; у страницы: сама страница, поток, рисунки
                var kids = new StringBuilder();
                int id = 3;
                // Page object numbers are worked out before writing, using the same step as the
                // loop below: a page with 2 images takes 3, 4, 5 and 6, and the next page starts
                // at 7.
                foreach (var p in Pages) { kids.Append(id).Append(" 0 R "); id += 2 + p.Images.Count; }
                obj("<< /Type /Catalog /Pages 2 0 R >>", null);
                obj("<< /Type /Pages /Kids [" + kids.ToString().Trim() + "] /Count " + Pages.Count + " >>", null);
                foreach (var p in Pages)
                {
                    int me = offsets.Count + 1;
                    var xo = new StringBuilder();
                    for (int i = 0; i < p.Images.Count; i++) xo.Append('/').Append(p.Images[i].Key).Append(' ').Append(me + 2 + i).Append(" 0 R ");
                    // MediaBox is in points; the content stream is at me+1 and the images at me+2
                    // onward.
                    obj(string.Format(inv, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.###} {1:0.###}] /Contents {2} 0 R /Resources << /XObject << {3}>> >> >>",
                        p.W * PT, p.H * PT, me + 1, xo), null);
                    byte[] content = enc.GetBytes(p.C.ToString());
                    obj("<< /Length " + content.Length + " >>", content);
                    for (int i = 0; i < p.Images.Count; i++)
                        obj("<< /Type /XObject /Subtype /Image /Width " + p.ImgSizes[i].Width + " /Height " + p.ImgSizes[i].Height +
                            " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + p.Images[i].Value.Length + " >>", p.Images[i].Value);
                }
                long xref = fs.Position;
                // Entry 0 is the free-list head, followed by one 20-byte line per object with a
                // 10-digit offset.
                var sb = new StringBuilder("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
                sb.Append("trailer\n<< /Size ").Append(offsets.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
                w(sb.ToString());
            }
        }
    }
}
