/*
 * Runs the main window of a drawing viewer and editor, with a ribbon, a left tab strip of
 * property, layer, structure and measure panels, a document tab control, a hidden command panel
 * and a status bar. Each open document lives in its own TabPage whose Tag holds a CadViewControl.
 * The V property reads that control from the selected tab, and most handlers go through it and do
 * nothing when it is null. OpenDoc wires each control's events back into the form, and
 * OnDocSwitched re-syncs the panels, toggle buttons and title from the newly selected control.
 * Ribbon buttons, the text command line (RunCommand) and keyboard shortcuts (ProcessCmdKey) all
 * end in calls on the active control; export, print, batch and clipboard copy stop first when
 * Demo.Block returns true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CadView
{
    public class MainForm : Form
    {
        /// <summary>
        /// Shown as the whole window title when no document is open, used as the prefix of the
        /// title otherwise, and used as the caption of error message boxes.
        /// </summary>
        private const string AppTitle = "CADView (демо-версия)";

        private readonly Ribbon ribbon = new Ribbon();
        private readonly TabControl docs;
        private readonly TabControl left;
        private readonly PropertyGrid props;
        private readonly LayersPanel layers;
        private readonly StructurePanel structure;
        private readonly MeasurePanel measure;
        private readonly Panel cmdPanel;
        private readonly TextBox cmdLog, cmdIn;
        private readonly StatusStrip status;
        private readonly ToolStripStatusLabel stFile, stHint, stCount, stCoords;
        /// <summary>
        /// Created in BuildRibbon and BuildStatus rather than in the constructor, so they cannot be
        /// readonly. OnDocSwitched writes their Checked state from the active view, so they show
        /// that document's options rather than global settings.
        /// </summary>
        private ToolStripButton tgSnap, tgOrtho, bDark, bMono, bLw, bDims, bText, b3D, bSection;
        /// <summary>
        /// Filled by TB. When a view raises ToolChanged, the button whose key equals the view's
        /// tool is checked and every other registered button is unchecked.
        /// </summary>
        private readonly Dictionary<Tool, ToolStripButton> toolButtons = new Dictionary<Tool, ToolStripButton>();
        /// <summary>
        /// Clones of up to 500 selected entities. They are taken when the selection changes and
        /// again after each property edit, so CommitPropertyEdit always gets the state just before
        /// the current edit next to the live, edited entities.
        /// </summary>
        private List<Entity> before = new List<Entity>();
        /// <summary>
        /// Ranges over 0–100 and is sent as a fraction. For example, 50 becomes SectionPos 0.5.
        /// </summary>
        private TrackBar sectionPos;
        /// <summary>
        /// Axis index from "XYZ".IndexOf, so X is 0, Y is 1 and Z is 2; the default is Z. It is
        /// only sent to the view while the section toggle is on; when the toggle is off, -1 is sent
        /// instead.
        /// </summary>
        private int sectionAxisIdx = 2;

        /// <summary>
        /// Case-insensitive map from English, short and Russian command words to drawing tools.
        /// RunCommand looks a word up here before trying its switch, so a word listed here never
        /// reaches the switch.
        /// </summary>
        private static readonly Dictionary<string, Tool> cmdTools = new Dictionary<string, Tool>(StringComparer.OrdinalIgnoreCase)
        {
            {"LINE", Tool.Line},{"L", Tool.Line}, {"ОТРЕЗОК", Tool.Line},
            {"PLINE", Tool.Polyline},{"PL", Tool.Polyline}, {"ПЛИНИЯ", Tool.Polyline},
            {"CIRCLE", Tool.Circle},{"C", Tool.Circle}, {"КРУГ", Tool.Circle},
            {"ARC", Tool.Arc3},{"A", Tool.Arc3}, {"ДУГА", Tool.Arc3},
            {"RECTANG", Tool.Rect},{"RECT", Tool.Rect}, {"ПРЯМОУГ", Tool.Rect},
            {"TEXT", Tool.Text},{"DTEXT", Tool.Text}, {"ТЕКСТ", Tool.Text},
            {"MOVE", Tool.Move},{"M", Tool.Move}, {"ПЕРЕНЕСТИ", Tool.Move},
            {"COPY", Tool.Copy},{"CO", Tool.Copy}, {"КОПИРОВАТЬ", Tool.Copy},
            {"ROTATE", Tool.Rotate},{"RO", Tool.Rotate}, {"ПОВЕРНУТЬ", Tool.Rotate},
            {"SCALE", Tool.Scale},{"SC", Tool.Scale}, {"МАСШТАБ", Tool.Scale},
            {"DIST", Tool.MeasureDist},{"DI", Tool.MeasureDist}, {"ДИСТ", Tool.MeasureDist},
            {"AREA", Tool.MeasureArea},{"AA", Tool.MeasureArea}, {"ПЛОЩАДЬ", Tool.MeasureArea},
            {"PAN", Tool.Pan},{"P", Tool.Pan}, {"ПАН", Tool.Pan}, {"REVCLOUD", Tool.MarkCloud}, {"ОБЛАКО", Tool.MarkCloud},
        };

        public MainForm(string[] files)
        {
            Text = AppTitle;
            // This size only takes effect when the user restores the window from the maximized
            // state set next.
            Width = 1400; Height = 880;
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);
            KeyPreview = true;
            AllowDrop = true;
            // ExtractAssociatedIcon can throw; on failure the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The ribbon handlers reference V and the panels only when clicked, so building the
            // ribbon before those fields exist is harmless. The toggles it creates must exist
            // before OnDocSwitched runs.
            BuildRibbon();

            docs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 4) };
            left = new TabControl { Dock = DockStyle.Fill };
            props = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false, PropertySort = PropertySort.Categorized };
            layers = new LayersPanel { Dock = DockStyle.Fill };
            structure = new StructurePanel { Dock = DockStyle.Fill };
            measure = new MeasurePanel { Dock = DockStyle.Fill };
            cmdPanel = new Panel { Dock = DockStyle.Bottom, Height = 110, Visible = false };
            cmdLog = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9.5f), BackColor = Color.FromArgb(30, 33, 38), ForeColor = Color.Gainsboro, BorderStyle = BorderStyle.None };
            cmdIn = new TextBox { Dock = DockStyle.Bottom, Font = new Font("Consolas", 10f), BackColor = Color.FromArgb(45, 48, 55), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            status = new StatusStrip { Renderer = new FlatRenderer() };
            stFile = new ToolStripStatusLabel();
            stHint = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            stCount = new ToolStripStatusLabel();
            stCoords = new ToolStripStatusLabel { AutoSize = false, Width = 260 };

            BuildLayout();
            BuildStatus();

            DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // Each dropped path opens in its own tab. OpenFile catches its own errors, so one
            // unreadable file does not stop the rest.
            DragDrop += (s, e) => { foreach (string p in (string[])e.Data.GetData(DataFormats.FileDrop)) OpenFile(p); };

            // Opening waits until the form is visible, so the wait cursor and the "opening" hint
            // appear on screen. With no command-line files, a built-in sample drawing is opened
            // instead.
            Shown += (s, e) =>
            {
                if (files != null && files.Length > 0) foreach (string f in files) OpenFile(f);
                else OpenDoc(Samples.Bracket());
            };
        }

        /// <summary>
        /// Null when there is no tab or when the selected tab's Tag is not a view. Every caller has
        /// to handle null.
        /// </summary>
        private CadViewControl V => docs.SelectedTab == null ? null : docs.SelectedTab.Tag as CadViewControl;

        #region Layout

        private void BuildLayout()
        {
            // FixedPanel.Panel1 keeps the left panel's width when the window is resized, and the
            // document area absorbs the change.
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterWidth = 4, BackColor = Theme.Border };
            var tPr = new TabPage("Свойства"); tPr.Controls.Add(props);
            var tLy = new TabPage("Слои"); tLy.Controls.Add(layers);
            var tSt = new TabPage("Структура"); tSt.Controls.Add(structure);
            var tMe = new TabPage("Измерение"); tMe.Controls.Add(measure);
            // The order of these pages is relied on elsewhere: 0 is properties, 1 is layers, 2 is
            // structure and 3 is measure, as used in SelectedIndex assignments across the form.
            left.TabPages.AddRange(new[] { tPr, tLy, tSt, tMe });
            split.Panel1.Controls.Add(left);
            split.Panel2.Controls.Add(docs);

            cmdPanel.Controls.Add(cmdLog); cmdPanel.Controls.Add(cmdIn);
            // Docking is laid out from the last added control to the first. The fill split is
            // added first so it takes only the space left after the ribbon, command panel and
            // status bar claim their edges.
            Controls.Add(split); Controls.Add(cmdPanel); Controls.Add(ribbon);

            // Applied on Load, once the split container has been sized with the form.
            Load += (s, e) => split.SplitterDistance = 300;
            docs.SelectedIndexChanged += (s, e) => OnDocSwitched();
            // A middle click on a tab header closes that tab. Each tab rectangle is tested, and
            // the loop stops at the first hit.
            docs.MouseUp += (s, e) =>
            {
                if (e.Button != MouseButtons.Middle) return;
                for (int i = 0; i < docs.TabPages.Count; i++)
                    if (docs.GetTabRect(i).Contains(e.Location)) { CloseDoc(docs.TabPages[i]); break; }
            };
            props.PropertyValueChanged += (s, e) =>
            {
                var v = V; if (v == null) return;
                // Uses the same 500-item cap as OnSelection, so this list lines up item for item
                // with the clones in before.
                var sel = v.Selection.Take(500).ToList();
                v.CommitPropertyEdit(before, sel);
                // The baseline is refreshed after the commit, so a second edit of the same
                // selection is compared against the result of the first edit.
                before = sel.Select(x => x.Clone()).ToList();
                v.RefreshDoc();
            };
            // Layer visibility affects drawing and may affect the displayed selection, so the view
            // is redrawn and the property grid refilled.
            layers.Changed += (s, e) => { if (V != null) { V.Redraw(false); OnSelection(); } };
            structure.SelectionMade += (s, e) => { OnSelection(); UpdateLayoutBar(); };
            measure.Cleared += (s, e) => { if (V != null) V.ClearMeasure(); };
            cmdIn.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // SuppressKeyPress stops the single-line TextBox from handling Enter itself,
                    // such as by beeping.
                    e.SuppressKeyPress = true;
                    RunCommand(cmdIn.Text);
                    cmdIn.Clear();
                }
                if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    // Escape returns the view to the Select tool and moves focus back to the
                    // drawing, but leaves the typed text in place.
                    if (V != null) { V.SetTool(Tool.Select); V.Focus(); }
                }
            };
        }

        private void BuildStatus()
        {
            status.Items.Add(stFile); status.Items.Add(stHint); status.Items.Add(stCount);
            // Snap starts checked. Clicking either toggle pushes its state into the active view,
            // and the view's ToolChanged handler pushes the view's state back.
            tgSnap = new ToolStripButton("ПРИВЯЗКА") { CheckOnClick = true, Checked = true, ToolTipText = "Объектная привязка (F3)" };
            tgOrtho = new ToolStripButton("ОРТО") { CheckOnClick = true, ToolTipText = "Ортогональный режим (F8)" };
            tgSnap.Click += (s, e) => { if (V != null) V.OSnap = tgSnap.Checked; };
            tgOrtho.Click += (s, e) => { if (V != null) V.Ortho = tgOrtho.Checked; };
            status.Items.Add(tgSnap); status.Items.Add(tgOrtho); status.Items.Add(stCoords);
            Controls.Add(status);
        }

        #endregion

        #region Ribbon

        /// <summary>
        /// Creates a ribbon button that switches the active view to tool t. The button has no
        /// CheckOnClick, so its highlight comes only from the ToolChanged handler through
        /// toolButtons.
        /// </summary>
        private ToolStripButton TB(ToolStrip g, string text, string icon, Tool t, string tip = null)
        {
            var b = Ribbon.Btn(g, text, icon, (s, e) => { if (V != null) V.SetTool(t); }, tip);
            toolButtons[t] = b;
            return b;
        }

        private ToolStripButton Toggle(ToolStrip g, string text, string icon, Action<bool> act, string tip = null)
        {
            // b is declared first so the lambda can capture it and read b.Checked at click time.
            // CheckOnClick flips Checked before Click handlers run, so act receives the new state.
            ToolStripButton b = null;
            b = Ribbon.Btn(g, text, icon, (s, e) => act(b.Checked), tip);
            b.CheckOnClick = true;
            return b;
        }

        private void BuildRibbon()
        {
            // ---- ФАЙЛ ----
            var fm = new ContextMenuStrip { Renderer = new FlatRenderer(), ImageScalingSize = new Size(24, 24) };
            // Menu helper. A null icon name gives an item without an image, and Keys.None leaves
            // the item without a shortcut.
            Action<string, string, Keys, EventHandler> add = (t, ic, k, h) =>
            {
                var it = new ToolStripMenuItem(t, ic == null ? null : Icons.Get(ic, 24), h);
                if (k != Keys.None) it.ShortcutKeys = k;
                fm.Items.Add(it);
            };
            add("Купить полную версию…", "buy", Keys.None, (s, e) => Demo.OpenBuyPage());
            fm.Items.Add(new ToolStripSeparator());
            add("Открыть…", "open", Keys.Control | Keys.O, (s, e) => OpenDialog());
            add("Пример: чертёж «Кронштейн»", "2d", Keys.None, (s, e) => OpenDoc(Samples.Bracket()));
            // The sample mesh gets Finish, then the document gets Prepare, before OpenDoc hands it
            // to a view.
            add("Пример: 3D-деталь", "3d", Keys.None, (s, e) => { var d = new CadDoc { Mesh = Samples.Part(), FileName = "Деталь.stl" }; d.Mesh.Finish(); d.Prepare(); OpenDoc(d); });
            // fmt is a zero-based filter position that ExportAs turns into a one-based
            // FilterIndex. So 1 becomes FilterIndex 2, and -1 falls back to the first filter.
            add("Сохранить как DXF…", "save", Keys.Control | Keys.S, (s, e) => ExportAs(1));
            add("Сохранить как / экспорт…", "saveas", Keys.Control | Keys.Shift | Keys.S, (s, e) => ExportAs(-1));
            fm.Items.Add(new ToolStripSeparator());
            add("Печать…", "print", Keys.Control | Keys.P, (s, e) => Print(false));
            add("Предварительный просмотр", "preview", Keys.None, (s, e) => Print(true));
            add("Групповая обработка…", "batch", Keys.None, (s, e) => Batch());
            add("Эскизы…", "thumbs", Keys.None, (s, e) => Thumbs());
            fm.Items.Add(new ToolStripSeparator());
            add("Закрыть", "delete", Keys.Control | Keys.W, (s, e) => { if (docs.SelectedTab != null) CloseDoc(docs.SelectedTab); });
            add("О программе", "help", Keys.F1, (s, e) => About());
            add("Выход", null, Keys.Alt | Keys.F4, (s, e) => Close());
            ribbon.AddFileButton("Файл", fm);

            // ---- ПРОСМОТР ----
            var pView = ribbon.AddPage("Просмотр");
            var g = ribbon.AddGroup(pView, "Стили отображения");
            Ribbon.Btn(g, "2D Каркас", "2d", (s, e) => Set3D(false));
            b3D = Ribbon.Btn(g, "3D Просмотр", "3d", (s, e) => Set3D(true));

            g = ribbon.AddGroup(pView, "Инструменты");
            TB(g, "Фрагмент", "fragment", Tool.Fragment, "Выделите область — её можно скопировать или сохранить");
            Ribbon.Btn(g, "Копировать\nкак BMP", "bmp", (s, e) => CopyBmp(null));
            Ribbon.Btn(g, "Копировать\nкак EMF", "emf", (s, e) => CopyEmf());
            Ribbon.Btn(g, "Показать\nточку", "showpoint", (s, e) => ShowPoint());
            Ribbon.Btn(g, "Найти\nтекст", "findtext", (s, e) => FindText());

            g = ribbon.AddGroup(pView, "САПР файл");
            // Only the current view changes. Documents opened later take their background from
            // this toggle's state in OpenDoc.
            bDark = Toggle(g, "Чёрный\nфон", "dark", on =>
            {
                if (V != null) { V.Opt.Bg = on ? Color.Black : Color.White; V.Redraw(false); }
            });
            bMono = Toggle(g, "Ч/Б\nчертёж", "bw", on => { if (V != null) { V.Opt.Mono = on; V.Redraw(false); } });
            Ribbon.Btn(g, "Слои", "layers", (s, e) => { left.SelectedIndex = 1; });
            Ribbon.Btn(g, "Структура", "structure", (s, e) => { left.SelectedIndex = 2; });

            g = ribbon.AddGroup(pView, "Позиция");
            Ribbon.Btn(g, "Весь\nчертёж", "fit", (s, e) => V?.ZoomExtents(), "Показать всё (Home, двойной щелчок колесом)");
            // 1.25 and 0.8 are reciprocals, so one zoom in followed by one zoom out returns to the
            // same scale.
            Ribbon.Btn(g, "Увеличить", "zoomin", (s, e) => V?.ZoomBy(1.25, null));
            Ribbon.Btn(g, "Уменьшить", "zoomout", (s, e) => V?.ZoomBy(0.8, null));
            TB(g, "Рамкой", "zoomwin", Tool.ZoomWindow);
            TB(g, "Панорама", "pan", Tool.Pan);

            g = ribbon.AddGroup(pView, "Скрыть");
            bLw = Toggle(g, "Толщина\nлинии", "lineweight", on => { if (V != null) { V.Opt.ShowLw = on; V.Redraw(false); } }, "Отображать веса линий");
            // The sense is inverted: a checked button means dimensions are hidden.
            bDims = Toggle(g, "Размеры", "dim", on => { if (V != null) { V.Opt.HideDims = on; V.Redraw(false); } }, "Скрыть размеры");
            bText = Toggle(g, "Тексты", "text", on => { if (V != null) { V.Opt.HideText = on; V.Redraw(false); } }, "Скрыть тексты");

            g = ribbon.AddGroup(pView, "Измерение");
            TB(g, "Расстояние", "measure", Tool.MeasureDist);
            TB(g, "Длина\nполилинии", "polylen", Tool.MeasurePoly);
            TB(g, "Площадь", "area", Tool.MeasureArea);
            TB(g, "Угол", "angle", Tool.MeasureAngle);
            TB(g, "Объект", "object", Tool.MeasureObject, "Длина, площадь, радиус выбранного объекта");
            Ribbon.Btn(g, "Очистить", "clear", (s, e) => { if (V != null) V.ClearMeasure(); });

            // ---- РЕДАКТОР ----
            var pEd = ribbon.AddPage("Редактор");
            g = ribbon.AddGroup(pEd, "Выделение");
            TB(g, "Выбор", "select", Tool.Select);
            Ribbon.Btn(g, "Выделить\nвсё", "selectall", (s, e) => { if (V != null) V.SelectAll(); });
            Ribbon.Btn(g, "Отменить", "undo", (s, e) => { if (V != null) V.Undo(); });
            Ribbon.Btn(g, "Вернуть", "redo", (s, e) => { if (V != null) V.Redo(); });

            g = ribbon.AddGroup(pEd, "Рисование");
            TB(g, "Отрезок", "line", Tool.Line);
            TB(g, "Полилиния", "polyline", Tool.Polyline);
            TB(g, "Круг", "circle", Tool.Circle);
            TB(g, "Дуга", "arc", Tool.Arc3);
            TB(g, "Прямо-\nугольник", "rect", Tool.Rect);
            TB(g, "Текст", "text", Tool.Text);

            g = ribbon.AddGroup(pEd, "Редактирование");
            TB(g, "Перенести", "move", Tool.Move);
            TB(g, "Копировать", "copy", Tool.Copy);
            TB(g, "Повернуть", "rotate", Tool.Rotate);
            TB(g, "Масштаб", "scale", Tool.Scale);
            Ribbon.Btn(g, "Удалить", "delete", (s, e) => { if (V != null) V.DeleteSelection(); });

            g = ribbon.AddGroup(pEd, "Упорядочить");
            Ribbon.Btn(g, "Группа", "group", (s, e) => { if (V != null) V.GroupSelection(); }, "Сгруппировать (Ctrl+G)");
            Ribbon.Btn(g, "Расчленить", "ungroup", (s, e) => { if (V != null) V.Explode(); }, "Разгруппировать / расчленить блок (Ctrl+Shift+G)");

            g = ribbon.AddGroup(pEd, "Пометки");
            TB(g, "Облако", "cloud", Tool.MarkCloud);
            TB(g, "Рамка", "markrect", Tool.MarkRect);
            TB(g, "Стрелка", "arrow", Tool.MarkArrow);
            TB(g, "Текст", "marktext", Tool.MarkText);
            TB(g, "От руки", "freehand", Tool.MarkFree);
            Ribbon.Btn(g, "Удалить\nпометки", "clear", (s, e) => DeleteMarkups());

            // ---- 3D ----
            var p3 = ribbon.AddPage("3D Просмотр");
            g = ribbon.AddGroup(p3, "Стили отображения");
            // One button per Style3D value, labelled from the enum name. "_с_" becomes " с" plus a
            // line break, and any other underscore becomes a space; for example, a name X_с_Y
            // shows as "X с" over "Y". Each iteration captures its own st, so each button sets its
            // own style.
            foreach (Style3D st in Enum.GetValues(typeof(Style3D)))
            {
                Ribbon.Btn(g, st.ToString().Replace("_с_", " с\n").Replace('_', ' '), st == Style3D.Каркас ? "wire" : st == Style3D.Габариты ? "frame" : "3d",
                    (s, e) => { if (V != null) { V.V3.Style = st; V.Redraw(true); } });
            }
            g = ribbon.AddGroup(p3, "Навигация");
            var views = Ribbon.Drop(g, "Заданный\nвид", "views");
            // Each entry is "label|view key"; the key is passed to SetView. The items act only
            // while the view is in 3D mode.
            foreach (string v in new[] { "Вид сверху|top", "Вид снизу|bottom", "Вид слева|left", "Вид справа|right",
                "Вид спереди|front", "Вид сзади|back", "ЮЗ изометрия|sw", "ЮВ изометрия|se", "СВ изометрия|ne", "СЗ изометрия|nw" })
            {
                string[] parts = v.Split('|');
                views.DropDownItems.Add(parts[0], null, (s, e) => { if (V != null && V.Mode3D) { V.V3.SetView(parts[1]); V.Redraw(true); } });
            }
            Ribbon.Btn(g, "Весь\nчертёж", "fit", (s, e) => V?.ZoomExtents());

            g = ribbon.AddGroup(p3, "3D Сечение");
            // Turning the section on sends the stored axis index; turning it off sends -1.
            bSection = Toggle(g, "Сечение", "section", on =>
            {
                if (V != null) { V.V3.SectionAxis = on ? sectionAxisIdx : -1; V.Redraw(true); }
            });
            var drop = Ribbon.Drop(g, "Ось", "views");
            foreach (string a in new[] { "X", "Y", "Z" })
            {
                // Picking an axis always stores it. It is applied to the view at once only when
                // the section toggle is checked; otherwise it waits for the toggle.
                drop.DropDownItems.Add("Плоскость ⟂ " + a, null, (s, e) => { sectionAxisIdx = "XYZ".IndexOf(a); if (V != null && bSection.Checked) { V.V3.SectionAxis = sectionAxisIdx; V.Redraw(true); } });
            }
            Ribbon.Btn(g, "Обратная\nсторона", "rotate", (s, e) => { if (V != null) { V.V3.SectionFlip = !V.V3.SectionFlip; V.Redraw(true); } });
            sectionPos = new TrackBar { Minimum = 0, Maximum = 100, Value = 50, Width = 150, TickFrequency = 10, AutoSize = false, Height = 30, BackColor = Theme.RibbonBg };
            sectionPos.ValueChanged += (s, e) => { if (V != null) { V.V3.SectionPos = sectionPos.Value / 100.0; V.Redraw(true); } };
            // The TrackBar is not a ToolStrip item, so it is wrapped in a ToolStripControlHost to
            // sit inside the ribbon group.
            g.Items.Add(new ToolStripControlHost(sectionPos) { AutoSize = false, Width = 150, Height = 60 });

            g = ribbon.AddGroup(p3, "Измерение");
            TB(g, "Расстояние", "measure", Tool.Pick3D);
            TB(g, "Площадь\nграни", "area", Tool.Face3D);
            Ribbon.Btn(g, "Очистить", "clear", (s, e) => { if (V != null) V.ClearMeasure(); });

            // ---- ДОПОЛНИТЕЛЬНО ----
            var pMore = ribbon.AddPage("Дополнительно");
            g = ribbon.AddGroup(pMore, "Инструменты");
            // The current document is passed to the compare window only when its FileName exists
            // on disk. Samples opened from memory start the comparison empty.
            Ribbon.Btn(g, "Сравнение", "compare", (s, e) => CompareForm.Start(this, V != null && File.Exists(V.Doc.FileName) ? V.Doc.FileName : null), "Сравнить два чертежа DXF");
            Ribbon.Btn(g, "Групповая\nобработка", "batch", (s, e) => Batch());
            Ribbon.Btn(g, "Эскизы", "thumbs", (s, e) => Thumbs());
            Ribbon.Btn(g, "Командная\nстрока", "cmdline", (s, e) => { cmdPanel.Visible = !cmdPanel.Visible; if (cmdPanel.Visible) cmdIn.Focus(); });
            g = ribbon.AddGroup(pMore, "Привязка");
            // Setting Checked in code does not raise the status toggle's Click, so these buttons
            // also push the new state into the view themselves.
            Ribbon.Btn(g, "Привязка\n(F3)", "showpoint", (s, e) => { tgSnap.Checked = !tgSnap.Checked; if (V != null) V.OSnap = tgSnap.Checked; });
            Ribbon.Btn(g, "Орто\n(F8)", "grid", (s, e) => { tgOrtho.Checked = !tgOrtho.Checked; if (V != null) V.Ortho = tgOrtho.Checked; });

            // ---- ВЫВОД ----
            var pOut = ribbon.AddPage("Вывод");
            g = ribbon.AddGroup(pOut, "Полная версия");
            Ribbon.Btn(g, "Купить", "buy", (s, e) => Demo.OpenBuyPage(), "Купить полную версию на britelor.ru");
            Ribbon.Btn(g, "Что даёт\nлицензия", "help", (s, e) => Demo.ShowBuy(this));
        }
        #endregion

        #region Documents

        private void OpenDialog()
        {
            using (var d = new OpenFileDialog { Filter = Importers.Filter, Multiselect = true })
            {
                // Multiselect is on; each chosen file is opened in its own tab, in the order the
                // dialog returns them.
                if (d.ShowDialog(this) == DialogResult.OK) foreach (string f in d.FileNames) OpenFile(f);
            }
        }

        public void OpenFile(string path)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                stHint.Text = "Открытие " + path + "…";
                // DoEvents lets the status bar repaint the hint before Importers.Open blocks the
                // UI thread.
                Application.DoEvents();
                CadDoc d = Importers.Open(path);
                OpenDoc(d);
                // Objects the importer could not show are counted in the log, together with at
                // most six of their type names.
                if (d.Unsupported > 0)
                    Log("Не отображено объектов: " + d.Unsupported + " (" + string.Join(", ", d.UnsupportedTypes.Keys.Take(6)) + ")");
            }
            catch (Exception ex)
            {
                // Any import failure becomes a message box naming only the file, not the full
                // path. The finally block restores the cursor either way.
                MessageBox.Show(this, "Не удалось открыть «" + Path.GetFileName(path) + "»:\n\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            finally { Cursor = Cursors.Default; }
        }

        private void OpenDoc(CadDoc d)
        {
            // The trailing spaces leave room on the tab header. UpdateTitle rewrites the header
            // with the same padding.
            var page = new TabPage(d.Title + "   ") { ToolTipText = d.FileName };
            var v = new CadViewControl { Dock = DockStyle.Fill };
            var lb = new ToolStrip { Dock = DockStyle.Bottom, GripStyle = ToolStripGripStyle.Hidden, Renderer = new FlatRenderer(), BackColor = Theme.Panel };
            page.Controls.Add(v); page.Controls.Add(lb);
            // V reads the view back from this Tag, so the Tag must stay set for the tab's whole
            // life.
            page.Tag = v;
            // The new view inherits background and lineweight display from the current toggle
            // states; a toggle that does not exist yet counts as off.
            v.Opt.Bg = bDark != null && bDark.Checked ? Color.Black : Color.White;
            v.Opt.ShowLw = bLw != null && bLw.Checked;
            v.SetDoc(d);

            // These handlers capture this tab's view v rather than reading V, so each one reacts
            // to its own document's events.
            v.SelectionChanged += (s, e) => OnSelection();
            v.Hint += h => stHint.Text = h;
            // Each measurement goes to the measure panel, brings that panel's tab (index 3)
            // forward, and is echoed to the command log.
            v.MeasureResult += r => { measure.Add(r); left.SelectedIndex = 3; Log(r); };
            v.CursorMoved += p => stCoords.Text = string.Format("X: {0:0.####}   Y: {1:0.####}", p.X, p.Y);
            // The layer list is refilled only while the layers panel is visible; OnDocSwitched
            // fills it on tab changes anyway.
            v.DocChanged += (s, e) => { UpdateTitle(); if (layers.Visible) layers.Fill(v); };
            v.ToolChanged += (s, e) =>
            {
                foreach (var kv in toolButtons) kv.Value.Checked = kv.Key == v.Tool;
                tgSnap.Checked = v.OSnap; tgOrtho.Checked = v.Ortho;
            };
            v.FragmentSelected += b => Fragment(v, b);
            v.AskText += (t, def) => Ask(t, def);

            docs.TabPages.Add(page);
            docs.SelectedTab = page;
            OnDocSwitched();
            // Zoom to extents is posted to the message queue, so it runs after the new tab has
            // been added and sized, not against a view with no size yet.
            BeginInvoke(new Action(() => v.ZoomExtents()));
        }

        private void CloseDoc(TabPage p)
        {
            // The page is removed before it is disposed, and its view is disposed with it. If it
            // was the last tab, OnDocSwitched then sees a null V and clears the panels.
            docs.TabPages.Remove(p);
            p.Dispose();
            OnDocSwitched();
        }

        private void OnDocSwitched()
        {
            var v = V;
            // The panels' Fill methods receive V even when it is null, which is how they empty
            // themselves after the last tab closes.
            layers.Fill(v);
            structure.Fill(v);
            UpdateLayoutBar();
            UpdateTitle();
            OnSelection();
            if (v != null)
            {
                // Derived from brightness rather than stored: black (0) checks the button and
                // white (1.0) clears it.
                bDark.Checked = v.Opt.Bg.GetBrightness() < 0.5f;
                bMono.Checked = v.Opt.Mono;
                bLw.Checked = v.Opt.ShowLw;
                bDims.Checked = v.Opt.HideDims;
                bText.Checked = v.Opt.HideText;
                tgSnap.Checked = v.OSnap; tgOrtho.Checked = v.Ortho;
                // Index 2 is the third ribbon page added in BuildRibbon, the 3D page.
                if (v.Mode3D) ribbon.Select(2);
            }
        }

        private void UpdateLayoutBar()
        {
            var v = V;
            if (v == null) return;
            // The bottom ToolStrip that OpenDoc added to this tab holds one button per layout.
            var lb = docs.SelectedTab.Controls.OfType<ToolStrip>().FirstOrDefault();
            if (lb == null) return;
            lb.Items.Clear();
            for (int i = 0; i < v.Doc.Layouts.Count; i++)
            {
                // idx is copied per iteration, so each click handler switches to its own layout
                // and not to the final loop value.
                int idx = i;
                // The first layout gets no icon. The button for the current layout is checked only
                // while the view is not in 3D mode.
                var b = new ToolStripButton(v.Doc.Layouts[i].Name, i == 0 ? null : Icons.Get("layout", 16)) { Checked = (i == v.LayoutIndex && !v.Mode3D), CheckOnClick = false };
                // Clicking a layout leaves 3D mode, then rebuilds the bar so the check mark moves
                // and refreshes the structure panel and title.
                b.Click += (s, e) => { v.Mode3D = false; v.SetLayout(idx); UpdateLayoutBar(); structure.Fill(v); UpdateTitle(); };
                lb.Items.Add(b);
            }
            if (v.Doc.Is3D)
            {
                var b = new ToolStripButton("3D", Icons.Get("3d", 16)) { Checked = v.Mode3D };
                b.Click += (s, e) => Set3D(true);
                lb.Items.Add(b);
            }
        }

        private void Set3D(bool on)
        {
            var v = V; if (v == null) return;
            // 3D mode is refused with a hint when the document has no 3D content. Turning it off
            // always succeeds.
            if (on && !v.Doc.Is3D) { stHint.Text = "В этом документе нет 3D-объектов (3DFACE, сети, STL/OBJ)."; return; }
            v.Mode3D = on;
            // Turning 3D on loads the document mesh into the 3D view and brings the 3D ribbon page
            // forward.
            if (on) { v.V3.SetMesh(v.Doc.Mesh); ribbon.Select(2); }
            // The tool always resets to Select, and the view zooms to the extents of the new mode.
            v.SetTool(Tool.Select);
            v.ZoomExtents();
            UpdateLayoutBar();
            UpdateTitle();
        }

        #endregion

        #region Tabs

        private void UpdateTitle()
        {
            var v = V;
            if (v == null) { Text = AppTitle; stFile.Text = ""; stCount.Text = ""; return; }
            // An asterisk after the title marks unsaved changes; ExportAs clears it after a DXF
            // save.
            Text = AppTitle + " - [" + v.Doc.Title + (v.Modified ? " *" : "") + "]";
            stFile.Text = v.Doc.Title;
            // Counts triangles in 3D mode and entities of the current layout otherwise. "N0"
            // groups thousands by the current culture, so 12345 shows as "12,345" or "12 345".
            stCount.Text = v.Mode3D ? (v.Doc.Mesh.TriCount.ToString("N0") + " треуг.") : (v.CurLayout.Entities.Count.ToString("N0") + " объектов");
            docs.SelectedTab.Text = v.Doc.Title + (v.Modified ? " *" : "") + "   ";
        }

        private void OnSelection()
        {
            var v = V;
            if (v == null) { props.SelectedObject = null; return; }
            var sel = v.Selection;
            // With nothing selected, the grid shows a DocInfo for the whole document instead of
            // going blank.
            if (sel.Count == 0) props.SelectedObject = new DocInfo(v);
            else props.SelectedObjects = sel.Take(500).Cast<object>().ToArray();
            // The undo baseline for property edits is re-cloned on every selection change, capped
            // at the same 500 items the grid shows.
            before = sel.Take(500).Select(x => x.Clone()).ToList();
            if (sel.Count > 0)
            {
                stHint.Text = sel.Count == 1 ? (sel[0].Type + " [" + sel[0].Layer + "]") : ("Выделено объектов: " + sel.Count);
                // Selecting exactly one object brings the properties tab forward; multiple
                // selections leave the current tab alone.
                if (left.SelectedIndex != 0 && sel.Count == 1) left.SelectedIndex = 0;
            }
        }

        private string Ask(string title, string def)
        {
            using (Form dlg = FormUtil.Dialog(title, 420, 150))
            {
                var t = new TextBox { Left = 12, Top = 16, Width = 380, Text = def ?? "" };
                dlg.Controls.Add(t);
                FormUtil.OkCancel(dlg, 56);
                // Returns the typed text on OK and null on cancel, so callers can tell an empty
                // answer from a cancelled one.
                return dlg.ShowDialog(this) == DialogResult.OK ? t.Text : null;
            }
        }

        private void Log(string s)
        {
            cmdLog.AppendText(s + Environment.NewLine);
        }
        #endregion

        #region Export

        private bool ExportAs(int fmt)
        {
            // Returns true only after a successful save. A Demo.Block refusal, no document, a
            // cancelled dialog, cancelled options or an exception all return false.
            if (Demo.Block(this, "Сохранение и экспорт")) return false;
            var v = V; if (v == null) return false;
            using (var d = new SaveFileDialog { Filter = Exporter.FilterAll, FilterIndex = fmt < 0 ? 1 : fmt + 1, FileName = Path.GetFileNameWithoutExtension(v.Doc.Title) })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return false;
                string ext = Path.GetExtension(d.FileName).ToLowerInvariant();
                var opt = new ExportOptions { Bg = v.Opt.Bg, UseLineWeights = v.Opt.ShowLw || ext == ".pdf" };
                if (ext != ".dxf")
                {
                    // For any format other than DXF, the options panel's result replaces the
                    // options built above entirely. Cancelling it aborts the export.
                    opt = ExportOptionsPanel.Ask(this, "Параметры: " + ext.TrimStart('.').ToUpperInvariant());
                    if (opt == null) return false;
                }
                try
                {
                    Cursor = Cursors.WaitCursor;
                    Exporter.Save(v.Doc, v.LayoutIndex, d.FileName, opt);
                    // Only a DXF save clears the modified marker; other formats count as exports
                    // and leave the document marked as changed.
                    if (ext == ".dxf") { v.Modified = false; UpdateTitle(); }
                    stHint.Text = "Сохранено: " + d.FileName;
                    Log("Сохранено: " + d.FileName);
                    return true;
                }
                catch (Exception ex) { MessageBox.Show(this, "Ошибка сохранения:\n" + ex.Message, AppTitle); return false; }
                finally { Cursor = Cursors.Default; }
            }
        }
        #endregion

        #region Print

        private void Print(bool preview)
        {
            if (Demo.Block(this, "Печать")) return;
            var v = V; if (v == null) return;
            var pd = new CadPrinter();
            pd.Jobs.Add(new CadPrinter.Job { Doc = v.Doc, Layout = v.LayoutIndex });
            var ext = v.Doc.Extents(v.LayoutIndex);
            // Landscape when the extents are invalid or the drawing is at least as wide as it is
            // tall. For example, 420×297 gives landscape and 297×420 gives portrait.
            pd.DefaultPageSettings.Landscape = !ext.Valid || ext.Width >= ext.Height;
            if (!CadPrinter.Setup(this, pd)) return;
            if (pd.Mode == PrintMode.Текущий_вид)
            {
                // Screen Y grows downward, so the bottom-left pixel (0, Height) maps to the world
                // minimum and the top-right pixel (Width, 0) maps to the maximum.
                pd.Jobs[0].Region = new BBox { MinX = v.ToWorld(new Point(0, v.Height)).X, MinY = v.ToWorld(new Point(0, v.Height)).Y, MaxX = v.ToWorld(new Point(v.Width, 0)).X, MaxY = v.ToWorld(new Point(v.Width, 0)).Y, Valid = true };
            }
            try
            {
                if (preview)
                {
                    using (var d = new PrintPreviewDialog { Document = pd, Width = 1100, Height = 800, UseAntiAlias = true })
                    {
                        // For multi-sheet printing, the preview shows a grid of at most 4 columns
                        // by 3 rows, even when there are more sheets.
                        if (pd.Cols * pd.Rows > 1) if (pd.Mode == PrintMode.На_нескольких_листах) { d.PrintPreviewControl.Columns = Math.Min(4, pd.Cols); d.PrintPreviewControl.Rows = Math.Min(3, pd.Rows); }
                        d.ShowDialog(this);
                    }
                }
                else
                {
                    using (var d = new PrintDialog { Document = pd, UseEXDialog = true })
                        if (d.ShowDialog(this) == DialogResult.OK) pd.Print();
                }
            }
            catch (Exception ex) { MessageBox.Show(this, "Печать недоступна:\n" + ex.Message, AppTitle); }
        }

        private void Batch()
        {
            if (Demo.Block(this, "Групповая конвертация и печать")) return;
            var files = new List<string>();
            // The batch window starts with the current file only when the document came from an
            // existing file on disk.
            if (V != null && File.Exists(V.Doc.FileName)) files.Add(V.Doc.FileName);
            using (var f = new BatchForm(files)) f.ShowDialog(this);
        }

        private void Thumbs()
        {
            string dir = V != null && File.Exists(V.Doc.FileName) ? Path.GetDirectoryName(V.Doc.FileName) : null;
            // Shown modeless. Opening a file from the thumbnails brings the main window back in
            // front.
            var f = new ThumbsForm(dir);
            f.OpenFile += path => { OpenFile(path); Activate(); };
            f.Show(this);
        }

        private void FindText()
        {
            if (V == null) return;
            new FindTextForm(V).Show(this);
        }

        private void ShowPoint()
        {
            if (V == null) return;
            string p = Ask("Показать точку (X; Y)", "0; 0");
            if (p == null) return;
            try
            {
                // Accepts semicolons or spaces as separators and commas as decimal marks. For
                // example, "1,5; 20" parses to 1.5 and 20. A parse error, or fewer than two
                // numbers, is caught below and reported in the status bar.
                var a = p.Split(new[] { ';', ' ' }).Where(x => x.Length > 0).Select(x => double.Parse(x.Replace(',', '.'), CultureInfo.InvariantCulture)).ToArray();
                V.ShowMarker(new Pt(a[0], a[1]));
            }
            catch { stHint.Text = "Неверные координаты."; }
        }

        private void DeleteMarkups()
        {
            var v = V; if (v == null) return;
            // Markups are the entities on the layer named "ПОМЕТКИ" in the current layout only.
            var marks = v.CurLayout.Entities.Where(e => e.Layer == "ПОМЕТКИ").ToList();
            if (marks.Count == 0) { stHint.Text = "Пометок нет."; return; }
            // The markups replace the current selection so that removal goes through the view's
            // normal delete path.
            v.Selection.Clear(); v.Selection.AddRange(marks); v.DeleteSelection();
        }

        private void Fragment(CadViewControl v, BBox b)
        {
            var menu = new ContextMenuStrip
            {
                Items =
                {
                    { "Копировать фрагмент как BMP", Icons.Get("bmp", 20), (s, e) => CopyBmp(b) },
                    { "Сохранить фрагмент как PNG…", Icons.Get("png", 20), (s, e) =>
                        {
                            using (var d = new SaveFileDialog { Filter = "PNG|*.png", FileName = "Фрагмент.png" })
                            {
                                if (d.ShowDialog(this) == DialogResult.OK)
                                    using (var bmp = Exporter.RenderBitmap(v.Doc, v.LayoutIndex, 2400, (int)Math.Min(8000, Math.Max(16.0, 2400.0 * b.Height / Math.Max(b.Width, 1e-9))), new ExportOptions { Bg = v.Opt.Bg }, b))
                                        bmp.Save(d.FileName, System.Drawing.Imaging.ImageFormat.Png);
                            }
                        } },
                    { "Показать фрагмент", Icons.Get("zoomwin", 20), (s, e) => v.ZoomTo(b, 1.02) },
                    { "Печать фрагмента…", Icons.Get("print", 20), (s, e) =>
                        {
                            var pd = new CadPrinter();
                            pd.Jobs.Add(new CadPrinter.Job { Doc = v.Doc, Layout = v.LayoutIndex, Region = b });
                            using (var pp = new PrintPreviewDialog { Document = pd, Width = 1000, Height = 750 }) pp.ShowDialog(this);
                        } },
                }
            };
            // The menu opens at the mouse position, where the fragment rectangle was just
            // finished.
            menu.Show(Cursor.Position);
        }

        private void CopyBmp(BBox? region)
        {
            if (Demo.Block(this, "Копирование в буфер обмена")) return;
            var v = V; if (v == null) return;
            if (v.Mode3D)
            {
                // 3D mode copies the on-screen pixels as they are instead of re-rendering the
                // drawing.
                using (var bmp = new Bitmap(v.Width, v.Height)) { v.DrawToBitmap(bmp, new Rectangle(0, 0, v.Width, v.Height)); Clipboard.SetImage(bmp); }
                stHint.Text = "Вид скопирован.";
                return;
            }
            // With no region, the box is the visible view in world coordinates, built the same way
            // as in Print.
            BBox b = region ?? new BBox { MinX = v.ToWorld(new Point(0, v.Height)).X, MinY = v.ToWorld(new Point(0, v.Height)).Y, MaxX = v.ToWorld(new Point(v.Width, 0)).X, MaxY = v.ToWorld(new Point(v.Width, 0)).Y, Valid = true };
            // A visible-view copy uses the window's pixel width; a fragment is rendered 2000
            // pixels wide. For example, an 800-pixel view over a 200×100 world box gives a height
            // of 400, capped at 8000.
            int w = region != null ? 2000 : v.Width;
            int h = (int)Math.Max(16.0, w * b.Height / Math.Max(b.Width, 1e-9));
            using (var bmp = Exporter.RenderBitmap(v.Doc, v.LayoutIndex, w, Math.Min(h, 8000), new ExportOptions { Bg = v.Opt.Bg, Palette = v.Opt.Mono ? Palette.Чёрно_белая : Palette.Цветная }, b))
                Clipboard.SetImage(bmp);
            stHint.Text = "Изображение скопировано в буфер обмена (BMP).";
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool OpenClipboard(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool EmptyClipboard();
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr SetClipboardData(uint f, IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool CloseClipboard();
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern IntPtr CopyEnhMetaFile(IntPtr metaRef, IntPtr file);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern bool DeleteEnhMetaFile(IntPtr h);

        private void CopyEmf()
        {
            var v = V; if (v == null || v.Mode3D) return;
            string tmp = Path.Combine(Path.GetTempPath(), "cadview_clip.emf");
            // Always written with a white background, whatever the view's background is.
            Exporter.SaveEmf(v.Doc, v.LayoutIndex, tmp, new ExportOptions { Bg = Color.White });
            using (var mf = new Metafile(tmp))
            {
                // After GetHenhmetafile, the Metafile object no longer owns the handle. A separate
                // in-memory copy is made for the clipboard, and the original handle is deleted
                // here.
                IntPtr href = mf.GetHenhmetafile();
                IntPtr copy = CopyEnhMetaFile(href, IntPtr.Zero);
                DeleteEnhMetaFile(href);
                // Once SetClipboardData succeeds, the clipboard owns the copy. If the clipboard
                // cannot be opened, the copy is deleted so it is not left behind.
                if (OpenClipboard(this.Handle)) { EmptyClipboard(); SetClipboardData(14 /*CF_ENHMETAFILE*/, copy); CloseClipboard(); }
                else DeleteEnhMetaFile(copy);
            }
            stHint.Text = "Чертёж скопирован в буфер обмена как EMF (вставляется в Word векторно).";
        }
        #endregion

        #region Commands

        private void RunCommand(string text)
        {
            var v = V;
            text = text.Trim();
            Log("Команда: " + text);
            if (v == null) return;
            // While a drawing tool is active, the text first goes to InputValue as point or number
            // input; only text it rejects is treated as a command. Empty text also reaches
            // InputValue before the empty check below.
            if (v.Tool != Tool.Select && v.InputValue(text)) { v.Focus(); return; }
            if (text.Length == 0) return;
            // Splits at the first space only, so "LAYER A OFF" gives the command "LAYER" and the
            // rest "A OFF".
            var p = text.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var cmd = p[0].ToUpperInvariant();
            var rest = p.Length > 1 ? p[1].Trim() : "";
            Tool t;
            if (cmdTools.TryGetValue(cmd, out t)) { v.SetTool(t); cmdIn.Focus(); return; }
            switch (cmd)
            {
                case "ZOOM": case "Z": case "ПОКАЗАТЬ":
                    // "ZOOM W" or "ZOOM Р" starts window zoom; any other argument, or none, zooms
                    // to extents.
                    if (rest.StartsWith("W", StringComparison.OrdinalIgnoreCase) || rest.StartsWith("Р", StringComparison.OrdinalIgnoreCase))
                        v.SetTool(Tool.ZoomWindow);
                    else v.ZoomExtents();
                    break;
                case "ERASE": case "E": case "СТЕРЕТЬ": v.DeleteSelection(); break;
                case "EXPLODE": case "X": case "РАСЧЛЕНИТЬ": case "UNGROUP": case "РАЗГРУППИРОВАТЬ":
                    v.Explode(); break;
                case "GROUP": case "G": case "ГРУППА": v.GroupSelection(); break;
                case "UNDO": case "U": case "ОТМЕНИТЬ": v.Undo(); break;
                case "REDO": case "ВЕРНУТЬ": v.Redo(); break;
                case "LAYER": case "LA": case "СЛОЙ":
                {
                    // "LAYER name OFF" (or ВЫК…) turns the layer off, and any other second word,
                    // such as ON, turns it back on. "LAYER name" makes it the current layer. A
                    // bare "LAYER" splits into one empty string and brings the layers tab forward.
                    var pr = rest.Split(' ');
                    if (pr.Length >= 2)
                    {
                        Layer l = v.Doc.GetLayer(pr[0]);
                        bool off = pr[1].ToUpperInvariant().StartsWith("OF") || pr[1].ToUpperInvariant().StartsWith("ВЫК");
                        l.Off = off; layers.Fill(v); v.Redraw(false);
                    }
                    else if (pr.Length == 1 && pr[0].Length > 0) { v.CurrentLayer = pr[0]; v.Doc.GetLayer(pr[0]); Log("Текущий слой: " + pr[0]); }
                    else left.SelectedIndex = 1;
                    break;
                }
                case "FIND": case "НАЙТИ": FindText(); break;
                case "SAVEAS": case "СОХРАНИТЬКАК": ExportAs(-1); break;
                case "PLOT": case "PRINT": case "ПЕЧАТЬ": Print(false); break;
                case "COMPARE": case "СРАВНИТЬ": CompareForm.Start(this, v.Doc.FileName); break;
                case "OPEN": case "ОТКРЫТЬ": OpenDialog(); break;
                case "HELP": case "?": case "СПРАВКА":
                    Log("Команды: LINE PLINE CIRCLE ARC RECT TEXT MOVE COPY ROTATE SCALE ERASE EXPLODE GROUP DIST AREA ZOOM [E|W] PAN UNDO REDO LAYER имя [ON|OFF] FIND SAVEAS PRINT COMPARE OPEN");
                    Log("Ввод точек: x;y   @dx;dy   @длина<угол   число — длина/радиус/угол. Enter — завершить.");
                    break;
                default: Log("Неизвестная команда. HELP — список команд."); break;
            }
        }
        #endregion

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var v = V;
            // Shortcuts are skipped while typing in any text box, including one nested in a
            // container control, the property grid or the command input, so Ctrl+C and Ctrl+A keep
            // their text meaning there.
            bool inText = (ActiveControl is TextBoxBase) || (ActiveControl is ContainerControl cc && cc.ActiveControl is TextBoxBase) || (props.ContainsFocus) || cmdIn.Focused;
            if (v != null && !inText)
            {
                switch (keyData)
                {
                    case Keys.Control | Keys.Z: v.Undo(); return true;
                    case Keys.Control | Keys.Y: v.Redo(); return true;
                    case Keys.Control | Keys.A: v.SelectAll(); return true;
                    case Keys.Control | Keys.G: v.GroupSelection(); return true;
                    case Keys.Control | Keys.Shift | Keys.G: v.Explode(); return true;
                    case Keys.Control | Keys.F: FindText(); return true;
                    case Keys.Control | Keys.C: CopyBmp(null); return true;
                    default:
                        // A plain letter typed while the command panel is visible and the view has
                        // focus starts a command. Keys.A through Keys.Z equal the ASCII codes of
                        // 'A' through 'Z', so the cast yields the uppercase letter. A modifier
                        // such as Shift pushes keyData above Keys.Z, so those keys are not
                        // captured.
                        if (cmdPanel.Visible && v.Focused && keyData >= Keys.A && keyData <= Keys.Z)
                        {
                            cmdIn.Focus(); cmdIn.Text = ((char)keyData).ToString(); cmdIn.SelectionStart = 1;
                            return true;
                        }
                        break;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void About()
        {
            MessageBox.Show(this,
                "CADView 1.0 — просмотр, редактирование и конвертация чертежей.\n\n" +
                "Открытие: DXF (все версии, ASCII и двоичный), DWG (через ODA File Converter), PDF (векторы → объекты), PLT/HPGL, STL, OBJ, растровые изображения.\n" +
                "Сохранение: PDF (вектор), DXF R12, SVG, PNG, JPG, BMP, TIFF, GIF, EMF, PLT, G-код.\n\n" +
                "Мышь: колесо — масштаб, средняя кнопка — панорама (двойной щелчок — весь чертёж), в 3D левая кнопка — вращение.\n" +
                "Клавиши: Esc, Enter, Del, F3 привязка, F8 орто, Home, Ctrl+Z/Y, Ctrl+A, Ctrl+F поиск, Ctrl+C копировать изображение.",
                "О программе", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
