using System;
using System.IO;
using System.Linq;

namespace CadView
{
    /// <summary>Открытие файлов по расширению: DXF, PDF.</summary>
    public static class Importers
    {
        static readonly string[] exts = { ".dxf", ".pdf" };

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
                case ".dxf": return DxfReader.Load(path);
                case ".pdf":
                {
                    var d = PdfImport.Load(path);
                    d.FileName = path; d.Prepare();
                    return d;
                }
            }
            throw new NotSupportedException("Формат «" + ext + "» не поддерживается.");
        }
    }
}
