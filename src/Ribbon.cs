/*
 * Builds a ribbon-style toolbar for a Windows Forms window and a few small modal input dialogs.
 * Ribbon stacks a colored tab bar over a body panel. AddFileButton puts a menu button at the left
 * of the bar, AddPage adds a hidden page with a tab label placed after the previous one, and
 * Select shows one page and restyles its tab. AddGroup adds a captioned group holding a ToolStrip
 * to a page; Btn and Drop add items to that strip, and each added item makes FitGroup resize the
 * group, while FlatRenderer and FlatColors paint the strips flat. Dialogs builds fixed-size forms,
 * shows them modally and returns null or false when cancelled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CadView
{
    /// <summary>
    /// Professional renderer that uses the flat color table, draws square corners (RoundedEdges
    /// false) and skips the strip border because OnRenderToolStripBorder is empty.
    /// </summary>
    class FlatRenderer : ToolStripProfessionalRenderer
    {
        public FlatRenderer() : base(new FlatColors()) { RoundedEdges = false; }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }
    }

    /// <summary>
    /// Begin, middle and end of each gradient return the same color, so strips and button states
    /// paint as solid fills rather than gradients.
    /// </summary>
    class FlatColors : ProfessionalColorTable
    {
        public override Color ToolStripGradientBegin { get { return Theme.RibbonBg; } }
        public override Color ToolStripGradientMiddle { get { return Theme.RibbonBg; } }
        public override Color ToolStripGradientEnd { get { return Theme.RibbonBg; } }
        public override Color ButtonSelectedHighlight { get { return Color.FromArgb(214, 232, 250); } }
        public override Color ButtonSelectedGradientBegin { get { return Color.FromArgb(214, 232, 250); } }
        public override Color ButtonSelectedGradientMiddle { get { return Color.FromArgb(214, 232, 250); } }
        public override Color ButtonSelectedGradientEnd { get { return Color.FromArgb(214, 232, 250); } }
        public override Color ButtonSelectedBorder { get { return Color.FromArgb(120, 170, 225); } }
        public override Color ButtonCheckedGradientBegin { get { return Color.FromArgb(255, 226, 150); } }
        public override Color ButtonCheckedGradientMiddle { get { return Color.FromArgb(255, 226, 150); } }
        public override Color ButtonCheckedGradientEnd { get { return Color.FromArgb(255, 226, 150); } }
        public override Color ButtonCheckedHighlight { get { return Color.FromArgb(255, 226, 150); } }
        public override Color ButtonPressedGradientBegin { get { return Color.FromArgb(255, 210, 110); } }
        public override Color ButtonPressedGradientMiddle { get { return Color.FromArgb(255, 210, 110); } }
        public override Color ButtonPressedGradientEnd { get { return Color.FromArgb(255, 210, 110); } }
        public override Color MenuItemSelected { get { return Color.FromArgb(214, 232, 250); } }
        public override Color MenuItemBorder { get { return Color.FromArgb(120, 170, 225); } }
        public override Color StatusStripGradientBegin { get { return Theme.Header; } }
        public override Color StatusStripGradientEnd { get { return Theme.Header; } }
    }

    /// <summary>Лента: цветная полоса вкладок (имена листов),
    /// кнопки со значками и подписями, группы с заголовком.</summary>
    public class Ribbon : Panel
    {
        public Label FileButton;

        /// <summary>
        /// The 28 px height matches the height of the file button and of every tab label placed on
        /// this bar.
        /// </summary>
        readonly Panel tabBar = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Theme.Accent };
        readonly Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.RibbonBg };
        readonly List<Label> tabs = new List<Label>();
        readonly List<FlowLayoutPanel> pages = new List<FlowLayoutPanel>();
        /// <summary>
        /// X position where the next tab label goes; AddFileButton sets its starting value and each
        /// AddPage advances it by the new tab's width.
        /// </summary>
        int tabX;

        public Ribbon()
        {
            Dock = DockStyle.Top;
            Height = 126;
            DoubleBuffered = true;
            // Fill is added before Top on purpose: WinForms docks from the back of the control
            // collection, so tabBar takes its top strip first and body fills what is left.
            Controls.Add(body);
            Controls.Add(tabBar);
            // Draws a one-pixel bottom border on the body, at Height - 1 so it stays inside the
            // client area.
            body.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Theme.Border))
                    e.Graphics.DrawLine(p, 0, body.Height - 1, body.Width, body.Height - 1);
            };
        }

        /// <summary>Кнопка слева в полосе вкладок (как «Файл» у Word) — открывает меню программы.</summary>
        public Label AddFileButton(string text, ContextMenuStrip menu)
        {
            var l = new Label
            {
                Text = text, AutoSize = false, Width = 72, Height = 28, Left = 0, Top = 0,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Theme.AccentDark, ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand
            };
            // Opens the menu directly under the label, at y equal to the label height (28).
            l.Click += (s, e) => menu.Show(l, new Point(0, l.Height));
            l.MouseEnter += (s, e) => l.BackColor = Color.FromArgb(0, 50, 110);
            l.MouseLeave += (s, e) => l.BackColor = Theme.AccentDark;
            tabBar.Controls.Add(l);
            // Later tabs start 4 px right of the 72 px button, at x = 76; call this before
            // AddPage, since it sets that start position.
            tabX = l.Width + 4;
            FileButton = l;
            return l;
        }

        /// <summary>Новая вкладка-лист на цветной полосе; возвращает страницу для групп и кнопок.</summary>
        public FlowLayoutPanel AddPage(string name)
        {
            var page = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, WrapContents = false, AutoScroll = false,
                BackColor = Theme.RibbonBg, Padding = new Padding(2, 2, 0, 0), Visible = false
            };
            body.Controls.Add(page);
            pages.Add(page);

            var font = new Font("Segoe UI", 9.5f);
            var l = new Label
            {
                Text = name, AutoSize = false, Height = 28, Top = 0,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White, Font = font, Cursor = Cursors.Hand
            };
            // Tab width is the measured text plus 22 px of padding; text measuring 40 px gives a
            // 62 px tab, and tabX moves from 76 to 138.
            l.Width = TextRenderer.MeasureText(name, font).Width + 22;
            l.Left = tabX;
            tabX += l.Width;
            // The index is captured by the handlers below; it matches both pages and tabs because
            // every call appends to the two lists together.
            int idx = pages.Count - 1;
            l.Click += (s, e) => Select(idx);
            // Hover colors change only on hidden pages' tabs, so the selected tab keeps the look
            // Select gave it.
            l.MouseEnter += (s, e) => { if (!pages[idx].Visible) l.BackColor = Color.FromArgb(30, 120, 200); };
            l.MouseLeave += (s, e) => { if (!pages[idx].Visible) l.BackColor = Color.Transparent; };
            tabBar.Controls.Add(l);
            tabs.Add(l);
            // The first page added becomes visible at once, so the ribbon never starts with every
            // page hidden.
            if (pages.Count == 1) Select(0);
            return page;
        }

        /// <summary>
        /// Shows only the page at idx and gives its tab the body color so it looks joined to the
        /// page; an index outside the list hides every page.
        /// </summary>
        public void Select(int idx)
        {
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].Visible = (i == idx);
                tabs[i].BackColor = (i == idx) ? Theme.RibbonBg : Color.Transparent;
                tabs[i].ForeColor = (i == idx) ? Theme.AccentDark : Color.White;
            }
        }

        /// <summary>Группа ленты: ToolStrip кнопок с значками и подписями + заголовок внизу.</summary>
        public ToolStrip AddGroup(FlowLayoutPanel page, string caption)
        {
            // 94 px holds the 74 px strip and the 18 px caption, with 2 px to spare; the width is
            // set later by FitGroup.
            var grp = new Panel { Height = 94, Margin = new Padding(0), Padding = new Padding(0) };
            // AutoSize is off and the height is fixed, so the strip does not size itself and the
            // group width comes only from FitGroup.
            var ts = new ToolStrip
            {
                Dock = DockStyle.Top,
                GripStyle = ToolStripGripStyle.Hidden,
                ImageScalingSize = new Size(32, 32),
                Renderer = new FlatRenderer(),
                AutoSize = false,
                Height = 74,
                LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow,
                CanOverflow = false,
                Padding = new Padding(2, 2, 2, 0),
                BackColor = Theme.RibbonBg
            };
            var cap = new Label
            {
                Text = caption, Dock = DockStyle.Bottom, Height = 18,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(100, 105, 115), Font = new Font("Segoe UI", 8f)
            };
            grp.Controls.Add(ts);
            grp.Controls.Add(cap);
            // Draws a vertical separator at the group's right edge, inset 6 px from top and
            // bottom.
            grp.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Theme.Border))
                    e.Graphics.DrawLine(p, grp.Width - 1, 6, grp.Width - 1, grp.Height - 6);
            };
            // The width is recomputed after every added item; until the first item arrives the
            // group keeps the Panel's default width.
            ts.ItemAdded += (s, e) => FitGroup(grp, ts, cap);
            page.Controls.Add(grp);
            return ts;
        }

        /// <summary>Группа подстраивается под ширину подписи и кнопок.</summary>
        static void FitGroup(Panel grp, ToolStrip ts, Label cap)
        {
            // Width is strip padding plus 4, plus each item's preferred width and margins, but
            // never less than the caption width plus 12; with padding 4, items of 50 and 60 px and
            // zero margins, 8 + 110 = 118 beats a 112 px caption.
            int w = ts.Padding.Horizontal + 4;
            foreach (ToolStripItem it in ts.Items)
                w += it.GetPreferredSize(Size.Empty).Width + it.Margin.Horizontal;
            int wCap = TextRenderer.MeasureText(cap.Text, cap.Font).Width + 12;
            grp.Width = Math.Max(w, wCap);
        }

        public static ToolStripButton Btn(ToolStrip ts, string text, string icon, EventHandler click, string tip = null)
        {
            // The icon is requested at 32 px to match the strip's ImageScalingSize, and
            // ImageScaling None draws it without rescaling.
            var b = new ToolStripButton(text, Icons.Get(icon, 32), click)
            {
                DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
                TextImageRelation = TextImageRelation.ImageAboveText,
                ImageScaling = ToolStripItemImageScaling.None,
                AutoSize = true,
                Font = new Font("Segoe UI", 8.25f),
                ToolTipText = tip ?? text.Replace("\n", " "),
                Padding = new Padding(3, 0, 3, 0)
            };
            ts.Items.Add(b);
            return b;
        }

        public static ToolStripDropDownButton Drop(ToolStrip ts, string text, string icon, string tip = null)
        {
            // Returns the button so the caller can fill its DropDownItems; unlike Btn it takes no
            // click handler and uses the text unchanged as the default tooltip.
            var d = new ToolStripDropDownButton(text, Icons.Get(icon, 32))
            {
                DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
                TextImageRelation = TextImageRelation.ImageAboveText,
                ImageScaling = ToolStripItemImageScaling.None,
                Font = new Font("Segoe UI", 8.25f),
                ToolTipText = tip ?? text,
                Padding = new Padding(3, 0, 3, 0)
            };
            ts.Items.Add(d);
            return d;
        }
    }

    /// <summary>Заголовок панели — цветная полоса с текстом.</summary>
    public class PanelHeader : Label
    {
        public PanelHeader(string text)
        {
            // The two leading spaces keep the text off the left edge of the colored strip.
            Text = "  " + text;
            Dock = DockStyle.Top;
            Height = 24;
            TextAlign = ContentAlignment.MiddleLeft;
            BackColor = Theme.Header;
            ForeColor = Color.FromArgb(30, 60, 90);
            Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        }
    }

    /// <summary>Простые диалоги ввода.</summary>
    public static class Dialogs
    {
        /// <summary>
        /// Shared shell for every dialog: fixed border, no maximize or minimize, centered on its
        /// parent and hidden from the taskbar.
        /// </summary>
        static Form Base(string title, int w, int h)
        {
            return new Form
            {
                Text = title, Width = w, Height = h,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
                Font = new Font("Segoe UI", 9f)
            };
        }

        static void Buttons(Form f, int y)
        {
            // Right-aligned pair: OK spans W-180 to W-100 and Cancel W-92 to W-12, leaving an 8 px
            // gap and a 12 px right margin.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = f.ClientSize.Width - 180, Top = y, Width = 80 };
            var cn = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Left = f.ClientSize.Width - 92, Top = y, Width = 80 };
            f.Controls.Add(ok); f.Controls.Add(cn);
            // Enter triggers OK and Esc triggers Cancel, each closing the form with its
            // DialogResult.
            f.AcceptButton = ok; f.CancelButton = cn;
        }

        /// <summary>
        /// Returns the edited text on OK and null on Cancel; a null starting value is shown as an
        /// empty box.
        /// </summary>
        public static string InputText(string title, string prompt, string value, bool multiline = false)
        {
            using (var f = Base(title, 440, multiline ? 300 : 170))
            {
                var lbl = new Label { Text = prompt, Left = 12, Top = 12, Width = 400, Height = 20 };
                var tb = new TextBox
                {
                    Left = 12, Top = 36, Width = f.ClientSize.Width - 24, Text = value ?? "",
                    Multiline = multiline, AcceptsReturn = multiline, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None
                };
                if (multiline) tb.Height = 160;
                f.Controls.Add(lbl); f.Controls.Add(tb);
                // Buttons sit 12 px below the text box, so the taller multiline box pushes them
                // down.
                Buttons(f, tb.Bottom + 12);
                if (multiline) f.AcceptButton = null;   // в многострочном поле Enter = перевод строки
                // Selecting the whole value lets typing replace it at once.
                tb.SelectAll();
                return f.ShowDialog() == DialogResult.OK ? tb.Text : null;
            }
        }

        /// <summary>Печать плана на нескольких листах: лист делится решёткой cols×rows.</summary>
        public static bool AskTiles(out int cols, out int rows, out bool mono)
        {
            // The outputs are set before the dialog opens, so a cancel returns false with 2, 2 and
            // false.
            cols = 2; rows = 2; mono = false;
            using (var f = Base("Печать на нескольких листах", 380, 230))
            {
                f.Controls.Add(new Label { Text = "План будет увеличен и разбит на листы принтера\n(например, A3/A2 на нескольких листах A4).", Left = 12, Top = 10, Width = 350, Height = 36 });
                f.Controls.Add(new Label { Text = "Листов по горизонтали:", Left = 12, Top = 58, Width = 170 });
                // Each direction allows 1 to 10 sheets.
                var nx = new NumericUpDown { Left = 190, Top = 55, Width = 60, Minimum = 1, Maximum = 10, Value = 2 };
                f.Controls.Add(new Label { Text = "Листов по вертикали:", Left = 12, Top = 88, Width = 170 });
                var ny = new NumericUpDown { Left = 190, Top = 85, Width = 60, Minimum = 1, Maximum = 10, Value = 2 };
                var cb = new CheckBox { Text = "Чёрно-белая печать", Left = 12, Top = 118, Width = 200 };
                f.Controls.AddRange(new Control[] { nx, ny, cb });
                Buttons(f, 150);
                if (f.ShowDialog() != DialogResult.OK) return false;
                // NumericUpDown.Value is a decimal and is cast to int; the range limits keep it
                // within 1 to 10.
                cols = (int)nx.Value; rows = (int)ny.Value; mono = cb.Checked;
                return true;
            }
        }

        /// <summary>Печать/предварительный просмотр на одном листе: разрешение и ч/б.</summary>
        public static bool AskDpi(string title, out int dpi, out bool mono)
        {
            // The default of 200 matches index 2 selected in the list below.
            dpi = 200; mono = false;
            using (var f = Base(title, 340, 180))
            {
                f.Controls.Add(new Label { Text = "Разрешение (точек на дюйм):", Left = 12, Top = 18, Width = 180 });
                var cb = new ComboBox { Left = 200, Top = 15, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
                cb.Items.AddRange(new object[] { "96", "150", "200", "300", "600" });
                cb.SelectedIndex = 2;
                var mo = new CheckBox { Text = "Чёрно-белый", Left = 12, Top = 52, Width = 200 };
                f.Controls.Add(cb); f.Controls.Add(mo);
                Buttons(f, 95);
                if (f.ShowDialog() != DialogResult.OK) return false;
                // DropDownList style allows only the listed strings, so SelectedItem always parses
                // as an integer.
                dpi = int.Parse((string)cb.SelectedItem);
                mono = mo.Checked;
                return true;
            }
        }
    }
}
