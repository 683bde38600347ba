/*
 * Collects drawing files into a list, then either converts each one to the chosen output format on
 * a background worker or queues them all as print jobs. AddFiles keeps each full path in the
 * item's Tag, and Run and BatchPrint read paths only from there. Run captures the paths, export
 * options, extension and folder on the UI thread before the worker starts, and the worker reports
 * through Log, which hands each line back to the UI thread. The Start button becomes Stop while a
 * run is busy. BatchPrint opens every file synchronously, then shows the print parameters dialog
 * and the printer dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CadView
{
    /// <summary>Групповая обработка: пачка файлов → выбранный формат вывода.</summary>
    public class BatchForm : Form
    {
        readonly ListView files = new ListView { View = View.Details, FullRowSelect = true, Left = 12, Top = 30, Width = 560, Height = 300, HideSelection = false };
        readonly ComboBox format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 110, Top = 345, Width = 260 };
        readonly TextBox outDir = new TextBox { Left = 110, Top = 378, Width = 370 };
        readonly ProgressBar bar = new ProgressBar { Left = 12, Top = 450, Width = 560, Height = 18 };
        readonly TextBox log = new TextBox { Left = 12, Top = 476, Width = 900, Height = 110, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, Font = new Font("Consolas", 8.5f) };
        readonly ExportOptionsPanel opts = new ExportOptionsPanel { Left = 590, Top = 8 };
        readonly Button start = new Button { Text = "Старт", Left = 12, Top = 412, Width = 110, Height = 28 };
        readonly Button print = new Button { Text = "Пакетная печать…", Left = 130, Top = 412, Width = 150, Height = 28 };
        readonly Button open = new Button { Text = "Открыть папку", Left = 288, Top = 412, Width = 120, Height = 28 };
        /// <summary>
        /// Null until the first run and recreated by every Run; Run checks IsBusy so that a second
        /// click cancels the run instead of starting another.
        /// </summary>
        BackgroundWorker worker;

        public BatchForm(IEnumerable<string> initial)
        {
            Text = "Групповая обработка"; Width = 940; Height = 640;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9f);
            MinimizeBox = false; ShowInTaskbar = false;
            FormUtil.L(this, "Файлы ввода:", 12, 6, 150);
            files.Columns.Add("Имя", 400); files.Columns.Add("Тип", 60); files.Columns.Add("Размер", 80, HorizontalAlignment.Right);
            var add = new Button { Text = "Добавить файлы…", Left = 110, Top = 2, Width = 130 };
            var addDir = new Button { Text = "Добавить папку…", Left = 245, Top = 2, Width = 130 };
            var del = new Button { Text = "Удалить", Left = 380, Top = 2, Width = 90 };
            var clr = new Button { Text = "Очистить", Left = 475, Top = 2, Width = 97 };
            Controls.AddRange(new Control[] { files, add, addDir, del, clr, format, outDir, bar, log, opts, start, print, open });
            FormUtil.L(this, "Формат вывода:", 12, 345, 95); FormUtil.L(this, "Папка вывода:", 12, 378, 95);
            var browse = new Button { Text = "Обзор…", Left = 486, Top = 376, Width = 86 };
            Controls.Add(browse);
            // Only the part before the first '|' is shown. Run passes format.SelectedIndex to
            // Exporter.ExtOf, so the order of the combo items must match Exporter.Formats.
            foreach (var f in Exporter.Formats) format.Items.Add(f.Split('|')[0]);
            format.SelectedIndex = 0;
            outDir.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "CADView");

            add.Click += (s, e) => { using (var ofd = new OpenFileDialog { Multiselect = true, Filter = Importers.Filter }) if (ofd.ShowDialog(this) == DialogResult.OK) AddFiles(ofd.FileNames); };
            // GetFiles collects the whole tree before the Supported filter runs, so an error in
            // any subfolder aborts the whole add and only logs the message.
            addDir.Click += (s, e) => { using (var fb = new FolderBrowserDialog { Description = "Папка с чертежами (включая вложенные)" })
                if (fb.ShowDialog(this) == DialogResult.OK)
                    try { AddFiles(Directory.GetFiles(fb.SelectedPath, "*.*", SearchOption.AllDirectories).Where(Importers.Supported)); } catch (Exception x) { Log(x.Message); } };
            // The selection is copied first, because removing items while enumerating
            // SelectedItems would change the collection being iterated.
            del.Click += (s, e) => { foreach (ListViewItem i in files.SelectedItems.Cast<ListViewItem>().ToList()) files.Items.Remove(i); };
            clr.Click += (s, e) => files.Items.Clear();
            browse.Click += (s, e) => { using (var fb = new FolderBrowserDialog { SelectedPath = outDir.Text }) if (fb.ShowDialog(this) == DialogResult.OK) outDir.Text = fb.SelectedPath; };
            // The folder is created first so that Process.Start has something to open; any failure
            // is ignored.
            open.Click += (s, e) => { try { Directory.CreateDirectory(outDir.Text); Process.Start(outDir.Text); } catch { } };
            start.Click += (s, e) => Run();
            print.Click += (s, e) => BatchPrint();

            if (initial != null) AddFiles(initial);
        }

        void AddFiles(IEnumerable<string> list)
        {
            // Duplicates are checked only against paths already in the list when the call starts,
            // compared case-insensitively.
            var have = new HashSet<string>(files.Items.Cast<ListViewItem>().Select(i => (string)i.Tag), StringComparer.OrdinalIgnoreCase);
            foreach (string f in list)
                if (!have.Contains(f) && Importers.Supported(f))
                {
                    // An unreadable size stays 0. Integer division shows whole kilobytes, so 1536
                    // bytes displays as "1 КБ" and a 900-byte file as "0 КБ".
                    long sz = 0; try { sz = new FileInfo(f).Length; } catch { }
                    files.Items.Add(new ListViewItem(new[] { f, Path.GetExtension(f).TrimStart('.').ToUpperInvariant(), (sz / 1024).ToString("N0") + " КБ" }) { Tag = f });
                }
        }

        void Log(string s)
        {
            // The worker calls this from its own thread. BeginInvoke posts the append to the UI
            // thread without blocking the worker.
            if (InvokeRequired) { BeginInvoke(new Action(() => Log(s))); return; }
            log.AppendText(s + Environment.NewLine);
        }

        void Run()
        {
            // Cancellation is checked only between files, so the file being converted still
            // finishes.
            if (worker != null && worker.IsBusy) { worker.CancelAsync(); return; }
            // The worker uses these captured values and never reads controls.
            var list = files.Items.Cast<ListViewItem>().Select(i => (string)i.Tag).ToList();
            if (list.Count == 0) { Log("Добавьте файлы."); return; }
            var o = opts.Get();
            string ext = Exporter.ExtOf(format.SelectedIndex), dir = outDir.Text;
            try { Directory.CreateDirectory(dir); } catch (Exception x) { Log("Папка вывода: " + x.Message); return; }
            bar.Maximum = list.Count; bar.Value = 0; start.Text = "Стоп";
            worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            // ok and fail are incremented on the worker thread and read in RunWorkerCompleted,
            // after DoWork has ended.
            int ok = 0, fail = 0;
            // Holds the output paths of this run, so two sources with the same base name do not
            // overwrite each other: a\plan.dwg and b\plan.dwg become plan.pdf and then plan_1.pdf.
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            worker.DoWork += (s, e) =>
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (worker.CancellationPending) { Log("Остановлено."); return; }
                    string src = list[i];
                    try
                    {
                        var doc = Importers.Open(src);
                        string p = Path.Combine(dir, Path.GetFileNameWithoutExtension(src) + ext); int n = 1;
                        // Because && binds tighter than ||, a name is skipped if this run already
                        // wrote it, or if it exists and is the source file itself. Other existing
                        // files are overwritten. For example, with C:\d\x.dxf as the source, C:\d
                        // as the folder and .dxf as the extension, the output becomes x_1.dxf.
                        while (written.Contains(p) || File.Exists(p) && string.Equals(Path.GetFullPath(p), Path.GetFullPath(src), StringComparison.OrdinalIgnoreCase))
                            p = Path.Combine(dir, Path.GetFileNameWithoutExtension(src) + "_" + n++ + ext);
                        written.Add(p);
                        Exporter.Save(doc, 0, p, o);
                        // ok is counted only when both Open and Save succeeded; any exception goes
                        // to the catch and counts as fail.
                        Log("OK   " + Path.GetFileName(src) + "  →  " + p); ok++;
                    }
                    catch (Exception x) { Log("ОШИБКА " + Path.GetFileName(src) + ": " + x.Message); fail++; }
                    // Reports the count of files processed rather than a percentage, because
                    // bar.Maximum equals list.Count. Progress is reported after failures too.
                    worker.ReportProgress(i + 1);
                }
            };
            // Clamped so the value never exceeds Maximum.
            worker.ProgressChanged += (s, e) => { bar.Value = Math.Min(bar.Maximum, e.ProgressPercentage); };
            // Also runs after a cancel, so it restores the button and reports the counts reached
            // so far.
            worker.RunWorkerCompleted += (s, e) => { start.Text = "Старт"; Log($"Готово: успешно {ok}, с ошибками {fail}."); };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the UI thread, so the form is blocked while every file is opened.
        /// </summary>
        void BatchPrint()
        {
            var list = files.Items.Cast<ListViewItem>().Select(i => (string)i.Tag).ToList();
            if (list.Count == 0) { Log("Добавьте файлы."); return; }
            var pr = new CadPrinter();
            // A document is queued only if it is not 3D or its first layout has entities. The
            // "prepared" message is logged either way.
            foreach (string f in list)
                try { var d = Importers.Open(f); if (!d.Is3D || d.Layouts[0].Entities.Count > 0) pr.Jobs.Add(new CadPrinter.Job { Doc = d, Layout = 0 });
                    Log("Подготовлен к печати: " + Path.GetFileName(f)); }
                catch (Exception x) { Log("ОШИБКА " + Path.GetFileName(f) + ": " + x.Message); }
            // Returns without any message when no job was queued.
            if (pr.Jobs.Count == 0) return;
            if (!CadPrinter.Setup(this, pr)) return;
            // Because pr is the dialog's Document, the printer chosen in the dialog goes into pr's
            // settings before Print.
            using (var dlg = new PrintDialog { Document = pr, UseEXDialog = true })
                if (dlg.ShowDialog(this) == DialogResult.OK) { pr.Print(); Log("Отправлено на печать: " + pr.Jobs.Count + " файл(ов)."); }
        }
    }
}
