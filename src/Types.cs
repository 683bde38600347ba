/*
 * Declares the shared enumerations and the drawing-style struct for the CadView namespace; none of
 * these types holds any logic.
 */
namespace CadView
{
    public enum GcodeMachine { Фрезерный_станок, Лазер, Плазма }

    public enum Palette { Цветная, Чёрно_белая, Оттенки_серого }

    /// <summary>
    /// A default Style has a null Dash and a zero Width and LwMm, so it carries no dash pattern.
    /// </summary>
    public struct Style { public System.Drawing.Color Color; public double Width; public double LwMm; public double[] Dash; }

    public enum Style3D { Поверхность_с_рёбрами, Поверхность, Каркас, Габариты }

    /// <summary>
    /// Values are numbered from zero in declaration order, so inserting a tool changes the number
    /// of every tool after it.
    /// </summary>
    public enum Tool
    {
        Select, Pan, ZoomWindow,
        Fragment,
        MeasureDist, MeasurePoly, MeasureArea, MeasureAngle, MeasureObject,
        Line, Polyline, Circle, Arc3, Rect, Text, Move, Copy, Rotate, Scale,
        MarkCloud, MarkRect, MarkArrow, MarkText, MarkFree,
        Pick3D, Face3D
    }
}
