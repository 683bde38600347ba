/*
 * Holds the settings for one export: page size and margins, palette and background, raster width,
 * scale, and the G-code machining values. Render turns the display-related ones into the
 * RenderOptions used for drawing.
 */
using System.Drawing;

namespace CadView
{
    /// <summary>Параметры экспорта.</summary>
    public class ExportOptions
    {
        /// <summary>
        /// PageSize has a case for every name except the first, which falls through to SizeF.Empty.
        /// </summary>
        public static readonly string[] PageNames = { "По габаритам", "A4", "A3", "A2", "A1", "A0", "Letter" };

        public static SizeF PageSize(string n)
        {
            switch (n)
            {
                // Sizes are in millimetres, width first, so each sheet is given in landscape: A4
                // is 297 by 210.
                case "A4": return new SizeF(297, 210);
                case "A3": return new SizeF(420, 297);
                case "A2": return new SizeF(594, 420);
                case "A1": return new SizeF(841, 594);
                case "A0": return new SizeF(1189, 841);
                case "Letter": return new SizeF(279.4f, 215.9f);
            }
            // Any unknown name, including the first entry, yields an empty size.
            return SizeF.Empty;
        }

        public double PageW = 0, PageH = 0;          // мм, 0 = по габаритам
        public bool Landscape = true;
        public double Margin = 5;
        public Palette Palette;
        public Color Bg = Color.White;
        public int RasterWidth = 2000;
        public bool AllLayouts = false;
        public bool UseLineWeights = true;
        public double Scale1to = 0;                  // 0 – по габаритам, иначе 1:k
        public GcodeMachine Machine;

        // G-code
        public double SafeZ = 5, CutZ = -1;
        public double Feed = 800, PlungeFeed = 200, PowerS = 1000;
        public double PierceDelay = 0.5;
        public double GScale = 1;
        public bool GText = true;

        public RenderOptions Render()
        {
            // The palette selects monochrome or grayscale, and any other palette leaves both flags
            // false.
            return new RenderOptions
            {
                Bg = Bg,
                Mono = Palette == Palette.Чёрно_белая,
                Gray = Palette == Palette.Оттенки_серого,
                ShowLw = UseLineWeights
            };
        }
    }
}
