/*
 * Lets the user lay out one subject's questions on A4 pages, and cleans up photos of pages.
 * PageEditor works on a draft built from the notebook it is given. Every edit to a page rule, the
 * question order or a question's pin goes into that draft and then calls RefreshAll, which
 * rebuilds the pages with PageLayout.Build and reloads the list, preview and zone choices. The
 * shared loading flag keeps the list and target-page handlers from reacting while code writes
 * those controls. PhotoEnhanceCore estimates a background level per tile from grey pixels, scales
 * each pixel against it toward white and can sharpen; ApplyProtected then copies original pixels
 * back into the given rectangles. PhotoPreviewView paints one bitmap into the bounds of its
 * zoomable scene.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace YanlisDefteri
{
    // ============== SAYFA DÜZENLEYİCİ ==============
    public class PageEditor : Form
    {
        /// <summary>
        /// Result stays null unless the save button runs; then it points at the draft, edits
        /// included.
        /// </summary>
        public Notebook Result;
        /// <summary>
        /// All edits go to this notebook, never to the lists of the notebook passed in; Subjects is
        /// a new list and each question goes through CleanContent.Copy.
        /// </summary>
        Notebook draft;
        string subject;
        PaperView preview;
        ListBox questions;
        ComboBox mode, zone;
        NumericUpDown split, targetPage;
        Label pageLabel, status;
        /// <summary>
        /// True while code fills the list or the target controls, so SelectedIndexChanged and
        /// targetPage.ValueChanged do not treat those writes as user choices.
        /// </summary>
        bool loading;
        /// <summary>
        /// Sheets from the last PageLayout.Build; RefreshAll replaces this list after every change.
        /// </summary>
        List<Sheet> pages;
        Func<Question, Image> images;

        public PageEditor(Notebook book, string selectedSubject, int selectedPage,
            Func<Question, Image> imageLoader)
        {
            draft = new Notebook
            {
                Subjects = new List<string>(book.Subjects),
                Questions = book.Questions.Select(CleanContent.Copy).ToList(),
                Settings = book.Settings.Copy()
            };
            subject = selectedSubject;
            images = imageLoader;
            Text = "Sayfa düzenleyici • " + subject;
            Size = new Size(1160, 860);
            MinimumSize = new Size(1000, 720);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10f);
            BackColor = UI.Bg;
            var left = new Panel { Dock = DockStyle.Left, Width = 335, Padding = new Padding(14), BackColor = Color.White };
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9 };
            // Five fixed header rows, one percent row that gives the question list the spare
            // height, then three fixed rows, matching RowCount 9 and the row numbers used in
            // Controls.Add below.
            foreach (float h in new float[] { 28, 40, 40, 54, 28 }) panel.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
            mode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            mode.Items.AddRange(PrintSettings.Names);
            // Its 25 to 75 range matches the clamp in LoadRule, so a stored rule outside it still
            // shows without an out-of-range error.
            split = new NumericUpDown { Minimum = 25, Maximum = 75, Value = 50, Width = 64 };
            var splitRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
            splitRow.Controls.AddRange(new Control[] { new Label { Text = "Üst bölüm %", AutoSize = true, Margin = new Padding(0, 5, 8, 0) }, split });
            var ruleRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
            ruleRow.Controls.AddRange(new Control[] { UI.Button("Sayfaya uygula", delegate { ApplyRule(); }), UI.Button("Varsayılan", delegate { ResetRule(); }) });
            questions = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Title", IntegralHeight = false };
            questions.SelectedIndexChanged += delegate { SelectQuestion(); };
            var order = new FlowLayoutPanel { Dock = DockStyle.Fill };
            order.Controls.AddRange(new Control[] { UI.Button("↑ Sırada önce", delegate { MoveQuestion(-1); }), UI.Button("↓ Sonra", delegate { MoveQuestion(1); }) });
            var target = new FlowLayoutPanel { Dock = DockStyle.Fill };
            // Zero means automatic placement; the 100 maximum matches the clamp in SelectQuestion.
            targetPage = new NumericUpDown { Minimum = 0, Maximum = 100, Width = 58, Margin = new Padding(4, 7, 4, 0) };
            zone = new ComboBox { Width = 265, DropDownStyle = ComboBoxStyle.DropDownList };
            target.Controls.AddRange(new Control[] { new Label { Text = "Hedef sayfa (0: otomatik)", AutoSize = true, Margin = new Padding(0, 10, 0, 0) }, targetPage, zone });
            // A new target page can have a different mode and so different zones, so the list is
            // rebuilt and reset to automatic (-1 maps to index 0).
            targetPage.ValueChanged += delegate { if (!loading) RefreshZone(-1); };
            var placeRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
            placeRow.Controls.AddRange(new Control[] {
                UI.Button("Soru boyutu", delegate {
                    var q = Selected; if (q == null) return;
                    // Only an OK from the size dialog triggers a rebuild, keeping q selected.
                    using (var dlg = new QuestionSizeDialog(q)) { if (dlg.ShowDialog(this) == DialogResult.OK) RefreshAll(q.Id); }
                }),
                UI.Button("Soruyu taşı", delegate { PlaceQuestion(); }),
                UI.Button("Otomatik yerleştir", delegate { Unpin(); }),
                new Label { Width = 290, Height = 64, Text = "Seçilen soru sığmazsa sonraki sayfaya taşınır. Tek başına bölgeye sığmayan soru küçültülür.", ForeColor = Color.DimGray }
            });
            panel.Controls.Add(new Label { Text = "BU SAYFANIN DÜZENİ", ForeColor = UI.Accent, AutoSize = true }, 0, 0);
            panel.Controls.Add(mode, 0, 1); panel.Controls.Add(splitRow, 0, 2); panel.Controls.Add(ruleRow, 0, 3);
            panel.Controls.Add(new Label { Text = "SORULAR · sıra ve konum", AutoSize = true }, 0, 4);
            panel.Controls.Add(questions, 0, 5); panel.Controls.Add(order, 0, 6); panel.Controls.Add(target, 0, 7); panel.Controls.Add(placeRow, 0, 8);
            left.Controls.Add(panel);
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(10, 4, 0, 0), WrapContents = false };
            var save = UI.Button("Düzeni kaydet", delegate { Result = draft; DialogResult = DialogResult.OK; Close(); });
            save.BackColor = UI.Accent; save.ForeColor = Color.White;
            status = new Label { Width = 620, Height = 54, Padding = new Padding(10, 0, 0, 0), ForeColor = Color.DimGray };
            footer.Controls.AddRange(new Control[] { save, UI.Button("Vazgeç", delegate { Close(); }), status });
            var right = new Panel { Dock = DockStyle.Fill };
            var nav = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52 };
            pageLabel = new Label { Width = 270, Height = 40, TextAlign = ContentAlignment.MiddleCenter };
            nav.Controls.AddRange(new Control[] { UI.Button("‹ Önceki", delegate { Navigate(-1); }), pageLabel, UI.Button("Sonraki ›", delegate { Navigate(1); }) });
            // selectedPage counts from 1 and PageIndex from 0: page 3 gives index 2, and 0 or less
            // gives 0.
            preview = new PaperView { Dock = DockStyle.Fill, Images = images, PageIndex = Math.Max(0, selectedPage - 1) };
            right.Controls.Add(new ZoomHost(preview)); right.Controls.Add(nav);
            Controls.Add(right); Controls.Add(left); Controls.Add(footer);
            RefreshAll(null);
        }
        Question Selected { get { return questions.SelectedItem as Question; } }

        /// <summary>
        /// Rebuilds the layout from the draft and reloads every control; selectedId picks the list
        /// item to keep selected, or none when null or no longer present.
        /// </summary>
        void RefreshAll(string selectedId)
        {
            pages = PageLayout.Build(draft.Questions.Where(q => q.Subject == subject), draft.Settings);
            preview.Pages = pages;
            // Keeps the page index inside the new page count: index 4 with 3 pages becomes 2, and
            // with no pages becomes 0.
            preview.PageIndex = Math.Min(preview.PageIndex, Math.Max(0, pages.Count - 1));
            // While loading is true, SelectQuestion is skipped during the data-source swap and
            // then run once below for the final selection.
            loading = true;
            questions.DataSource = draft.Questions.Where(q => q.Subject == subject).ToList(); questions.DisplayMember = "Title";
            if (selectedId != null) questions.SelectedItem = draft.Questions.FirstOrDefault(q => q.Id == selectedId);
            loading = false;
            LoadRule(); SelectQuestion(); preview.Invalidate();
            // Counts over all sheets of this subject, shown in the status line.
            int reduced = pages.SelectMany(p => p.Items).Count(p => p.Reduced);
            int moved = pages.SelectMany(p => p.Items).Count(p => p.Relocated);
            status.Text = pages.Count + " A4 sayfa · " + reduced + " küçültülen · " + moved + " hedefinden sonraki sayfaya taşınan soru.\nÜst/alt oranı yazdırılabilir soru alanı içindir. Değişiklikler Kaydet ile saklanır.";
        }
        void LoadRule()
        {
            // Page numbers in rules count from 1, so the 0-based preview index gets 1 added.
            int page = preview.PageIndex + 1; PageRule rule = draft.Settings.Rule(subject, page);
            // Both values are clamped before being set, because a stored rule outside the
            // controls' ranges would otherwise throw.
            mode.SelectedIndex = Math.Max(0, Math.Min(3, rule.Mode)); split.Value = Math.Max(25, Math.Min(75, rule.Split));
            pageLabel.Text = subject + " · " + page + " / " + pages.Count;
        }
        /// <summary>
        /// Clamps to the first and last page, reloads that page's rule and keeps the same zone
        /// choice, since SelectedIndex minus one turns the list index back into a zone number.
        /// </summary>
        void Navigate(int delta) { preview.PageIndex = Math.Max(0, Math.Min(pages.Count - 1, preview.PageIndex + delta)); LoadRule(); RefreshZone(zone.SelectedIndex - 1); preview.Invalidate(); }
        /// <summary>
        /// Removing first leaves at most one rule per subject and page from this path, so applying
        /// twice replaces rather than stacks.
        /// </summary>
        void ApplyRule() { int page = preview.PageIndex + 1; draft.Settings.Rules.RemoveAll(r => r.Subject == subject && r.Page == page);
            draft.Settings.Rules.Add(new PageRule { Subject = subject, Page = page, Mode = mode.SelectedIndex, Split = (int)split.Value }); RefreshAll(Selected == null ? null : Selected.Id); }
        /// <summary>
        /// With the rule removed, Settings.Rule supplies whatever it returns for a page that has no
        /// rule.
        /// </summary>
        void ResetRule() { draft.Settings.Rules.RemoveAll(r => r.Subject == subject && r.Page == preview.PageIndex + 1); RefreshAll(Selected == null ? null : Selected.Id); }
        /// <summary>
        /// Copies the selected question's pin into the target controls; loading stops the
        /// targetPage handler from resetting the zone to automatic midway.
        /// </summary>
        void SelectQuestion()
        {
            if (loading) return;
            loading = true;
            Question q = Selected;
            // A missing selection shows 0 (automatic), and a stored page is clamped into the
            // control's 0 to 100 range.
            targetPage.Value = q == null ? 0 : Math.Max(0, Math.Min(100, q.TargetPage));
            RefreshZone(q == null ? -1 : q.TargetZone);
            loading = false;
        }
        /// <summary>
        /// selected is a zone number where -1 means automatic; the list holds automatic at index 0,
        /// so zone 1 lands at index 2, and a zone the page's mode lacks is clamped to the last
        /// entry.
        /// </summary>
        void RefreshZone(int selected)
        {
            int page = (int)targetPage.Value;
            // Automatic target page borrows the rule of the page now shown.
            if (page == 0) page = preview.PageIndex + 1;
            PageRule rule = draft.Settings.Rule(subject, page);
            zone.Items.Clear(); zone.Items.Add("Otomatik bölge"); zone.Items.AddRange(PrintSettings.ZoneNames(rule.Mode));
            zone.SelectedIndex = Math.Max(0, Math.Min(zone.Items.Count - 1, selected + 1));
        }
        void PlaceQuestion()
        {
            Question q = Selected;
            if (q == null) return;
            // The control values become the pin: page 0 and zone index 0 (zone -1) both mean
            // automatic.
            q.TargetPage = (int)targetPage.Value;
            q.TargetZone = zone.SelectedIndex - 1;
            RefreshAll(q.Id);
            // Placement can relocate a pinned question to a later page, so the view jumps to
            // wherever it actually landed, and the zone list follows that page.
            int idx = pages.FindIndex(delegate(Sheet s) { return s.Items.Any(i => i.Q.Id == q.Id); });
            // If the question sits on no sheet, the view stays on the current page.
            if (idx >= 0)
            {
                preview.PageIndex = idx;
                LoadRule(); RefreshZone(q.TargetZone); preview.Invalidate();
            }
        }
        void Unpin()
        {
            Question q = Selected;
            if (q == null) return;
            // 0 and -1 are the same automatic values that PlaceQuestion stores for the automatic
            // choices.
            q.TargetPage = 0; q.TargetZone = -1;
            RefreshAll(q.Id);
        }
        /// <summary>
        /// Swaps the selected question with its neighbour in this subject's order, inside the full
        /// list, so other subjects keep their slots. With [A1, B1, A2] and A2 moved up, a = 2, b =
        /// 0 and the list becomes [A2, B1, A1].
        /// </summary>
        void MoveQuestion(int delta)
        {
            Question q = Selected;
            if (q == null) return;
            List<Question> list = draft.Questions.Where(x => x.Subject == subject).ToList();
            int i = list.IndexOf(q); int j = i + delta;
            // Moving the first up or the last down does nothing.
            if (j < 0 || j >= list.Count) return;
            int a = draft.Questions.IndexOf(q), b = draft.Questions.IndexOf(list[j]);
            draft.Questions[a] = list[j]; draft.Questions[b] = q;
            RefreshAll(q.Id);
        }
    }

    // ============== FOTOĞRAF İYİLEŞTİRME ==============
    public static class PhotoEnhanceCore
    {
        /// <summary>
        /// Rounds, then limits to 0..255 for one colour channel.
        /// </summary>
        static int Clamp(double v) { return (int)Math.Max(0, Math.Min(255, Math.Round(v))); }
        /// <summary>
        /// k = 0, 1, 2 reads red, green or blue from a packed ARGB int (bits 16, 8 and 0).
        /// </summary>
        static int Channel(int c, int k) { return (c >> (16 - 8 * k)) & 255; }

        /// <summary>
        /// src holds w*h packed ARGB pixels row by row; the result is a new array and src is only
        /// read. Background levels are measured first, then whitening and sharpening each run over
        /// all pixels.
        /// </summary>
        public static int[] Process(int[] src, int w, int h, bool white, bool sharp)
        {
            int[] img = (int[])src.Clone();
            const int TILE = 128;
            // Rounds up so partial edge tiles count: w = 300 gives tw = 3, the last tile 44 pixels
            // wide.
            int tw = (w + TILE - 1) / TILE, th = (h + TILE - 1) / TILE;
            // Three levels per tile, at index (ty * tw + tx) * 3 + c.
            double[] tiles = new double[tw * th * 3];
            for (int ty = 0; ty < th; ty++)
                for (int tx = 0; tx < tw; tx++)
                    for (int c = 0; c < 3; c++)
                    {
                        int[] hist = new int[256]; int count = 0;
                        // Every second row and column is sampled, about a quarter of the tile's
                        // pixels.
                        for (int y = ty * TILE; y < Math.Min(h, (ty + 1) * TILE); y += 2)
                            for (int x = tx * TILE; x < Math.Min(w, (tx + 1) * TILE); x += 2)
                            {
                                int o = src[y * w + x];
                                int r = Channel(o, 0), g = Channel(o, 1), b = Channel(o, 2);
                                // Yalnız nötr (beyaz/gri) piksellerden ölç: lekenin mavimsi
                                // rengi ortalamayı değil yamasını kaydırırdı.
                                if (Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 60) continue;
                                hist[Channel(o, c)]++; count++;
                            }
                        // Parlak satır aralarından en beyaz %10 zemin kabul edilir;
                        // siyah yazılar çok küçük bir pay tutup histogramı doldurmaz.
                        int acc = 0, bg;
                        // bg ends at the 90th percentile of the sampled values: with 100 samples
                        // of which 90 are at most 230, bg is 230.
                        for (bg = 0; bg < 255; bg++) { acc += hist[bg]; if (acc >= count * 0.9) break; }
                        // A tile with no grey samples counts as pure white; otherwise the level is
                        // kept at 120 or above, which also keeps the later division away from
                        // zero.
                        tiles[(ty * tw + tx) * 3 + c] = count == 0 ? 255 : Math.Max(120, bg);
                    }
            // Only grey pixels are rewritten; coloured ones keep the values cloned from src.
            if (white)
            {
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int idx = y * w + x;
                        int o = src[idx];
                        int r = Channel(o, 0), g = Channel(o, 1), b = Channel(o, 2);
                        if (Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 60) continue;
                        // Positions are measured between tile centres and clamped to the edge
                        // tiles, so x = 64 gives about 0.004 and x = 192 about 1.004; the four
                        // nearest tile levels are blended bilinearly.
                        double fx = Math.Max(0, Math.Min(tw - 1, (x + 0.5) / TILE - 0.5));
                        double fy = Math.Max(0, Math.Min(th - 1, (y + 0.5) / TILE - 0.5));
                        int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(tw - 1, x0 + 1), y1 = Math.Min(th - 1, y0 + 1);
                        double ax = fx - x0, ay = fy - y0;
                        // Alpha is kept and only the colour bits are rebuilt.
                        int a = o & unchecked((int)0xFF000000);
                        for (int c = 0; c < 3; c++)
                        {
                            double bg = (tiles[(y0 * tw + x0) * 3 + c] * (1 - ax) + tiles[(y0 * tw + x1) * 3 + c] * ax) * (1 - ay)
                                      + (tiles[(y1 * tw + x0) * 3 + c] * (1 - ax) + tiles[(y1 * tw + x1) * 3 + c] * ax) * ay;
                            // Zemine oranlanan değer 244 ve üstündeyse tam beyaz,
                            // altında kalan yazı doğrusal olarak açılır.
                            double t = Channel(o, c) * 255.0 / bg;
                            a |= Clamp(t >= 244 ? 255 : t * 255.0 / 244) << (16 - 8 * c);
                        }
                        img[idx] = a;
                    }
                }
            }
            if (sharp)
            {
                // Reads come from this snapshot, so sharpened pixels never feed into their
                // neighbours; the one-pixel border is left as is, and images under 3 pixels wide
                // or high are unchanged.
                int[] o = (int[])img.Clone();
                for (int y = 1; y < h - 1; y++)
                    for (int x = 1; x < w - 1; x++)
                    {
                        int idx = y * w + x;
                        int p = o[idx];
                        int r = Channel(p, 0), g = Channel(p, 1), b = Channel(p, 2);
                        if (Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 60) continue;
                        int a = p & unchecked((int)0xFF000000);
                        for (int c = 0; c < 3; c++)
                        {
                            // Weighted blur: the centre counts 4 and each of the four direct
                            // neighbours 1, over 8.
                            double blur = (Channel(o[idx - w], c) + Channel(o[idx + w], c)
                                         + Channel(o[idx - 1], c) + Channel(o[idx + 1], c) + 4 * Channel(p, c)) / 8.0;
                            double detail = Channel(p, c) - blur;
                            // Differences of 2 or less are ignored; larger ones are added at 70%
                            // and capped at ±18. A pixel at 100 whose neighbours average 120 has
                            // blur 110 and detail -10, so it becomes 93.
                            a |= Clamp(Channel(p, c) + (Math.Abs(detail) > 2 ? Math.Max(-18, Math.Min(18, detail * .7)) : 0)) << (16 - 8 * c);
                        }
                        img[idx] = a;
                    }
            }
            return img;
        }

        // Düzeltmeyi tüm görüntüye uygular; verilen bölgelere ise
        // özgün piksellerini olduğu gibi geri kopyalar.
        public static Bitmap ApplyProtected(Image image, bool white, bool sharp, Rectangle[] regions)
        {
            // The caller owns the returned bitmap; it is disposed here only if a later step
            // throws, after which the exception is rethrown.
            Bitmap fixedBmp = Apply(image, white, sharp);
            try
            {
                using (Bitmap cleanBmp = InkEraser.Copy(image))
                    foreach (Rectangle r in regions)
                    {
                        // Regions are clipped to the image. A region outside it, or empty after
                        // clipping, is skipped. Both bitmaps are locked whole, because libgdiplus
                        // writes a locked part back a second time at the image's top-left corner;
                        // the result is locked ReadWrite, so the rest of it is written back as it was.
                        Rectangle whole = new Rectangle(0, 0, cleanBmp.Width, cleanBmp.Height);
                        Rectangle rr = Rectangle.Intersect(r, whole);
                        if (rr.Width < 1 || rr.Height < 1) continue;
                        BitmapData srcData = cleanBmp.LockBits(whole, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                        try
                        {
                            BitmapData dstData = fixedBmp.LockBits(whole, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                            try
                            {
                                // One buffer holds the region's part of a row, 4 bytes per pixel
                                // from column rr.X. Rows are copied one at a time because the two
                                // bitmaps' strides can differ.
                                byte[] pix = new byte[rr.Width * 4];
                                for (int y = rr.Top; y < rr.Bottom; y++)
                                {
                                    Marshal.Copy(srcData.Scan0 + y * srcData.Stride + rr.X * 4, pix, 0, pix.Length);
                                    Marshal.Copy(pix, 0, dstData.Scan0 + y * dstData.Stride + rr.X * 4, pix.Length);
                                }
                            }
                            finally { fixedBmp.UnlockBits(dstData); }
                        }
                        finally { cleanBmp.UnlockBits(srcData); }
                    }
                // Regions may overlap; each one is copied from the untouched original, so order
                // does not matter.
                return fixedBmp;
            }
            catch { fixedBmp.Dispose(); throw; }
        }

        /// <summary>
        /// Copies the image, reads it as 32-bit ARGB into one int per pixel, runs Process and
        /// writes the result into a new bitmap the caller owns. Rows are copied one at a time
        /// because Stride may be larger than w * 4.
        /// </summary>
        public static Bitmap Apply(Image image, bool white, bool sharp)
        {
            using (Bitmap copy = InkEraser.Copy(image))
            {
                int w = copy.Width, h = copy.Height;
                int[] src = new int[w * h];
                BitmapData data = copy.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // Each Marshal.Copy moves w ints, one row, into src starting at y * w.
                try { for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, src, y * w, w); }
                finally { copy.UnlockBits(data); }
                src = Process(src, w, h, white, sharp);
                Bitmap outImg = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                data = outImg.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try { for (int y = 0; y < h; y++) Marshal.Copy(src, y * w, data.Scan0 + y * data.Stride, w); }
                finally { outImg.UnlockBits(data); }
                return outImg;
            }
        }
    }

    /// <summary>
    /// Shows Picture scaled to the scene bounds that ZoomSurface works out from SceneSize.
    /// </summary>
    public class PhotoPreviewView : ZoomSurface
    {
        public Bitmap Picture;
        protected override SizeF SceneSize
        {
            // With no picture the scene is 1 by 1 instead of zero size.
            get { return Picture != null ? (SizeF)Picture.Size : new SizeF(1f, 1f); }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // The grey fill stays visible around the picture, and is all that shows when Picture
            // is null.
            e.Graphics.Clear(Color.LightGray);
            if (Picture != null) e.Graphics.DrawImage(Picture, SceneBounds);
        }
    }

}
