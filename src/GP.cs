using System.Windows.Forms;

namespace CadView
{
    /// <summary>Одна команда G-кода: код и необязательное значение.</summary>
    public struct GP
    {
        public int C; public string V;
        public GP(int c, string v) { C = c; V = v; }
    }
}
