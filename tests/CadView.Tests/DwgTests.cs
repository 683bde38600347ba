/*
 * Exercises DWG opening through Importers.Open, with the environment variable pointing at the
 * converter script under stubs/ or at a missing path. Open sets the variable under a shared lock
 * and returns the exception instead of throwing, so each test can check both the document and the
 * error text.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CadView.Tests
{
    /// <summary>DWG через ODA File Converter: здесь — через заглушку из stubs/.</summary>
    public class DwgTests
    {
        /// <summary>
        /// The path climbs five levels from the test output folder to reach the repository's stubs
        /// folder.
        /// </summary>
        static readonly string stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/ODAFileConverter"));
        /// <summary>
        /// The environment variable is process-wide and tests may run in parallel, so setting it
        /// and opening the file share one lock.
        /// </summary>
        static readonly object envLock = new object();

        static Exception Open(string converter, string file, out CadDoc d)
        {
            lock (envLock)
            {
                Environment.SetEnvironmentVariable("ODA_FILE_CONVERTER", converter);
                try { d = Importers.Open(file); return null; }
                catch (Exception e) { d = null; return e; }
            }
        }

        [Fact]
        public void DwgHoldingDxfTextOpensThroughTheConverter()
        {
            string dir = Util.Dir();
            // The .dwg file holds DXF text with a single line from (0,0) to (30,40), so the
            // expected length is 50.
            string f = Util.Dxf(Path.Combine(dir, "деталь 1.dwg"), 0, "SECTION", 2, "ENTITIES",
                0, "LINE", 8, "Контур", 10, 0, 20, 0, 30, 0, 11, 30, 21, 40, 31, 0, 0, "ENDSEC", 0, "EOF");
            // A second .dwg in the same folder must not appear in the result, which the
            // single-entity assertion below checks.
            File.WriteAllText(Path.Combine(dir, "другой.dwg"), "не DXF");
            Assert.True(Importers.Supported(f));
            Assert.Null(Open(stub, f, out CadDoc d));
            Assert.Equal(f, d.FileName);
            Assert.Equal(50, ((LineE)d.Layouts[0].Entities.Single()).Length, 6);
        }

        [Fact]
        public void MissingConverterOrUnreadableDwgGiveTheRussianError()
        {
            string f = Path.Combine(Util.Dir(), "b.dwg");
            // The file holds a few bytes that are not DXF text.
            File.WriteAllBytes(f, new byte[] { 0x41, 0x43, 0x31, 0x30, 0x33, 0x32, 0, 0, 0, 1 });
            // A converter path inside a folder that does not exist triggers the not-found error
            // before any conversion starts.
            var e1 = Open(Path.Combine(Util.Dir(), "нет", "ODAFileConverter"), f, out _);
            Assert.Contains("ODA File Converter", e1.Message);
            Assert.Contains("не найдена", e1.Message);
            // With the converter present but no DXF produced, the message must contain the
            // converter's own output.
            var e2 = Open(stub, f, out _);
            Assert.Contains("ODA File Converter не создал DXF", e2.Message);
            Assert.True(e2.Message.Contains("не читает DWG"), e2.Message);
        }
    }
}
