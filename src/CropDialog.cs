/*
 * Loads a photo into a dialog where the user marks the rectangle holding one question, then hands
 * back that crop, a chosen subject and the recognized text lines inside it. The constructor
 * upright-turns and redraws the image, builds the controls, and on first show offers an enhance
 * step before recognition runs on a background thread. Erasing ink or rotating changes the working
 * bitmap and reruns recognition, and the busy flag keeps these and the area suggestion from
 * starting while a run is pending. A second class paints one page of sheets scaled onto a fixed
 * 210 by 297 scene.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace YanlisDefteri
{
    public class CropDialog : Form
    {
        /// <summary>
        /// Result, Subject, Extracted and CroppedAnalysis are what the caller reads after an OK
        /// result; Result stays null unless Accept succeeds.
        /// </summary>
        public Bitmap Result;
        public string Subject;
        public string Extracted = "";
        public Analysis CroppedAnalysis = new Analysis();
        CropView view;
        ComboBox subjects;
        Label status;
        ToolTip tip = new ToolTip();
        Button add;
        List<string> groups;
        /// <summary>
        /// Owned by the dialog: when enhancing or erasing returns a new bitmap the old one is
        /// disposed first, and the last one is disposed with the form.
        /// </summary>
        Bitmap working;
        /// <summary>
        /// True from the start of Analyze until its result arrives; rotating, erasing and
        /// suggesting check it so the picture is not changed under a running read.
        /// </summary>
        bool busy;
        Analysis analysis;

        public CropDialog(string path, List<string> groupList, string fallback)
        {
            groups = groupList;
            Text = "Soruyu hazırla • " + Path.GetFileName(path);
            Width = 1100; Height = 800;
            MinimumSize = new Size(1020, 600);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10);
            BackColor = UI.Bg;
            using (Image source = Image.FromFile(path))
            {
                try
                {
                    // 0x0112 is the EXIF Orientation tag; values 3, 6 and 8 turn the image by 180,
                    // 90 and 270 degrees, other values leave it as stored, and any read failure is
                    // ignored.
                    if (source.PropertyIdList.Contains(0x0112))
                    {
                        int orientation = source.GetPropertyItem(0x0112).Value[0];
                        if (orientation == 3) source.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        if (orientation == 6) source.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        if (orientation == 8) source.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    }
                }
                catch { }
                // The photo is redrawn onto a white 32bpp ARGB bitmap, the format of
                // InkEraser.Copy, so transparent areas become white and every later step gets one
                // pixel format (libgdiplus also crashes rotating a 24-bit bitmap that a Graphics has
                // drawn on). This also frees the file, because the source image is disposed when
                // the using block ends.
                working = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(working))
                {
                    g.Clear(Color.White);
                    g.DrawImage(source, 0, 0, working.Width, working.Height);
                }
            }
            Label help = new Label { Dock = DockStyle.Top, Height = 64, Text = "Soru ve tüm şıkları kapsayacak şekilde fareyle bir dikdörtgen çizin.\nŞekilleri seçimin içinde bırakın; çözüm ve cevap anahtarını dışarıda tutun.", Padding = new Padding(16, 10, 12, 8) };
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 180, Padding = new Padding(12) };
            FlowLayoutPanel tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 106, WrapContents = true };
            subjects = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150, Margin = new Padding(6, 9, 6, 6) };
            subjects.Items.AddRange(groups.Cast<object>().ToArray());
            // The picker is hidden only when the list holds exactly that one group name, since
            // there is then nothing to choose.
            subjects.Visible = groups.Count != 1 || groups[0] != "Atanmamış sorular";
            // Picks the fallback if listed, else "Diğer" if listed, else the first group, or
            // nothing for an empty list.
            subjects.SelectedItem = groups.Contains(fallback) ? fallback : groups.Contains("Diğer") ? "Diğer" : groups.FirstOrDefault();
            add = UI.Button("Metni ve şekilleri düzenle", delegate { Accept(); });
            add.BackColor = UI.Accent; add.ForeColor = Color.White;
            tools.Controls.AddRange(new Control[] { UI.Button("Kalem izlerini sil", delegate { EraseInk(); }), UI.Button("90° döndür", delegate { Rotate(); }), UI.Button("Tüm resim", delegate {
                view.Selection = new Rectangle(0, 0, working.Width, working.Height);
                view.Invalidate();
            }), UI.Button("Alanı öner", delegate {
                if (!busy) { view.Selection = Recognition.Suggest(working, analysis ?? new Analysis()); view.Invalidate(); }
            }), subjects, add, UI.Button("Atla", delegate { Close(); }) });
            status = new Label { Dock = DockStyle.Fill, Padding = new Padding(4, 8, 4, 0), ForeColor = Color.DimGray };
            bottom.Controls.Add(status);
            bottom.Controls.Add(tools);
            view = new CropView { Dock = DockStyle.Fill, Picture = working, Selection = new Rectangle(0, 0, working.Width, working.Height) };
            Controls.Add(new ZoomHost(view));
            Controls.Add(help);
            Controls.Add(bottom);
            // Enhancing runs before the first analysis so recognition sees the enhanced picture
            // rather than the raw one.
            Shown += async delegate
            {
                using (PhotoEnhanceDialog enhance = new PhotoEnhanceDialog(working))
                    if (enhance.ShowDialog(this) == DialogResult.OK)
                    {
                        working.Dispose();
                        working = enhance.Result;
                        view.Picture = working;
                    }
                await Analyze();
            };
        }

        async Task Analyze()
        {
            busy = true;
            add.Enabled = false;
            view.Enabled = false;
            status.Text = "Fotoğraf bu bilgisayarda inceleniyor… İnternet kullanılmıyor.";
            // Recognition gets its own copy, disposed inside the task, so the UI thread can still
            // draw the working bitmap without sharing it.
            Bitmap snapshot = (Bitmap)working.Clone();
            Analysis result = await Task.Run(() => { using (snapshot) return Recognition.Read(snapshot); });
            // If the dialog was closed while recognition ran, its controls are gone, so the result
            // is dropped.
            if (IsDisposed) return;
            analysis = result;
            busy = false;
            add.Enabled = true;
            view.Enabled = true;
            Extracted = result.Text;
            // A non-empty error means recognition failed; the selection and subject keep their
            // current values and the error text is shown as a tooltip.
            if (result.Error.Length > 0)
            {
                status.Text = "Otomatik inceleme kullanılamadı. Alanı ve dersi elle seçebilirsiniz.";
                tip.SetToolTip(status, result.Error);
            }
            else
            {
                view.Selection = Recognition.Suggest(working, result);
                var guessed = Recognition.Guess(result.Text, groups);
                subjects.SelectedItem = guessed;
                status.Text = "Önerilen soru alanını kontrol edin. Yükleme sonunda ders seçebilirsiniz. El yazıları otomatik silinmez.\nBir fotoğrafta birden fazla soru varsa her soruyu ayrı ekleyin.";
                view.Invalidate();
            }
        }

        async void EraseInk()
        {
            if (busy) { MessageBox.Show(this, "Fotoğraf incelemesinin bitmesini bekleyin."); return; }
            using (InkEraserDialog erase = new InkEraserDialog(working))
                if (erase.ShowDialog(this) == DialogResult.OK)
                {
                    working.Dispose();
                    working = erase.Result;
                    view.Picture = working;
                    view.Invalidate();
                    await Analyze();
                }
        }

        async void Rotate()
        {
            if (busy) return;
            working.RotateFlip(RotateFlipType.Rotate90FlipNone);
            view.Selection = new Rectangle(0, 0, working.Width, working.Height);
            view.FitToWindow();
            await Analyze();
        }

        void Accept()
        {
            // Clips the selection to the image. Example: in a 1000 by 800 image, a selection at
            // (900, 700) sized 300 by 300 becomes 100 by 100.
            Rectangle r = Rectangle.Intersect(view.Selection, new Rectangle(0, 0, working.Width, working.Height));
            // Below 25 pixels in either direction the area is rejected and the dialog stays open.
            if (r.Width < 25 || r.Height < 25) { MessageBox.Show(this, "Lütfen soru ve şıkları kapsayan daha büyük bir alan seçin."); return; }
            Result = working.Clone(r, PixelFormat.Format24bppRgb);
            Subject = subjects.SelectedItem as string ?? "Diğer";
            // Extracted keeps every line that merely touches the crop, while CroppedAnalysis below
            // keeps only lines whose centre lies inside it, shifted into crop coordinates: a line
            // at X 150 with the crop starting at X 100 is stored at X 50.
            if (analysis != null) Extracted = string.Join("\n", analysis.Lines.Where(l => r.IntersectsWith(Rectangle.Ceiling(l.Rect))).Select(l => l.Text));
            if (analysis != null)
            {
                CroppedAnalysis.Error = analysis.Error;
                foreach (OcrLine line in analysis.Lines.Where(l => r.Contains((int)(l.Rect.X + l.Rect.Width / 2f), (int)(l.Rect.Y + l.Rect.Height / 2f))))
                    CroppedAnalysis.Lines.Add(new OcrLine { Text = line.Text, Rect = new RectangleF(line.Rect.X - r.X, line.Rect.Y - r.Y, line.Rect.Width, line.Rect.Height) });
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Disposes the tooltip and the current working bitmap, which is why replaced bitmaps are
        /// disposed elsewhere before being swapped.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); if (disposing && working != null) { working.Dispose(); working = null; } base.Dispose(disposing); }
    }
    public class PaperView : ZoomSurface
    {
        public List<Sheet> Pages = new List<Sheet>();
        public int PageIndex, Columns = 2;
        public Func<Question, Image> Images;
        public PaperView() { DoubleBuffered = true; BackColor = UI.Bg; }
        /// <summary>
        /// The scene is 210 by 297 units, the A4 proportions in millimetres, and page layout draws
        /// in these units.
        /// </summary>
        protected override SizeF SceneSize { get { return new SizeF(210, 297); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // With no pages there is no page to index, so a placeholder is drawn instead.
            if (Pages.Count == 0) { ModernUI.Empty(e.Graphics, ClientRectangle); return; }
            RectangleF paper = SceneBounds;
            // Pixels per scene unit; a paper 420 pixels wide gives 2.
            float scale = paper.Width / 210f;
            float left = paper.X, top = paper.Y;
            // A grey rectangle offset by 4 pixels under the white page acts as its shadow.
            e.Graphics.FillRectangle(Brushes.LightGray, left + 4, top + 4, 210 * scale, 297 * scale);
            e.Graphics.FillRectangle(Brushes.White, left, top, 210 * scale, 297 * scale);
            // The transform is saved and restored so the layout's scaling does not leak into later
            // painting.
            GraphicsState state = e.Graphics.Save();
            e.Graphics.TranslateTransform(left, top);
            e.Graphics.ScaleTransform(scale, scale);
            PageLayout.Draw(e.Graphics, Pages[PageIndex], PageIndex, Pages.Count, Images, Columns);
            e.Graphics.Restore(state);
        }
    }
}
