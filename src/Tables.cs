/*
 * Holds the table records a drawing is built from and the options that steer its drawing. Layer
 * resolves its display colour from a packed RGB value or an ACI index, and its visibility from the
 * Off and Frozen flags. TextStyle turns a font file name into an installed font family, falling
 * back step by step. RenderOptions derives the foreground colour from the background, and Block
 * keeps an internal slot for a cached local bounding box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace CadView
{
    /// <summary>Слой: имя, цвет, состояние</summary>
    public class Layer
    {
        public string Name { get; set; }
        public int Color { get; set; }            // ACI
        public int TrueColor { get; set; }        // RGB из DXF, -1 = ACI
        public bool Off { get; set; }
        public bool Frozen { get; set; }
        public bool Locked { get; set; }
        public bool Plot { get; set; }
        public string LineType { get; set; }
        public int LineWeight { get; set; }       // сотые мм; -3 default, -2 byblock

        /// <summary>
        /// New layers start as ACI 7 with no true colour, continuous lines, default lineweight (-3)
        /// and plotting on.
        /// </summary>
        public Layer() { Color = 7; TrueColor = -1; LineType = "CONTINUOUS"; LineWeight = -3; Plot = true; }
        /// <summary>
        /// Locked and Plot do not affect visibility.
        /// </summary>
        public bool Visible { get { return !Off && !Frozen; } }
        public System.Drawing.Color Rgb { get
        {
            // TrueColor packs 0xRRGGBB, so 0xFF8000 yields (255, 128, 0) with full alpha.
            if (TrueColor >= 0) return System.Drawing.Color.FromArgb(255, (TrueColor >> 16) & 255, (TrueColor >> 8) & 255, TrueColor & 255);
            // ACI 0 is shown as colour 7.
            return Aci.Get(Color == 0 ? 7 : Color);
        }}
    }

    /// <summary>Тип линии (LTYPE): шаблон штрихов, мм</summary>
    public class LineTypeDef
    {
        public string Name;
        public string Desc = "";
        public double[] Pattern = new double[0];  // +штрих, -пробел, 0-точка
    }

    /// <summary>Стиль текста: шрифт, растяжение, наклон</summary>
    public class TextStyle
    {
        public string Name = "STANDARD";
        public string FontFile = "";          // .shx/.ttf как в записи
        public string BigFont = "";
        public double Oblique;                 // радианы
        public double WidthFactor = 1.0;
        public double FixedHeight;             // 0 - плавающая
        public bool Bold, Italic;

        public string Family {
            get {
                // Matching uses a lowercased copy; a null FontFile is read as empty.
                string f = (FontFile ?? "").ToLowerInvariant();
                if (f.EndsWith(".ttf") || f.EndsWith(".otf") || f.EndsWith(".ttc")) {
                    string stem = System.IO.Path.GetFileNameWithoutExtension(f);
                    switch (stem) {
                        case "arial": case "arialbd": case "ariali":   return "Arial";
                        case "times": case "timesbd": case "timesi":   return "Times New Roman";
                        case "cour": case "courbd":                    return "Courier New";
                        case "calibri":                                return "Calibri";
                        case "tahoma":                                 return "Tahoma";
                        case "verdana":                                return "Verdana";
                        // The ISOCPEUR family is used only if installed, otherwise Arial.
                        case "isocpeur": case "isocp": case "isocteur":return TextGeom.IsInstalled("ISOCPEUR") ? "ISOCPEUR" : "Arial";
                        case "gost common": case "gostcommon":                                                     return "GOST Common";
                        case "gost type a": case "gosttypea":                                                     return "GOST type A";
                        case "gost type b": case "gosttypeb":                                                     return "GOST type B";
                    }
                    // Unlisted TrueType files use their stem in its original case, e.g.
                    // "MyFont.ttf" becomes "MyFont" when installed, else Arial.
                    string fam = System.IO.Path.GetFileNameWithoutExtension(FontFile);
                    return (TextGeom.IsInstalled(fam) ? fam : "Arial");
                }
                // A non-empty value without .shx is taken as a family name if installed; shape
                // fonts and unknown names fall back to ISOCPEUR, then GOST type A, then Arial.
                if (!string.IsNullOrEmpty(FontFile) && !f.EndsWith(".shx") && TextGeom.IsInstalled(FontFile)) return FontFile;
                if (TextGeom.IsInstalled("ISOCPEUR")) return "ISOCPEUR";
                return TextGeom.IsInstalled("GOST type A") ? "GOST type A" : "Arial";
            }
        }
    }

    /// <summary>Определение блока (BLOCK)</summary>
    public class Block
    {
        public string Name;
        public Pt Base;
        public List<Entity> Entities = new List<Entity>();
        public int Flags;                 // группа 70
        public string Handle = "";
        public string Layer = "0";
        internal BBox? local;             // кэш локального габарита
    }

    /// <summary>Компоновка: модель (Model) или лист (paper layout)</summary>
    public class Layout
    {
        public string Name;
        public List<Entity> Entities = new List<Entity>();
        public bool Paper;              // true - лист, false - модель
        public override string ToString() { return Name; }
    }

    /// <summary>Параметры отрисовки: чёрно-белый/серый, цвет фона</summary>
    public class RenderOptions
    {
        public bool Mono, Gray;
        public bool HideText, HideDims, ShowLw;
        public Color Bg = Color.White;
        /// <summary>
        /// Foreground is always pure black or white: backgrounds brighter than 0.45 get black, e.g.
        /// white (1.0) gives black and dark grey (0.2) gives white.
        /// </summary>
        public Color Fg { get { return Bg.GetBrightness() > 0.45f ? Color.Black : Color.White; } }
    }
}
