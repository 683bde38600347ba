/*
 * Shows measurement results as a numbered, monospaced list, with a toolbar that copies every line
 * to the clipboard or clears the list. Clearing raises Cleared so listeners can react to the empty
 * log.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CadView
{
    /// <summary>
    /// Report log for measurement results.
    /// </summary>
    public class MeasurePanel : Panel
    {
        private readonly ListBox log = new ListBox
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 9.5f), IntegralHeight = false, HorizontalScrollbar = true
        };
        public event EventHandler Cleared;

        public MeasurePanel()
        {
            ToolStrip bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Renderer = new FlatRenderer(), Dock = DockStyle.Top };
            bar.Items.Add(new ToolStripButton("Копировать", null, delegate
            {
                if (log.Items.Count > 0)
                    Clipboard.SetText(string.Join(Environment.NewLine, log.Items.Cast<string>()));
            }) { DisplayStyle = ToolStripItemDisplayStyle.Text });
            bar.Items.Add(new ToolStripButton("Очистить", null, delegate { log.Items.Clear(); if (Cleared != null) Cleared(this, EventArgs.Empty); }) { DisplayStyle = ToolStripItemDisplayStyle.Text });
            // The log is added before the toolbar so that, under WinForms docking order, the top
            // bar takes its strip first and the Fill-docked list gets the rest.
            Controls.Add(log);
            Controls.Add(bar);
        }

        /// <summary>
        /// Splits the text on runs of three spaces into separate lines and numbers each from the
        /// current count. For example, "a   b" on a four-line log adds "  5  a" and "  6  b", and
        /// numbering restarts at 1 after Clear.
        /// </summary>
        public void Add(string s)
        {
            foreach (string l in s.Split(new string[] { "   " }, StringSplitOptions.RemoveEmptyEntries))
                log.Items.Add((log.Items.Count + 1).ToString().PadLeft(3) + "  " + l.Trim());
            log.TopIndex = Math.Max(0, log.Items.Count - 1);
        }
    }
}
