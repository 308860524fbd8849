/*
 * Turns a photographed question into an editable clean question, made of text and image blocks
 * kept in `draft`, with a live preview beside the source photo. When the form is shown it picks
 * one path: it loads existing clean blocks, runs the online recognizer if one is enabled with a
 * key, builds from a supplied analysis, or runs local recognition on a background thread. Block
 * edits go through RefreshBlocks, SelectBlock and UpdatePreview, and the `loading` flag keeps
 * programmatic control updates from writing back into blocks. Photo edits replace `source`, keep
 * one undo copy and set ImageChanged. Accept copies the edits into the caller's picture and
 * returns the draft through Result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace YanlisDefteri
{
    public class CleanEditor : Form
    {
        /// <summary>
        /// Set only in Accept, to the edited draft; if the form is closed any other way it stays
        /// null.
        /// </summary>
        public Question Result;
        /// <summary>
        /// False while recognition runs; most handlers check it and ignore clicks until the draft
        /// has been rebuilt.
        /// </summary>
        public bool Ready;
        /// <summary>
        /// Set by every operation that replaces or paints `source`; Accept uses it to decide
        /// whether the caller's picture must be overwritten.
        /// </summary>
        public bool ImageChanged;
        /// <summary>
        /// originalPicture is the caller's bitmap and is only written in Accept; eraseUndo holds
        /// the single previous state of `source`.
        /// </summary>
        Bitmap originalPicture, eraseUndo;
        /// <summary>
        /// Working question edited in place; the ListBox indexes map one-to-one onto draft.Blocks.
        /// </summary>
        Question draft;
        /// <summary>
        /// Editing bitmap owned by this form; it is disposed whenever it is replaced, and again in
        /// Dispose.
        /// </summary>
        Bitmap source;
        /// <summary>
        /// Last local recognition result, which Recompose needs; ReadOnline sets it to null because
        /// online blocks do not come from it.
        /// </summary>
        Analysis analysis;
        CropView crop;
        ListBox blocks;
        TextBox editor, title;
        ComboBox subject;
        NumericUpDown fontSize, imageSize;
        QuestionPreview preview;
        Button save;
        Label status;
        /// <summary>
        /// True while controls are filled from code, so the TextChanged and ValueChanged handlers
        /// do not write those values back into the selected block.
        /// </summary>
        bool loading;
        SplitContainer workspace;
        OnlineConfig online;
        List<string> groups;
        Button onlineButton, stop;
        /// <summary>
        /// Non-null only while an online read is in progress; it blocks a second run and is the
        /// target of the stop button and of form closing.
        /// </summary>
        System.Threading.CancellationTokenSource running;

        public CleanEditor(Question original, Bitmap picture, List<string> groups,
            Analysis initial = null, OnlineConfig connection = null)
        {
            online = connection;
            this.groups = groups;
            // All edits go to the value returned here rather than to `original`, and that value
            // reaches the caller only through Result.
            draft = CleanContent.Copy(original);
            originalPicture = picture;
            // Edits are made on this separate bitmap and reach `picture` only in Accept, and only
            // when ImageChanged is set.
            source = InkEraser.Copy(picture);
            analysis = initial;
            Text = "Temiz soru oluştur • Metin ve şekil düzenleyici";
            Size = new Size(1260, 840); MinimumSize = new Size(1060, 700);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10f); BackColor = UI.Bg;

            var header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 112,
                Padding = new Padding(10, 7, 0, 0), WrapContents = true };
            title = new TextBox { Text = draft.Title, Width = 220, Margin = new Padding(4, 7, 8, 0) };
            subject = new ComboBox { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(4, 6, 10, 0) };
            subject.Items.AddRange(groups.Cast<object>().ToArray());
            // If draft.Subject is not among the groups, the list stays unselected and Accept keeps
            // the existing draft.Subject.
            subject.SelectedItem = draft.Subject;
            // The value is clamped into 8..22 because NumericUpDown rejects a Value outside
            // Minimum and Maximum; for example 30 shows as 22 and 5 as 8, and draft.FontPoints
            // itself is unchanged until the user edits it.
            fontSize = new NumericUpDown { Minimum = 8, Maximum = 22,
                Value = (decimal)Math.Max(8, Math.Min(22, draft.FontPoints)), Width = 55,
                Margin = new Padding(4, 6, 8, 0) };
            // Manual mode: ReadOnline then requires Ready and asks for confirmation before
            // replacing existing content.
            onlineButton = UI.Button("İnternetle iyileştir", async (s, e) => await ReadOnline(true));
            header.Controls.AddRange(new Control[] {
                new Label { Text = "Soru adı", AutoSize = true, Margin = new Padding(4, 10, 0, 0) },
                title, subject,
                new Label { Text = "Yazı boyutu", AutoSize = true, Margin = new Padding(4, 10, 0, 0) },
                fontSize, UI.Button("Yerel OCR", async (s, e) => await RecognizeAgain()),
                onlineButton,
                UI.Button("Soru boyutu", (s, e) => {
                    if (!Ready) return;
                    // The preview is only redrawn when the dialog returns OK.
                    using (var dlg = new QuestionSizeDialog(draft))
                        if (dlg.ShowDialog(this) == DialogResult.OK) UpdatePreview();
                }),
                UI.Button("Kontrol notları", (s, e) => MessageBox.Show(this,
                    string.IsNullOrWhiteSpace(draft.ReviewNotes)
                        ? "Ek kontrol notu yok. Metni, şıkları ve şekil alanlarını yine de fotoğrafla karşılaştırın."
                        : draft.ReviewNotes, "Kontrol notları"))
            });

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 66,
                Padding = new Padding(10, 5, 0, 0), WrapContents = false };
            save = UI.Button("Temiz soruyu kaydet", (s, e) => Accept());
            save.BackColor = UI.Accent; save.ForeColor = Color.White;
            // This only signals the token; ReadOnline's finally block restores the controls.
            stop = UI.Button("İşlemi durdur", (s, e) => { if (running != null) running.Cancel(); });
            stop.Enabled = false;
            status = new Label { Width = 670, Height = 54, Padding = new Padding(10, 3, 0, 0),
                ForeColor = Color.DimGray };
            buttons.Controls.AddRange(new Control[] { save, UI.Button("Vazgeç", (s, e) => Close()),
                stop, status });

            // This splitter distance is provisional; Shown recomputes it once the real width is
            // known.
            workspace = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 510,
                Size = new Size(1220, 650), Panel1MinSize = 320, Panel2MinSize = 500,
                SplitterWidth = 9 };

            // The initial selection covers the whole photo.
            crop = new CropView { Dock = DockStyle.Fill, Picture = source,
                Selection = new Rectangle(0, 0, source.Width, source.Height) };
            var left = new Label { Dock = DockStyle.Top, Height = 61, Padding = new Padding(12, 8, 8, 0),
                Text = "KAYNAK FOTOĞRAF\nAlanı fareyle seçin: silin, şekil ekleyin veya yeniden kırpın." };
            var tools = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 174,
                Padding = new Padding(5), WrapContents = true, AutoScroll = true };
            tools.Controls.Add(UI.Button("Beyaz zemin / netleştir", (s, e) => {
                if (!Ready) return;
                // The dialog returns a new bitmap. The old source is copied for undo and then
                // disposed, and both crop and preview are pointed at the replacement, which keeps
                // them from drawing a disposed bitmap.
                using (var dlg = new PhotoEnhanceDialog(source)) {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    RememberErase();
                    source.Dispose();
                    source = dlg.Result;
                    ImageChanged = true;
                    crop.Picture = source;
                    preview.Source = source;
                    crop.Invalidate();
                    UpdatePreview();
                }
            }));
            tools.Controls.Add(UI.Button("OCR • görseller sabit", (s, e) => {
                if (!Ready) return;
                using (var dlg = new FixedOcrDialog(source)) {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    RememberErase();
                    source.Dispose();
                    source = dlg.Result;
                    ImageChanged = true;
                    crop.Picture = source;
                    preview.Source = source;
                    // After the same replacement, OriginalLayout.Preserve is applied to the draft
                    // with the new source, so the block list is reloaded from index 0.
                    OriginalLayout.Preserve(draft, source);
                    RefreshBlocks(0);
                    crop.Invalidate();
                    UpdatePreview();
                }
            }));
            tools.Controls.AddRange(new Control[] {
                UI.Button("Seçili alanı sil", (s, e) => EraseArea()),
                UI.Button("Silgiyi geri al", (s, e) => UndoErase()),
                UI.Button("Fırça silgisi", (s, e) => EraseBrush()),
                UI.Button("Şekil ekle", (s, e) => AddFigure()),
                UI.Button("Seçili şekli yeniden kırp", (s, e) => RecropFigure()),
                UI.Button("Şekiller dışındaki yazıları al", (s, e) => Recompose()) });
            // Docking is laid out in reverse order of addition, so the Fill host is added first
            // and receives what remains after the Top label and the Bottom tools are placed; the
            // same order holds for workspace, header and buttons below.
            workspace.Panel1.Controls.Add(new ZoomHost(crop));
            workspace.Panel1.Controls.Add(left);
            workspace.Panel1.Controls.Add(tools);

            var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1,
                Padding = new Padding(6) };
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 125));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            right.Controls.Add(new Label { Text = "TEMİZ SORU · blok seçin, metni düzeltin",
                AutoSize = true, ForeColor = UI.Accent }, 0, 0);
            blocks = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false,
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 24 };
            blocks.SelectedIndexChanged += (s, e) => SelectBlock();
            // The index is checked against draft.Blocks because the list items and draft.Blocks
            // can briefly differ after draft.Blocks is replaced. Labels come from each block's
            // ToString, cut with an ellipsis to a single line.
            blocks.DrawItem += (s, e) => {
                e.DrawBackground();
                if (e.Index >= 0 && e.Index < draft.Blocks.Count)
                    TextRenderer.DrawText(e.Graphics, draft.Blocks[e.Index].ToString(), blocks.Font,
                        e.Bounds, e.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine
                        | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
            right.Controls.Add(blocks, 0, 1);
            editor = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true, Font = new Font("Segoe UI", 11f) };
            editor.TextChanged += (s, e) => {
                if (!loading && Selected != null && Selected.Kind == "text") {
                    // Carriage returns are stripped so stored text uses only "\n"; for example
                    // "a\r\nb" is stored as "a\nb".
                    Selected.Text = editor.Text.Replace("\r", "");
                    UpdatePreview();
                }
            };
            right.Controls.Add(editor, 0, 2);
            // Width of an image block as a percentage, limited to 15..100.
            imageSize = new NumericUpDown { Minimum = 15, Maximum = 100, Value = 75, Width = 58,
                Margin = new Padding(4, 10, 0, 0) };
            imageSize.ValueChanged += (s, e) => {
                if (!loading && Selected != null && Selected.Kind == "image") {
                    Selected.Percent = (float)imageSize.Value;
                    UpdatePreview();
                }
            };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            actions.Controls.AddRange(new Control[] {
                UI.Button("+ Metin", (s, e) => { draft.Blocks.Add(new ContentBlock { Text = "Yeni metin" });
                    RefreshBlocks(draft.Blocks.Count - 1); }),
                UI.Button("↑", (s, e) => MoveBlock(-1)), UI.Button("↓", (s, e) => MoveBlock(1)),
                UI.Button("Bloğu sil", (s, e) => Remove()),
                new Label { Text = "Şekil %", AutoSize = true, Margin = new Padding(4, 14, 0, 0) },
                imageSize,
                UI.Button("Yerlerini düzenle", (s, e) => {
                    if (!Ready) return;
                    using (var dlg = new BlockPositionDialog(draft, source)) {
                        if (dlg.ShowDialog(this) != DialogResult.OK) return;
                        // The whole block list is replaced by the dialog's result, and the first
                        // block is reselected.
                        draft.Blocks = dlg.Result.Blocks;
                        RefreshBlocks(0);
                    }
                }),
                UI.Button("Orijinali koru", (s, e) => {
                    if (!Ready) return;
                    if (MessageBox.Show(this, "Düzenlenen bloklar yerine orijinal fotoğraf kullanılsın mı?",
                        "Orijinal görünüm", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                    // Applied only after the user confirms, because it replaces the edited blocks.
                    OriginalLayout.Preserve(draft, source);
                    RefreshBlocks(0);
                }) });
            right.Controls.Add(actions, 0, 3);
            preview = new QuestionPreview { Question = draft, Source = source };
            right.Controls.Add(new ZoomHost(preview), 0, 4);
            workspace.Panel2.Controls.Add(right);
            Controls.Add(workspace);
            Controls.Add(header);
            Controls.Add(buttons);
            // Subscribed after construction, so the Value set in the initializer does not write
            // into the draft.
            fontSize.ValueChanged += (s, e) => { draft.FontPoints = (float)fontSize.Value;
                UpdatePreview(); };
            Shown += async (s, e) => {
                // The left panel gets 43% of the width, clamped so the right keeps at least 510
                // pixels and the left at least 320; for a width of 1220, 1220*.43 gives 524, which
                // is below 1220-510=710 and above 320, so 524 is used.
                workspace.SplitterDistance = Math.Max(320, Math.Min(workspace.Width - 510,
                    (int)(workspace.Width * .43f)));
                // Existing clean blocks are loaded without recognition; the other branches start
                // online, analysis-based or local recognition in that order of preference.
                if (draft.Clean && draft.Blocks.Count > 0) {
                    Ready = true;
                    RefreshBlocks(0);
                    status.Text = "Metin ve şekiller düzenlenebilir. İnternetle iyileştir fotoğrafı OpenAI'ye gönderir.\n"
                        + (draft.RecognitionSource ?? "");
                    // A single image block exactly the size of the photo means the layout is kept
                    // as one picture, so the status explains how to split it.
                    if (draft.Blocks.Count == 1 && draft.Blocks[0].Kind == "image"
                        && draft.Blocks[0].Width == source.Width && draft.Blocks[0].Height == source.Height)
                        status.Text = "Orijinal düzen tek görüntü olarak korunuyor. Yazı ve resimleri ayrı taşımak için Yerel OCR ile dönüştürün.";
                } else if (online != null && online.Enabled && online.HasKey) { await ReadOnline(false); }
                else if (initial != null) BuildInitial(initial);
                else await ReadSource();
            };
        }
        /// <summary>
        /// Maps the ListBox selection onto draft.Blocks; it is null when nothing is selected or the
        /// index is out of range.
        /// </summary>
        ContentBlock Selected { get { return blocks.SelectedIndex < 0 || blocks.SelectedIndex >= draft.Blocks.Count
            ? null : draft.Blocks[blocks.SelectedIndex]; } }

        async System.Threading.Tasks.Task ReadSource()
        {
            // Disabling the workspace and save during recognition prevents edits to blocks that
            // BuildInitial is about to replace.
            Ready = false; save.Enabled = false; workspace.Enabled = false;
            status.Text = "Fotoğraftaki yazılar bilgisayarda tanınıyor…";
            // The background thread reads its own clone, which is disposed inside the task, while
            // the UI thread keeps `source`.
            var snapshot = (Bitmap)source.Clone();
            Analysis result = await System.Threading.Tasks.Task.Run(() => {
                using (snapshot) return Recognition.Read(snapshot);
            });
            // The form may have closed during the await; its controls would then be disposed.
            if (IsDisposed) return;
            BuildInitial(result);
        }

        /// <summary>
        /// Stores the analysis for Recompose, marks the draft as clean, and builds blocks from the
        /// detected picture areas and the recognized text. At least one block is kept so the editor
        /// has something to select, and the status depends on whether result.Error is non-empty.
        /// </summary>
        void BuildInitial(Analysis result)
        {
            analysis = result;
            draft.Clean = true;
            draft.RecognitionSource = "Yerel Windows OCR";
            draft.ReviewNotes = "Yerel OCR kullanıldı. Formülleri, şıkları ve şekil sınırlarını kontrol edin.";
            var pictures = CleanContent.DetectPictures(source, result);
            draft.Blocks = CleanContent.Compose(result, pictures);
            if (draft.Blocks.Count == 0) draft.Blocks.Add(new ContentBlock());
            Ready = true; save.Enabled = true; workspace.Enabled = true; RefreshBlocks(0);
            status.Text = result.Error.Length > 0
                ? "Metin tanınamadı. Yazıları elle girip şekilleri seçebilirsiniz."
                : "Yerel OCR tamamlandı. İnternetle iyileştir fotoğrafı OpenAI'ye gönderir; API anahtarı ve ücretli kullanım gerekir.";
        }

        async System.Threading.Tasks.Task ReadOnline(bool manual)
        {
            // An automatic call from Shown runs while Ready is still false; a manual call needs
            // Ready, and a run already in progress is never started twice.
            if (running != null || (!Ready && manual)) return;
            if (online == null) { status.Text = "Bağlantı ayarlarından internet incelemesini yapılandırın."; return; }
            // With no key, the configuration dialog opens; if a key is still missing afterwards,
            // nothing is sent.
            if (!online.HasKey) { using (var dialog = new OnlineConfigDialog(online)) dialog.ShowDialog(this);
                if (!online.HasKey) return; }
            // Confirmation is asked only for a manual run on a draft that already has an image
            // block or non-blank text.
            if (manual && draft.Blocks.Any(b => b.Kind == "image" || !string.IsNullOrWhiteSpace(b.Text))
                && MessageBox.Show(this, "Fotoğraf OpenAI'ye gönderilip mevcut metin ve şekil blokları yeniden oluşturulsun mu? API kullanımı ücretlidir.",
                "İnternetle iyileştir", MessageBoxButtons.YesNo) != DialogResult.Yes) return;

            running = new System.Threading.CancellationTokenSource();
            // The token is held locally so the request keeps it after the finally block disposes
            // and clears `running`.
            var cancel = running.Token;
            Ready = false; save.Enabled = false; workspace.Enabled = false; onlineButton.Enabled = false;
            title.Enabled = subject.Enabled = fontSize.Enabled = false; stop.Enabled = true;
            status.Text = "Fotoğraf OpenAI ile inceleniyor… Metin, şıklar ve şekiller ayrılıyor.\nBu işlem internet bağlantısı kullanır.";
            try {
                OnlineResult result;
                // The clone and online.Copy() give the request fixed inputs while the UI thread
                // keeps its own source and settings.
                using (var snapshot = (Bitmap)source.Clone())
                using (var recognizer = new OnlineRecognizer())
                    result = await recognizer.ReadAsync(snapshot, online.Copy(), groups, cancel);
                // If the form closed during the await, nothing is applied; the finally block still
                // runs but skips the control updates.
                if (IsDisposed) return;
                // A result that arrives after Stop was pressed is discarded, and the previous
                // content is kept.
                cancel.ThrowIfCancellationRequested();
                draft.Blocks = result.Blocks;
                draft.Clean = true;
                draft.RecognitionSource = "OpenAI · " + result.Model;
                draft.ReviewNotes = result.Notes;
                if (!string.IsNullOrWhiteSpace(result.Title)) title.Text = result.Title;
                // A subject that is not among the groups leaves the list unselected.
                subject.SelectedItem = result.Subject;
                // Recompose now asks for local recognition first, since the stored analysis does
                // not match the online blocks.
                analysis = null;
                RefreshBlocks(0);
                status.Text = "İnternet incelemesi tamamlandı. Metni ve şekil sınırlarını kontrol edip kaydedin.\n"
                    + (string.IsNullOrWhiteSpace(result.Notes) ? "Ek belirsizlik bildirilmedi." : "Kontrol notları var; üstteki düğmeden okuyabilirsiniz.");
            } catch (OperationCanceledException) {
                if (!IsDisposed) status.Text = "İnceleme durduruldu; önceki içerik korundu. Gönderilmiş istek ücretlendirilmiş olabilir.";
            } catch (Exception e) {
                // OperationCanceledException is caught first, so only other failures reach here;
                // an InvalidOperationException shows its own message, and any other error shows a
                // generic one.
                if (!IsDisposed) status.Text = e is InvalidOperationException ? e.Message
                    : "İnceleme tamamlanamadı. Önceki içerik korundu; tekrar deneyebilir veya Yerel OCR kullanabilirsiniz.";
            } finally {
                // This runs on every outcome: it clears `running`, restores the controls unless
                // the form is disposed, and gives an empty block list one placeholder block.
                running.Dispose(); running = null; if (!IsDisposed) {
                    Ready = true; save.Enabled = workspace.Enabled = onlineButton.Enabled = true;
                    title.Enabled = subject.Enabled = fontSize.Enabled = true;
                    stop.Enabled = false;
                    if (draft.Blocks.Count == 0) { draft.Clean = true; draft.Blocks.Add(new ContentBlock()); RefreshBlocks(0); }
                }
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cancels an online read that is still running; ReadOnline's IsDisposed checks keep it
            // from touching disposed controls afterwards.
            if (running != null) running.Cancel();
            base.OnFormClosed(e);
        }

        async System.Threading.Tasks.Task RecognizeAgain()
        {
            // No question is asked while recognition is running.
            if (!Ready || MessageBox.Show(this, "Düzenlenen metin ve şekil blokları yeniden oluşturulsun mu?",
                "Metni yeniden tanı", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            await ReadSource();
        }

        void SelectBlock()
        {
            // `loading` stays set while editor.Text and imageSize.Value are assigned, so their
            // handlers do not write those values back into the block.
            loading = true;
            var block = Selected;
            editor.Enabled = block != null && block.Kind == "text";
            editor.Text = block == null ? ""
                : block.Kind == "text" ? block.Text
                : "Bu blok fotoğraftan kopyalanan bir şekildir. Solda yeniden seçebilir, genişliğini yüzde olarak değiştirebilirsiniz.";
            imageSize.Enabled = block != null && block.Kind == "image";
            if (block != null && block.Kind == "image") {
                // The stored percent is clamped into the control's range, so a block at 120 shows
                // 100.
                imageSize.Value = (decimal)Math.Max(15, Math.Min(100, block.Percent));
                // The crop selection moves to the image's source region, so recropping starts from
                // its current bounds.
                crop.Selection = block.Source;
                crop.Invalidate();
            }
            loading = false;
        }

        void RefreshBlocks(int selected)
        {
            loading = true;
            blocks.Items.Clear();
            foreach (var block in draft.Blocks) blocks.Items.Add(block);
            // The requested index is clamped to the last item; an empty list gives -1, which means
            // no selection.
            blocks.SelectedIndex = Math.Min(selected, blocks.Items.Count - 1);
            // SelectBlock and UpdatePreview run once the list is complete.
            loading = false; SelectBlock(); UpdatePreview();
        }

        void UpdatePreview()
        {
            // The question is reassigned because draft.Blocks may have been replaced; the list is
            // invalidated so the owner-drawn labels show edited text.
            preview.Question = draft;
            preview.RefreshContent();
            blocks.Invalidate();
        }

        Rectangle Selection()
        {
            // Clips the user's selection to the photo; for example (-10,-10,50,50) becomes
            // (0,0,40,40), and a selection completely outside gives an empty rectangle.
            return Rectangle.Intersect(crop.Selection,
                new Rectangle(0, 0, source.Width, source.Height));
        }

        void AddFigure()
        {
            if (!Ready) return;
            var area = Selection();
            // Areas under 15 pixels on either side are treated as no selection.
            if (area.Width < 15 || area.Height < 15) {
                MessageBox.Show(this, "Önce fotoğraftaki şekli fareyle seçin.");
                return;
            }
            // Inserts after the selected block, or at index 0 when nothing is selected
            // (SelectedIndex -1).
            int insert = blocks.SelectedIndex + 1;
            draft.Blocks.Insert(insert, new ContentBlock { Kind = "image", X = area.X, Y = area.Y,
                Width = area.Width, Height = area.Height });
            RefreshBlocks(insert);
            status.Text = "Şekil eklendi. Şekil içindeki harfler metinde tekrarlanıyorsa ‘Şekiller dışındaki yazıları al’ ile ayırabilirsiniz.";
        }

        void RecropFigure()
        {
            // Replaces the bounds of the selected image block with the current selection; any
            // other case is ignored without a message.
            var block = Selected; var area = Selection();
            if (block == null || block.Kind != "image" || area.Width < 15 || area.Height < 15) return;
            block.X = area.X; block.Y = area.Y; block.Width = area.Width; block.Height = area.Height;
            UpdatePreview();
        }

        void Recompose()
        {
            if (!Ready) return;
            // Requires the stored local analysis; after an online read it is null.
            if (analysis == null) { MessageBox.Show(this, "Önce Metni yeniden tanı düğmesini kullanın."); return; }
            if (MessageBox.Show(this, "Metin düzeltmeleri silinip, seçilen şekillerin dışındaki yazılar yeniden alınsın mı?",
                "Metni yeniden oluştur", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // Replaces every block, including corrected text, with blocks composed again from the
            // analysis, passing the Source rectangles of the current image blocks as picture
            // areas.
            draft.Blocks = CleanContent.Compose(analysis,
                draft.Blocks.Where(b => b.Kind == "image").Select(b => b.Source));
            RefreshBlocks(0);
        }

        void MoveBlock(int delta)
        {
            // delta is -1 or +1; for example, moving up from index 2 puts the block at 1, and
            // moving past either end does nothing.
            int at = blocks.SelectedIndex, to = at + delta;
            if (at < 0 || to < 0 || to >= draft.Blocks.Count) return;
            var item = draft.Blocks[at]; draft.Blocks.RemoveAt(at); draft.Blocks.Insert(to, item);
            RefreshBlocks(to);
        }

        void Remove()
        {
            int at = blocks.SelectedIndex;
            if (at < 0) return;
            draft.Blocks.RemoveAt(at);
            // Selects the previous block, or index 0 when the first one was removed; the list may
            // become empty.
            RefreshBlocks(Math.Max(0, at - 1));
        }

        void RememberErase()
        {
            // Only one undo level is kept, so the previous copy is disposed and only the last
            // photo change can be undone.
            if (eraseUndo != null) eraseUndo.Dispose();
            eraseUndo = InkEraser.Copy(source);
        }
        void EraseArea()
        {
            if (!Ready) return;
            var area = Selection();
            if (area.Width < 1 || area.Height < 1) return;
            RememberErase();
            // Paints white directly into `source`, after the undo copy has been taken.
            using (var graphics = Graphics.FromImage(source))
                graphics.FillRectangle(Brushes.White, area);
            ImageChanged = true;
            crop.Invalidate();
            UpdatePreview();
            status.Text = "Seçili fotoğraf alanı silindi. Metin bloğundaki yazıyı sağdaki kutuda düzenleyin. Silgiyi geri al ile son silmeyi geri alın.";
        }
        void UndoErase()
        {
            if (!Ready || eraseUndo == null) return;
            // The current bitmap is disposed, the undo copy becomes the source, and the undo slot
            // is cleared so a second undo does nothing; blocks are left as they are.
            source.Dispose(); source = eraseUndo; eraseUndo = null;
            ImageChanged = true; crop.Picture = source; preview.Source = source;
            crop.Invalidate(); UpdatePreview();
        }
        void EraseBrush()
        {
            if (!Ready) return;
            // Uses the same replacement pattern as the enhance tool: copy for undo, dispose, then
            // repoint crop and preview.
            using (var dlg = new InkEraserDialog(source)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                RememberErase();
                source.Dispose();
                source = dlg.Result;
                ImageChanged = true;
                crop.Picture = source;
                preview.Source = source;
                crop.Invalidate();
                UpdatePreview();
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                // Only the bitmaps this form created are disposed; originalPicture belongs to the
                // caller.
                if (source != null) { source.Dispose(); source = null; }
                if (eraseUndo != null) { eraseUndo.Dispose(); eraseUndo = null; }
            }
            base.Dispose(disposing);
        }

        void Accept()
        {
            if (!Ready) return;
            // A title is required, plus at least one image block or one non-blank text block.
            if (string.IsNullOrWhiteSpace(title.Text)
                || !draft.Blocks.Any(b => b.Kind == "image" || !string.IsNullOrWhiteSpace(b.Text))) {
                MessageBox.Show(this, "Soru adı ve en az bir metin veya şekil bloğu gerekli."); return;
            }
            draft.Title = title.Text.Trim();
            draft.Subject = subject.SelectedItem as string ?? draft.Subject;
            draft.Clean = true;
            // draft.Text joins only the text blocks with "\n"; for example, blocks "A", an image,
            // then "B" give "A\nB".
            draft.Text = string.Join("\n", draft.Blocks.Where(b => b.Kind == "text").Select(b => b.Text));
            // The edits are drawn over the caller's bitmap at (0,0) at the source's own size, so
            // the caller's picture changes in place.
            if (ImageChanged) using (var graphics = Graphics.FromImage(originalPicture))
                graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
            Result = draft;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
