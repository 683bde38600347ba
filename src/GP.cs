namespace CadView
{
    /// <summary>Пара DXF: групповой код и значение.</summary>
    public struct GP
    {
        /// <summary>
        /// C is the group code and V its value, kept as unparsed text.
        /// </summary>
        public int C; public string V;
        public GP(int c, string v) { C = c; V = v; }
    }
}
