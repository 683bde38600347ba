/*
 * Demo-mode gate for saving and exporting, with a purchase prompt and a canvas watermark. Block
 * shows the purchase dialog and then returns true, so a caller that checks it cancels the
 * operation; Guard throws instead, for code paths that must fail outright. ShowBuy builds a modal
 * dialog whose buy button calls OpenBuyPage and then closes the dialog. Watermark draws a
 * translucent rotated caption over a rectangle and restores the caller's Graphics state
 * afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace CadView
{
    /// <summary>
    /// Демо-версия: блокировка сохранения/экспорта + приглашение купить.
    /// </summary>
    public static class Demo
    {
        /// <summary>
        /// A const, so every check of it is folded in at compile time.
        /// </summary>
        public const bool On = true;
        public const string Product = "DORREZO CADView";
        public const string BuyUrl = "https://store.example/kupit/?p=cad";

        /// <summary>Вызывать перед каждым сохранением/экспортом. true = заблокировать.</summary>
        public static bool Block(IWin32Window owner, string what)
        {
            // The dialog is modal, so Block returns only after the user closes it, and the result
            // is true whichever button was pressed.
            ShowBuy(owner, what);
            return true;
        }

        /// <summary>Бросить внутреннее исключение (для кода, который должен упасть в демо).</summary>
        public static void Guard()
        {
            throw new InvalidOperationException("Демо-версия: сохранение и экспорт доступны в полной версии — " + BuyUrl);
        }

        public static void OpenBuyPage()
        {
            // Opening a URL this way relies on the shell; if the start throws, the message box
            // shows the address so the user can open it by hand.
            try { System.Diagnostics.Process.Start(BuyUrl); }
            catch { MessageBox.Show("Откройте в браузере: " + BuyUrl, Product); }
        }

        public static void ShowBuy(IWin32Window owner, string what = null)
        {
            // ShowDialog does not dispose the form, so the using block disposes it once the dialog
            // closes. CenterParent applies only when an owner is given.
            using (var f = new Form
            {
                Text = "DORREZO CADView — демо-версия",
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                ClientSize = new Size(470, 210), Font = new Font("Segoe UI", 9.5f), ShowInTaskbar = false,
                BackColor = Color.White
            })
            {
                var lb = new Label
                {
                    Text = string.IsNullOrEmpty(what) ? "Доступно в полной версии" : what + " — в полной версии",
                    Font = new Font("Segoe UI", 12.5f, FontStyle.Bold), AutoSize = false, Left = 20, Top = 18, Width = 430, Height = 28
                };
                var tb = new Label
                {
                    Text = "Это демо-версия для знакомства с программой: все инструменты работают, но сохранение, экспорт и конвертация (PDF, DXF, SVG, растр, G-код), копирование в буфер и печать отключены.\n\nКупите лицензию — получите полную версию сразу после оплаты.",
                    AutoSize = false, Left = 20, Top = 52, Width = 430, Height = 96, ForeColor = Color.FromArgb(60, 64, 72)
                };
                var bb = new Button
                {
                    Text = "Купить полную версию", Left = 20, Top = 160, Width = 210, Height = 34,
                    BackColor = Color.FromArgb(0, 122, 74), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold)
                };
                bb.FlatAppearance.BorderSize = 0;
                // The store page is opened first, then Close ends ShowDialog.
                bb.Click += delegate { OpenBuyPage(); f.Close(); };
                var cc = new Button
                {
                    Text = "Продолжить демо", Left = 300, Top = 160, Width = 150, Height = 34,
                    DialogResult = DialogResult.Cancel
                };
                f.Controls.AddRange(new Control[] { lb, tb, bb, cc });
                // Enter presses the buy button and Esc presses the continue button.
                f.AcceptButton = bb; f.CancelButton = cc;
                f.ShowDialog(owner);
            }
        }

        /// <summary>Полупрозрачная наклонная надпись ДЕМО-ВЕРСИЯ по центру холста.</summary>
        public static void Watermark(Graphics g, Rectangle r)
        {
            // Rectangles under 50 px on either side get no watermark.
            if (r.Width < 50 || r.Height < 50) return;
            // The Save/Restore pair keeps the smoothing mode, text hint and transforms set below
            // from leaking into the caller's drawing.
            var st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.TranslateTransform(r.X + r.Width / 2f, r.Y + r.Height / 2f);
            g.RotateTransform(-24f);
            // The font size in pixels is a seventh of the shorter side, never below 28; for
            // example, 700×400 gives 400/7 ≈ 57 px.
            float sz = Math.Max(28f, Math.Min(r.Width, r.Height) / 7f);
            using (var font = new Font("Segoe UI", sz, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var br = new SolidBrush(Color.FromArgb(38, 200, 0, 0)))
            using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.DrawString("ДЕМО-ВЕРСИЯ", font, br, 0f, -sz * 0.6f, fmt);
                using (var small = new Font("Segoe UI", sz * 0.32f, FontStyle.Bold, GraphicsUnit.Pixel))
                    g.DrawString("store.example — купить полную версию", small, br, 0f, sz * 0.45f, fmt);
            }
            g.Restore(st);
        }
    }
}
