/*
 * A dialog where the user frames rectangles on an image to protect them, then previews whitening
 * and sharpening applied outside them. Each change to the checkboxes or to the protected list
 * calls RefreshImage, which hands the untouched original, the two options and the rectangles to
 * PhotoEnhanceCore.ApplyProtected on a worker task and swaps the result in as the preview. The
 * shared busy flag blocks overlapping runs and closing while one is in progress. Apply returns the
 * preview as Result with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace YanlisDefteri
{
    public class PhotoEnhanceDialog : Form
    {
        public Bitmap Result;
        /// <summary>
        /// original is never replaced. preview holds the latest processed image and is null before
        /// the first run or after a failed one.
        /// </summary>
        Bitmap original, preview;
        CropView view;
        /// <summary>
        /// Kept in the order added, so the remove button drops the most recent one.
        /// </summary>
        List<Rectangle> regions = new List<Rectangle>();
        Button protect, clear;
        Label count;
        CheckBox white, sharp, compare;
        Button apply;
        bool busy;

        public PhotoEnhanceDialog(Image source)
        {
            original = InkEraser.Copy(source);
            Text = "Beyaz zemin ve netleştirme";
            Width = 1050; Height = 780; MinimumSize = new Size(800, 600);
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10F);
            view = new CropView { Picture = original, Selection = new Rectangle(0, 0, original.Width, original.Height) };

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 155, Padding = new Padding(8) };
            white = new CheckBox { Text = "Kâğıt zeminini beyazlat", Checked = true, AutoSize = true };
            sharp = new CheckBox { Text = "Korunan alan dışında netleştir", Checked = false, AutoSize = true };
            compare = new CheckBox { Text = "Orijinali göster", AutoSize = true };
            // Does nothing until a preview exists. Result is taken from InkEraser.Copy(preview),
            // not from preview itself, which Dispose releases.
            apply = UI.Button("Uygula", delegate { if (preview == null) return; Result = InkEraser.Copy(preview); DialogResult = DialogResult.OK; Close(); });
            count = new Label { AutoSize = true, Text = "Korunan görsel: 0" };
            protect = UI.Button("Seçili resmi koru", async delegate
            {
                if (busy) return;
                // Clips the selection to the image. For example, (-10,-10,50,50) on a 100x100
                // image becomes (0,0,40,40). Anything under 2 pixels in either dimension is
                // ignored.
                Rectangle r = Rectangle.Intersect(view.Selection, new Rectangle(0, 0, original.Width, original.Height));
                if (r.Width < 2 || r.Height < 2) return;
                regions.Add(r); count.Text = "Korunan görsel: " + regions.Count;
                view.Selection = new Rectangle(0, 0, original.Width, original.Height);
                await RefreshImage();
            });
            clear = UI.Button("Son korumayı kaldır", async delegate
            {
                if (busy || regions.Count == 0) return;
                regions.RemoveAt(regions.Count - 1); count.Text = "Korunan görsel: " + regions.Count;
                await RefreshImage();
            });
            bottom.Controls.AddRange(new Control[] { protect, clear, count });
            bottom.Controls.AddRange(new Control[] { white, sharp, compare, apply, UI.Button("Orijinalle devam et", delegate { Close(); }) });
            Controls.Add(new ZoomHost(view));
            Controls.Add(bottom);
            Controls.Add(new Label { Dock = DockStyle.Top, Height = 90, Padding = new Padding(10), Text = "Önce resim, grafik ve şekilleri fareyle çerçeveleyip Seçili resmi koru düğmesine basın. Her görsel için tekrarlayın. Korunan alanlar renkli veya siyah-beyaz fark etmeksizin piksel piksel aynı kalır. Netleştirme bu alanlara uygulanmaz. Tam çözünürlük ve kayıpsız PNG korunur. Ctrl + tekerlek: yakınlaştır." });
            white.CheckedChanged += async delegate { await RefreshImage(); };
            sharp.CheckedChanged += async delegate { await RefreshImage(); };
            // Only swaps the displayed bitmap without reprocessing, and falls back to original
            // while there is no preview.
            compare.CheckedChanged += delegate { view.Picture = compare.Checked ? original : (preview ?? original); view.Invalidate(); };
            Shown += async delegate { await RefreshImage(); };
            // The worker task still reads original, which Dispose would release if the form closed
            // mid-run.
            FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        }

        async Task RefreshImage()
        {
            if (busy) return;
            busy = true;
            white.Enabled = sharp.Enabled = apply.Enabled = protect.Enabled = clear.Enabled = view.Enabled = false;
            // The options are read here on the UI thread. regions.ToArray runs inside the task, so
            // the list must not change meanwhile, which the disabled buttons and busy guards
            // ensure.
            bool whiten = white.Checked, sharpen = sharp.Checked;
            try
            {
                Bitmap image = await Task.Run(() => PhotoEnhanceCore.ApplyProtected(original, whiten, sharpen, regions.ToArray()));
                // The view is switched before the old preview is disposed, so it never paints a
                // released bitmap.
                Bitmap old = preview;
                preview = image;
                view.Picture = compare.Checked ? original : preview;
                if (old != null) old.Dispose();
                view.Invalidate();
            }
            catch (Exception ex)
            {
                // On failure the view falls back to the original and the preview is dropped, which
                // leaves Apply disabled.
                view.Picture = original;
                if (preview != null) { preview.Dispose(); preview = null; }
                view.Invalidate();
                MessageBox.Show(this, "Temizleme yapılamadı: " + ex.Message);
            }
            finally { white.Enabled = sharp.Enabled = protect.Enabled = clear.Enabled = view.Enabled = true; apply.Enabled = preview != null; busy = false; }
        }

        protected override void Dispose(bool disposing)
        {
            // Both bitmaps belong to this dialog, and Result is left to the caller.
            if (disposing) { original.Dispose(); if (preview != null) preview.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
