/*
 * Builds the modal dialog that collects export settings. FormUtil supplies the fixed dialog
 * window, row labels and the OK/Cancel pair. ExportOptionsPanel stacks its controls top to bottom
 * using a running y offset, then Get turns their current values into an ExportOptions. Ask puts a
 * panel in a dialog and returns those options only when the user confirms.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CadView
{
    static class FormUtil
    {
        public static Form Dialog(string title, int w, int h)
        {
            // Fixed border, no minimize or maximize, centred on the owner and hidden from the
            // taskbar, so every export dialog looks and behaves the same.
            return new Form { Text = title, Width = w, Height = h, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false, Font = new Font("Segoe UI", 9f) };
        }
        /// <summary>
        /// Places the two buttons at the right edge, 100 px apart, using ClientSize at the time of
        /// the call, so the form must already have its final size. AcceptButton and CancelButton
        /// bind Enter and Esc. The buttons' DialogResult values are what make ShowDialog close and
        /// return OK or Cancel.
        /// </summary>
        public static void OkCancel(Form f, int y, string ok = "OK")
        {
            var b1 = new Button { Text = ok, DialogResult = DialogResult.OK, Width = 95, Left = f.ClientSize.Width - 200, Top = y };
            var b2 = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Width = 95, Left = f.ClientSize.Width - 100, Top = y };
            f.Controls.Add(b1); f.Controls.Add(b2);
            f.AcceptButton = b1; f.CancelButton = b2;
        }
        public static Label L(Control parent, string text, int x, int y, int w = 150)
        {
            // The 3 px downward shift lines the label text up with the control placed at the same
            // y. AutoSize is off so the given width is kept and long captions are cut off.
            var l = new Label { Text = text, Left = x, Top = y + 3, Width = w, AutoSize = false };
            parent.Controls.Add(l);
            return l;
        }
    }

    /// <summary>Общая панель параметров экспорта (формат, масштаб, G-код).</summary>
    public class ExportOptionsPanel : Panel
    {
        readonly ComboBox page = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        readonly ComboBox orient = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        readonly NumericUpDown margin = new NumericUpDown { Width = 70, Maximum = 100, Value = 5 };
        /// <summary>
        /// Default Minimum is 0 and there are no decimals, so the scale is a whole N from 0 to
        /// 100000, where 0 means fit to page.
        /// </summary>
        readonly NumericUpDown scale = new NumericUpDown { Width = 90, Maximum = 100000, Value = 0 };
        readonly ComboBox pal = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        readonly ComboBox bg = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        readonly NumericUpDown rw = new NumericUpDown { Width = 90, Minimum = 64, Maximum = 20000, Value = 2000 };
        readonly CheckBox all = new CheckBox { Text = "Все листы (PDF — по странице на лист)", Width = 290 };
        readonly CheckBox lw = new CheckBox { Text = "Учитывать веса линий", Width = 290, Checked = true };
        readonly ComboBox mach = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        readonly NumericUpDown safeZ = new NumericUpDown { Width = 70, DecimalPlaces = 2, Minimum = -100, Maximum = 200, Value = 5 };
        readonly NumericUpDown cutZ = new NumericUpDown { Width = 70, DecimalPlaces = 2, Minimum = -100, Maximum = 100, Value = -1 };
        readonly NumericUpDown feed = new NumericUpDown { Width = 70, Maximum = 100000, Value = 800 };
        readonly NumericUpDown gscale = new NumericUpDown { Width = 70, DecimalPlaces = 4, Minimum = 0.0001m, Maximum = 10000, Value = 1 };
        readonly CheckBox gtext = new CheckBox { Text = "Тексты как контуры", Width = 160, Checked = true };
        public ExportOptionsPanel()
        {
            Width = 330; Height = 470;
            // Selecting index 1 requires PageNames to have at least two entries, otherwise the
            // constructor throws.
            page.Items.AddRange(ExportOptions.PageNames); page.SelectedIndex = 1;
            orient.Items.AddRange(new object[] { "Альбомная", "Книжная" }); orient.SelectedIndex = 0;
            // Get casts this index straight to Palette, so the item order must match the enum's
            // value order.
            pal.Items.AddRange(new object[] { "Цветная", "Чёрно-белая", "Оттенки серого" }); pal.SelectedIndex = 0;
            bg.Items.AddRange(new object[] { "Белый", "Чёрный" }); bg.SelectedIndex = 0;
            // Get casts the index back to GcodeMachine. That only works if the enum values are 0,
            // 1, 2… in the order GetNames returns them.
            mach.Items.AddRange(System.Enum.GetNames(typeof(GcodeMachine)).Select(x => x.Replace('_', ' ')).ToArray());
            mach.SelectedIndex = 0;

            // The lambda captures y and advances it by 30 per row: the caption goes at x=4 with
            // width 165, the control at x=170. Section headers advance y by only 24.
            int y = 4; Action<string, Control> add = (t, c) =>
            {
                FormUtil.L(this, t, 4, y, 165); c.Left = 170; c.Top = y; Controls.Add(c); y += 30;
            };
            var h1 = new Label { Text = "Лист", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Left = 4, Top = y, Width = 300 };
            Controls.Add(h1); y += 24;
            add("Размер листа:", page);
            add("Ориентация:", orient);
            add("Поля, мм:", margin);
            add("Масштаб 1:N (0 = вписать):", scale);
            var h2 = new Label { Text = "Цвета и качество", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Left = 4, Top = y, Width = 300 };
            Controls.Add(h2); y += 24;
            add("Палитра:", pal);
            add("Цвет фона:", bg);
            add("Ширина растра, пикс.:", rw);
            all.Left = 4; all.Top = y; Controls.Add(all); y += 26;
            lw.Left = 4; lw.Top = y; Controls.Add(lw); y += 30;
            var h3 = new Label { Text = "G-код", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Left = 4, Top = y, Width = 300 };
            Controls.Add(h3); y += 24;
            add("Станок:", mach);
            add("Z безоп. / Z рабочая:", safeZ);
            // add has already moved y to the next row, so y−30 puts cutZ on the safeZ row, to the
            // right of safeZ (170+70=240 < 250).
            cutZ.Left = 250; cutZ.Top = y - 30; Controls.Add(cutZ);
            add("Подача / масштаб:", feed);
            // Same trick as for cutZ: gscale shares the feed row.
            gscale.Left = 250; gscale.Top = y - 30; Controls.Add(gscale);
            gtext.Left = 4; gtext.Top = y; Controls.Add(gtext);
        }
        public ExportOptions Get()
        {
            // The selected caption string is resolved to a page size through
            // ExportOptions.PageSize.
            var sz = ExportOptions.PageSize((string)page.SelectedItem);
            // Orientation index 0 means landscape. Background index 0 is white and any other index
            // is black. NumericUpDown decimals are converted to double.
            return new ExportOptions
            {
                PageW = sz.Width, PageH = sz.Height, Landscape = orient.SelectedIndex == 0,
                Margin = (double)margin.Value, Scale1to = (double)scale.Value,
                Palette = (Palette)pal.SelectedIndex, Bg = bg.SelectedIndex == 0 ? Color.White : Color.Black,
                RasterWidth = (int)rw.Value, AllLayouts = all.Checked, UseLineWeights = lw.Checked,
                Machine = (GcodeMachine)mach.SelectedIndex, SafeZ = (double)safeZ.Value, CutZ = (double)cutZ.Value,
                Feed = (double)feed.Value, GScale = (double)gscale.Value, GText = gtext.Checked
            };
        }
        public static ExportOptions Ask(IWin32Window owner, string title)
        {
            // The 560 px form fits the 470 px panel at top 8, which ends at y=478, with the
            // buttons at y=482.
            using (var form = FormUtil.Dialog(title, 360, 560))
            {
                var panel = new ExportOptionsPanel { Left = 10, Top = 8 };
                form.Controls.Add(panel);
                FormUtil.OkCancel(form, 482, "OK");
                // panel.Get() runs inside the using block, before the form and its controls are
                // disposed. Cancel or closing the window returns null.
                return form.ShowDialog(owner) == DialogResult.OK ? panel.Get() : null;
            }
        }
    }
}
