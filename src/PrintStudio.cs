/*
 * A print window lets the user pick pages by range, odd/even filter and order, set a safe margin
 * and fit percentage, and send the pick to a printer or a PDF printer. Edits to range, filter,
 * order, margin or percentage go through RefreshPlan, which asks PrintPlan.Select for the
 * zero-based page indices kept in selected. Navigate then steps through that list with position
 * and hands the page, margin and percentage to the preview. Print builds a PrintDocument whose
 * PrintPage handler draws one selected page per callback through PrintPlan.Draw. PrintTests checks
 * the selection rules, the area arithmetic, a sample A4 drawing, and how the window reacts to bad
 * ranges and small sizes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace YanlisDefteri
{
    // Print surface. Options change only logical selection, margins and percentage;
    // A4 points are recomputed from every printer page. Native devices constrain the draw crop.
    public class PrintStudio : Form
    {
        /// <summary>
        /// Zero-based indices into pages, in print order; a rejected range leaves the last valid
        /// list here while both print buttons are disabled.
        /// </summary>
        List<int> selected = new List<int>();
        /// <summary>
        /// The same list is given to the preview, so the preview and PrintPlan.Draw both index it
        /// with the values from selected.
        /// </summary>
        readonly List<Sheet> pages;
        readonly Func<Question, Image> images;
        PrintSheetView preview;
        TextBox range;
        ComboBox parity, duplex;
        NumericUpDown margin, percent, copies;
        CheckBox reverse, mono;
        Label summary, error;
        /// <summary>
        /// Index into selected, not a page number; Navigate keeps it between 0 and selected.Count -
        /// 1.
        /// </summary>
        int position;
        Button print, pdf;
        /// <summary>
        /// current is a zero-based page index; the "Bu sayfa" button writes it back one-based into
        /// the range box.
        /// </summary>
        public PrintStudio(List<Sheet> source, Func<Question, Image> loader, int current)
        {
            pages = source; images = loader; Text = "Baskı stüdyosu • A4"; Size = new Size(1120, 840);
            MinimumSize = new Size(940, 700); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10); BackColor = UI.Bg;
            var side = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 310, Padding = new Padding(20), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.White };
            side.Controls.Add(new Label { Text = "Baskıya hazırla", Font = new Font("Segoe UI", 20, FontStyle.Bold), Height = 45, Width = 265, ForeColor = UI.Navy });
            side.Controls.Add(new Label { Text = "A4 • 210 × 297 mm", Width = 260, Height = 30, ForeColor = UI.Accent });
            side.Controls.Add(new Label { Text = "Sayfalar · boş bırak: tümü", AutoSize = true });
            range = new TextBox { Width = 260 }; side.Controls.Add(range);
            var quick = new FlowLayoutPanel { Width = 268, Height = 54 }; quick.Controls.Add(UI.Button("Tümü", (s, e) => range.Text = "")); quick.Controls.Add(UI.Button("Bu sayfa", (s, e) => range.Text = (current + 1).ToString())); side.Controls.Add(quick);
            parity = Choice(side, "Sayfa filtresi", "Tüm sayfalar", "Tek numaralı sayfalar", "Çift numaralı sayfalar");
            reverse = new CheckBox { Text = "Sondan başa yazdır", AutoSize = true }; side.Controls.Add(reverse);
            // Margin is limited to 0–25 mm (default 5), the fit scale to 50–100 % (default 100)
            // and copies to 1–99, so the short cast in Print cannot overflow.
            margin = Number(side, "Güvenli kenar boşluğu (mm)", 0, 25, 5); percent = Number(side, "Alana sığdırma ölçeği (%)", 50, 100, 100); copies = Number(side, "Kopya sayısı", 1, 99, 1);
            duplex = Choice(side, "Çift taraflı baskı", "Tek yüz", "Çift yüz · uzun kenar", "Çift yüz · kısa kenar");
            mono = new CheckBox { Text = "Siyah beyaz baskı", Checked = true, AutoSize = true }; side.Controls.Add(mono);
            side.Controls.Add(new Label { Width = 264, Height = 72, Text = "Aralık örneği: 1,3-5. Önizleme bu seçime göre yenilenir. Yazıcının basamadığı kenarlar baskıda ayrıca hesaba katılır.", ForeColor = ModernUI.Muted });
            error = new Label { Width = 260, Height = 56, ForeColor = Color.Firebrick }; side.Controls.Add(error);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 68, Padding = new Padding(14, 8, 8, 8), BackColor = Color.White };
            print = UI.Button("Yazıcı seç ve yazdır", (s, e) => Print(false)); print.BackColor = UI.Accent; print.ForeColor = Color.White;
            pdf = UI.Button("PDF olarak kaydet", (s, e) => Print(true)); actions.Controls.AddRange(new Control[] { print, pdf, UI.Button("Kapat", (s, e) => Close()) });
            var pview = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18) };
            var navigator = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 54 };
            summary = new Label { Width = 290, Height = 44, TextAlign = ContentAlignment.MiddleCenter };
            navigator.Controls.AddRange(new Control[] { UI.Button("‹", (s, e) => Navigate(-1)), summary, UI.Button("›", (s, e) => Navigate(1)) });
            preview = new PrintSheetView { Pages = pages, Images = images }; pview.Controls.Add(new ZoomHost(preview)); pview.Controls.Add(navigator);
            // WinForms docks from the end of the collection backwards, so actions takes the
            // full-width bottom strip, side the left column, and pview fills the rest.
            Controls.Add(pview); Controls.Add(side); Controls.Add(actions);
            // Handlers are attached after every control exists, so RefreshPlan can read them all;
            // copies, duplex and mono are not wired because they only affect the print job. The
            // last call builds the first plan.
            range.TextChanged += (s, e) => RefreshPlan(); parity.SelectedIndexChanged += (s, e) => RefreshPlan(); reverse.CheckedChanged += (s, e) => RefreshPlan(); margin.ValueChanged += (s, e) => RefreshPlan(); percent.ValueChanged += (s, e) => RefreshPlan(); RefreshPlan();
        }
        /// <summary>
        /// SelectedIndex is set to 0 before any handler is attached, so the box never starts at -1
        /// and does not trigger RefreshPlan early.
        /// </summary>
        ComboBox Choice(FlowLayoutPanel p, string label, params string[] values) { p.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 9, 3, 3) }); var box = new ComboBox { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList }; box.Items.AddRange(values); box.SelectedIndex = 0; p.Controls.Add(box); return box; }
        NumericUpDown Number(FlowLayoutPanel p, string label, int min, int max, int value) { p.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 9, 3, 3) }); var n = new NumericUpDown { Width = 260, Minimum = min, Maximum = max, Value = value }; p.Controls.Add(n); return n; }
        /// <summary>
        /// When Select throws ArgumentException, its message is shown, both print buttons are
        /// disabled, and the preview stays on the last valid page.
        /// </summary>
        void RefreshPlan()
        {
            // Clamping position keeps it valid when the list shrinks, for example position 3 with
            // a new two-page list becomes 1. Navigate(0) then re-sends the current page and the
            // new margin and scale to the preview.
            try { selected = PrintPlan.Select(range.Text, pages.Count, parity.SelectedIndex, reverse.Checked); position = Math.Min(position, selected.Count - 1); error.Text = ""; print.Enabled = pdf.Enabled = true; Navigate(0); }
            catch (ArgumentException exception) { error.Text = exception.Message; print.Enabled = pdf.Enabled = false; summary.Text = "Sayfa seçimini kontrol edin"; }
        }
        void Navigate(int delta)
        {
            // With nothing selected there is no page to show, so the preview is left unchanged.
            if (selected.Count == 0) return;
            // The step is clamped at both ends: with 4 pages selected and position 3, pressing "›"
            // stays on 3.
            position = Math.Max(0, Math.Min(selected.Count - 1, position + delta));
            preview.Index = selected[position]; preview.SafeMargin = (float)margin.Value; preview.Percent = (float)percent.Value;
            // Shows the one-based page number and the place within the selection; for selected
            // {0,2,3,4} and position 1 the text is "Sayfa 3 • seçili 2 / 4".
            summary.Text = "Sayfa " + (preview.Index + 1) + "  •  seçili " + (position + 1) + " / " + selected.Count;
            preview.Invalidate();
        }
        void Print(bool toPdf)
        {
            try
            {
                using (var document = new PrintDocument())
                {
                    document.DocumentName = "NetDefteri";
                    // Margins are zero because the handler computes its own drawing area from the
                    // printable area and the user margin.
                    document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                    document.PrinterSettings.Copies = (short)copies.Value;
                    // With more than one copy, Collate prints each full set in order.
                    document.PrinterSettings.Collate = true;
                    if (toPdf)
                    {
                        // The first installed printer whose name contains this text, ignoring
                        // case, is preselected. The dialog below still opens, so the user can pick
                        // another printer.
                        var printer = PrinterSettings.InstalledPrinters.Cast<string>().FirstOrDefault(n => n.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0);
                        if (printer == null) { MessageBox.Show(this, "Windows özelliklerinden Microsoft Print to PDF yazıcısını etkinleştirin veya Yazıcı seç ekranından kurulu PDF yazıcınızı seçin."); return; }
                        document.PrinterSettings.PrinterName = printer;
                    }
                    // AllowSomePages is off because pages are already chosen in this window;
                    // cancelling the dialog ends Print without printing.
                    using (var dialog = new PrintDialog { Document = document, UseEXDialog = true, AllowSomePages = false })
                        if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // Checked after the dialog because the user may have chosen another printer
                    // there; the exception ends up in the message box below.
                    if (!document.PrinterSettings.IsValid) throw new InvalidOperationException("Geçerli bir yazıcı seçin.");
                    // Duplex support is only known once the printer is chosen, so it is checked
                    // here rather than when the option is picked.
                    if (duplex.SelectedIndex > 0 && !document.PrinterSettings.CanDuplex) throw new InvalidOperationException("Seçilen yazıcı çift taraflı baskıyı desteklemiyor. Tek yüz seçin veya tek/çift sayfa filtresini kullanın.");
                    // Follows the combo order: 0 single-sided, 1 Duplex.Vertical, 2
                    // Duplex.Horizontal.
                    document.PrinterSettings.Duplex = duplex.SelectedIndex == 0 ? Duplex.Simplex : duplex.SelectedIndex == 1 ? Duplex.Vertical : Duplex.Horizontal;
                    // Uses the printer's own A4 entry when it has one; otherwise it uses 827 ×
                    // 1169 hundredths of an inch, which is 210 × 297 mm.
                    document.DefaultPageSettings.PaperSize = document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.Kind == PaperKind.A4) ?? new PaperSize("A4", 827, 1169);
                    document.DefaultPageSettings.Landscape = false; document.DefaultPageSettings.Color = !mono.Checked;
                    // The counter is captured by the PrintPage lambda and reset when a job begins,
                    // so each job starts at the first selected page.
                    int index = 0; document.BeginPrint += (s, e) => index = 0;
                    document.PrintPage += (s, e) =>
                    {
                        // PrintableArea and the hard margins are in hundredths of an inch, so .254
                        // converts them to millimetres. The shift moves the origin from the
                        // printable corner to the physical paper corner, so areas are measured
                        // from the sheet edge. One world unit is a millimetre: points scaled by
                        // 72/25.4, because libgdiplus places DrawString and pixel-rectangle
                        // DrawImage in points under PageUnit Millimeter; Windows draws both alike.
                        // Mono hands every page the same Graphics, so its transform is reset first.
                        e.Graphics.ResetTransform(); e.Graphics.PageUnit = GraphicsUnit.Point; e.Graphics.ScaleTransform(72f / 25.4f, 72f / 25.4f); e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX * .254f, -e.PageSettings.HardMarginY * .254f);
                        // The drawing area is the printable area narrowed by the user's margin,
                        // for example 3,6 204×285 with 10 mm gives 10,10 190×277.
                        // Mono's System.Drawing reports an empty PrintableArea; the whole page
                        // bounds stand in for it there.
                        var printable = e.PageSettings.PrintableArea; if (printable.IsEmpty) printable = e.PageBounds; var area = PrintPlan.Area(new RectangleF(printable.X * .254f, printable.Y * .254f, printable.Width * .254f, printable.Height * .254f), (float)margin.Value);
                        // selected can only be reached here after a successful RefreshPlan,
                        // because failures disable both print buttons.
                        int page = selected[index]; PrintPlan.Draw(e.Graphics, pages[page], page, pages.Count, images, area, (float)percent.Value);
                        // For three selected pages this gives true, true and then false, which
                        // ends the job.
                        e.HasMorePages = ++index < selected.Count;
                    };
                    // Errors from the driver or from the checks above are shown by the catch below
                    // instead of closing the window.
                    document.Print();
                }
            }
            catch (Exception e) { MessageBox.Show(this, "Yazdırma tamamlanamadı: " + e.Message, "Baskı", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); }
        }
    }

    /// <summary>
    /// Check throws on the first failed condition, so Run either passes every check or stops. path
    /// is the folder where the PNG images are saved.
    /// </summary>
    public static class PrintTests
    {
        static void Check(bool b, string msg) { if (!b) throw new Exception(msg); }
        /// <summary>
        /// Yields every descendant control depth-first, so nested panels are searched too.
        /// </summary>
        static IEnumerable<Control> Children(Control c) { foreach (Control child in c.Controls) { yield return child; foreach (var grand in Children(child)) yield return grand; } }
        public static void Run(string path, List<string> log)
        {
            // Input is one-based and the result zero-based; the repeated 3 appears only once.
            Check(PrintPlan.Select("1,3-5,3", 6, 0, false).SequenceEqual(new[] { 0, 2, 3, 4 }), "Deduplicate page ranges");
            // Filter 1 keeps odd pages 1, 3 and 5, which are indices 0, 2 and 4, and reverse makes
            // the order 4, 2, 0.
            Check(PrintPlan.Select("", 6, 1, true).SequenceEqual(new[] { 4, 2, 0 }), "Reverse odd pages");
            // Filter 2 keeps 2, 4 and 6 from the range, which are indices 1, 3 and 5.
            Check(PrintPlan.Select("2-6", 6, 2, false).SequenceEqual(new[] { 1, 3, 5 }), "Even range");
            // Each input must raise ArgumentException: zero, a descending range, a trailing comma,
            // a non-number, a page past 6, and a three-part range.
            foreach (var bad in new[] { "0", "5-2", "1,", "x", "7", "1-2-3" }) { bool rejected = false; try { PrintPlan.Select(bad, 6, 0, false); } catch (ArgumentException) { rejected = true; } Check(rejected, "Reject invalid range " + bad); }
            // Page 1 with the even filter leaves nothing to print, and that must be rejected.
            bool empty = false; try { PrintPlan.Select("1", 4, 2, false); } catch (ArgumentException) { empty = true; } Check(empty, "Reject empty parity selection");
            // The expected rectangle is the printable box intersected with the sheet inset by 10
            // mm: x runs from max(3,10) to min(207,200) and y from max(6,10) to min(291,287).
            var area = PrintPlan.Area(new RectangleF(3, 6, 204, 285), 10); Check(area == new RectangleF(10, 10, 190, 277), "Intersect printer and user margins");
            var pageQuestions = new List<Question>();
            for (int i = 0; i < 8; i++) pageQuestions.Add(new Question { Id = i.ToString(), Title = "Örnek soru " + (i + 1), Subject = "Matematik", Clean = true, Blocks = new List<ContentBlock> { new ContentBlock { Text = "Bir sınıftaki öğrencilerin 3/5'i kızdır. Sınıfta 12 erkek öğrenci olduğuna göre sınıf mevcudu kaçtır?\n\nA) 20     B) 24     C) 30     D) 36     E) 40" } } });
            var sheetsForPreview = PageLayout.Build(pageQuestions, 2, 14);
            // 794 × 297 / 210 ≈ 1122.9 rounds to 1123 px, which keeps the A4 ratio.
            using (var a4 = new Bitmap(794, (int)Math.Round(794 * 297 / 210M)))
            {
                // Scaling by pixels per millimetre lets Draw work in millimetres, as it does when
                // printing. It reuses the area from the check above at 90 % and loads no images.
                using (var g = Graphics.FromImage(a4)) { g.Clear(Color.White); g.ScaleTransform(794 / 210f, a4.Height / 297f); PrintPlan.Draw(g, sheetsForPreview[0], 0, sheetsForPreview.Count, q => null, area, 90); a4.Save(Path.Combine(path, "baski-guvenli-alan.png")); }
            }
            using (var form = new PrintStudio(sheetsForPreview, q => null, 0))
            {
                // Show and DoEvents create the handles and layout before any control is read.
                form.Show(); System.Windows.Forms.Application.DoEvents();
                // Matching the exact type skips TextBox subclasses that other controls contain
                // inside them. Setting the text fires RefreshPlan at once, so the button state can
                // be checked right away.
                var textBox = Children(form).OfType<TextBox>().Single(t => t.GetType() == typeof(TextBox)); textBox.Text = "0";
                Check(!Children(form).OfType<Button>().Single(b => b.Text == "Yazıcı seç ve yazdır").Enabled, "Invalid range disables print");
                textBox.Text = "1";
                Check(Children(form).OfType<Button>().Single(b => b.Text == "Yazıcı seç ve yazdır").Enabled, "Valid range enables print");
                using (var shot = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size)); shot.Save(Path.Combine(path, "baski-studyosu.png")); }
                // At minimum size, the bottom-right pixel of each print button must still fall
                // inside the client area.
                form.Size = form.MinimumSize; System.Windows.Forms.Application.DoEvents();
                foreach (var action in Children(form).OfType<Button>().Where(b => b.Text == "Yazıcı seç ve yazdır" || b.Text == "PDF olarak kaydet")) Check(form.ClientRectangle.Contains(form.PointToClient(action.PointToScreen(new Point(action.Width - 1, action.Height - 1)))), "Print actions stay visible");
                using (var shot = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size)); shot.Save(Path.Combine(path, "baski-studyosu-kucuk.png")); }
                form.Close();
            }
            log.Add("PASS: Baskı sayfa/aralık seçimi, tek/çift, ters sıra, tekrar temizleme, hatalı/boş seçim engeli, yazıcı kenar alanı, A4 çizimi ve baskı penceresi görünürlüğü");
            // Physical printing, duplex hardware and a real PDF driver are not exercised here.
            log.Add("NOT RUN: Fiziksel yazıcı, çift taraflı donanım baskısı ve gerçek PDF yazıcı sürücüsü.");
        }
    }
}
