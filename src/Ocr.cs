/*
 * A dialog lets the user mark picture regions as protected, run offline OCR on a selected area and
 * edit the recognised lines in a grid. It then builds a copy of the image in which each accepted
 * line's box is painted white and redrawn with the edited text. The list of lines and the grid
 * rows are filled together, so index i in one matches row i in the other, and a busy flag locks
 * the dialog while OCR runs. InkEraser whitens pixels along a stroke segment, optionally only
 * coloured ones, and EraserSurface turns left-button drags into such strokes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace YanlisDefteri
{
    public sealed class FixedOcrDialog : Form
    {
        /// <summary>
        /// An opaque 32bpp copy of the caller's image; the dialog draws on copies of it only and
        /// disposes it in FormClosed.
        /// </summary>
        private readonly Bitmap original;
        private readonly CropView view;
        private readonly DataGridView rows;
        /// <summary>
        /// Rectangles in source pixel coordinates: Read drops lines that touch them and Compose
        /// skips them again.
        /// </summary>
        private readonly List<Rectangle> protectedAreas = new List<Rectangle>();
        /// <summary>
        /// Stays index-aligned with the grid rows, because Read adds to both together and the grid
        /// forbids user row adds and deletes; Compose depends on that alignment.
        /// </summary>
        private readonly List<OcrLine> lines = new List<OcrLine>();
        private readonly Label note;
        private readonly FlowLayoutPanel tools;
        /// <summary>
        /// True while Read awaits OCR; the buttons check it and FormClosing uses it to refuse
        /// closing.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set only by the apply button, together with DialogResult.OK; the caller receives the
        /// composed bitmap.
        /// </summary>
        public Bitmap Result;
        public FixedOcrDialog(Bitmap image)
        {
            original = InkEraser.Copy(image);
            Text = "NetDefteri • Görseller sabit, yazılar temiz";
            Width = 1180; Height = 820; MinimumSize = new Size(900, 650); StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10f);
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1100, 650), SplitterDistance = 550 };
            // The selection starts out covering the whole image.
            view = new CropView { Dock = DockStyle.Fill, Picture = original, Selection = new Rectangle(0, 0, image.Width, image.Height) };
            split.Panel1.Controls.Add(new ZoomHost(view));
            rows = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            rows.Columns.Add(new DataGridViewCheckBoxColumn { Name = "use", HeaderText = "Yeniden yaz", FillWeight = 25 });
            rows.Columns.Add("text", "OCR metni · düzeltilebilir");
            split.Panel2.Controls.Add(rows);
            note = new Label { Dock = DockStyle.Top, Height = 83, Padding = new Padding(10), Text = "Önce görselleri fareyle seçip Koru'ya basın. Ardından yazı alanını seçip OCR okuyun. Yalnız onayladığınız yazı kutuları değiştirilir; diğer pikseller aynı kalır.\nKaynak: " + image.Width + " × " + image.Height + " px. Formül, üs ve şıkları kontrol edin." };
            tools = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 120, AutoScroll = true };
            // Rectangle.Ceiling rounds the float selection out to whole pixels before storing it.
            tools.Controls.Add(UI.Button("Seçili görseli koru", delegate { if (!busy) { protectedAreas.Add(Rectangle.Ceiling(view.Selection)); note.Text = "Korunan görsel: " + protectedAreas.Count + ". Yazı alanını seçip OCR okuyun."; } }));
            tools.Controls.Add(UI.Button("Korumaları temizle", delegate { if (!busy) protectedAreas.Clear(); }));
            tools.Controls.Add(UI.Button("Tüm fotoğrafı seç", delegate { view.Selection = new Rectangle(0, 0, original.Width, original.Height); view.Invalidate(); }));
            tools.Controls.Add(UI.Button("Seçili yazı alanını OCR oku", async delegate { await Read(); }));
            tools.Controls.Add(UI.Button("Sonucu önizle", delegate
            {
                if (busy) return;
                // Each preview composes a fresh bitmap, which is disposed once the modal preview
                // window closes.
                using (Bitmap composed = Compose())
                using (Form show = new Form { Text = "OCR sonucu • kaynak çözünürlüğü", Width = 900, Height = 700 })
                { show.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = composed, SizeMode = PictureBoxSizeMode.Zoom }); show.ShowDialog(this); }
            }));
            // Applying needs at least one OCR line; Compose hands over a new bitmap that becomes
            // Result.
            tools.Controls.Add(UI.Button("Uygula", delegate { if (busy || lines.Count == 0) return; Result = Compose(); DialogResult = DialogResult.OK; Close(); }));
            tools.Controls.Add(UI.Button("Vazgeç", delegate { if (!busy) Close(); }));
            Controls.Add(split); Controls.Add(note); Controls.Add(tools);
            // Keeps the form and its controls alive until Read's continuation has finished
            // updating them.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
            FormClosed += delegate { original.Dispose(); };
        }
        private async Task Read()
        {
            if (busy) return;
            // The selection is clipped to the image, and a box under 10 px in either direction
            // makes the read return silently.
            Rectangle bounds = Rectangle.Intersect(Rectangle.Ceiling(view.Selection), new Rectangle(0, 0, original.Width, original.Height));
            if (bounds.Width < 10 || bounds.Height < 10) return;
            // The tools and the grid stay disabled for the whole read, so no edits or new
            // protections land mid-OCR.
            busy = true; tools.Enabled = false; rows.Enabled = false; note.Text = "Çevrimdışı OCR okunuyor…";
            try
            {
                // Only downscaling: a 4800×1200 box gives scale 0.5 and a 2400×600 OCR image,
                // while a 1000×800 box keeps scale 1.
                float scale = Math.Min(1f, 2400f / Math.Max(bounds.Width, bounds.Height));
                using (Bitmap crop = original.Clone(bounds, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                using (Bitmap small = new Bitmap(crop, new Size(Math.Max(1, (int)(crop.Width * scale)), Math.Max(1, (int)(crop.Height * scale)))))
                {
                    // Recognition runs on the thread pool; the await resumes on the UI thread, so
                    // the grid can be touched afterwards.
                    Analysis analysis = await Task.Run(() => Recognition.Read(small));
                    // A non-empty Error is raised as an exception so the catch below shows it in a
                    // message box.
                    if (!String.IsNullOrEmpty(analysis.Error)) throw new Exception(analysis.Error);
                    // Each read replaces all earlier lines, even those from another area.
                    rows.Rows.Clear(); lines.Clear();
                    foreach (OcrLine line in analysis.Lines)
                    {
                        // Maps the box back to source pixels: with scale 0.5 and bounds.X 300, a
                        // line at X 100 lands at 300 + 200 = 500.
                        line.Rect = new RectangleF(bounds.X + line.Rect.X / scale, bounds.Y + line.Rect.Y / scale, line.Rect.Width / scale, line.Rect.Height / scale);
                        // A line touching any protected area gets neither a list entry nor a row,
                        // which keeps the two aligned; new rows start checked.
                        if (!protectedAreas.Any(p => p.IntersectsWith(Rectangle.Ceiling(line.Rect)))) { lines.Add(line); rows.Rows.Add(true, line.Text); }
                    }
                    note.Text = lines.Count + " satır bulundu. Metinleri düzeltin, resim içindeki etiketlerin işaretini kaldırın ve önizleyin. Kaynak boyutu korunur.";
                }
            }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, "OCR okunamadı"); }
            finally { busy = false; tools.Enabled = true; rows.Enabled = true; }
        }
        /// <summary>
        /// Returns a new bitmap the caller must dispose; original is only read.
        /// </summary>
        private Bitmap Compose()
        {
            // Commits a cell still being edited, so the text being typed is what gets drawn.
            rows.EndEdit();
            Bitmap output = InkEraser.Copy(original);
            try
            {
                using (Graphics graphics = Graphics.FromImage(output))
                {
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    for (int i = 0; i < lines.Count; i++)
                    {
                        // Unchecked rows are skipped; a null cell value converts to false.
                        if (!Convert.ToBoolean(rows.Rows[i].Cells[0].Value)) continue;
                        Rectangle r = Rectangle.Intersect(Rectangle.Ceiling(lines[i].Rect), new Rectangle(0, 0, output.Width, output.Height));
                        // Protections are checked again because they may have been added after the
                        // read.
                        if (r.Width < 1 || r.Height < 1 || protectedAreas.Any(p => p.IntersectsWith(r))) continue;
                        string value = Convert.ToString(rows.Rows[i].Cells[1].Value);
                        // Blank text leaves the original pixels of that box untouched.
                        if (String.IsNullOrWhiteSpace(value)) continue;
                        // The first font size is 76% of the box height, e.g. 38 px for a 50 px
                        // box.
                        float size = Math.Max(1f, r.Height * .76f);
                        using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
                        {
                            format.FormatFlags = StringFormatFlags.NoWrap; format.Trimming = StringTrimming.None;
                            Font font = null;
                            try
                            {
                                // Each pass shrinks the size by 7% (38, 35.3, 32.9 …) until the
                                // text fits the box width or the size reaches 1 px, with at most
                                // 120 passes.
                                for (int attempt = 0; attempt < 120; attempt++)
                                {
                                    if (font != null) font.Dispose();
                                    font = new Font("Segoe UI", size, FontStyle.Regular, GraphicsUnit.Pixel);
                                    // NoWrap with an unlimited layout width measures the text as
                                    // one line.
                                    if (graphics.MeasureString(value, font, Int32.MaxValue, format).Width <= r.Width || size <= 1f) break;
                                    size = Math.Max(1f, size * .93f);
                                }
                                // The clip keeps text that is still too wide inside its box, the
                                // white fill hides the old text, and Restore drops the clip before
                                // the next line.
                                System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
                                graphics.SetClip(r); graphics.FillRectangle(Brushes.White, r); graphics.DrawString(value, font, Brushes.Black, r.Location, format); graphics.Restore(state);
                            }
                            finally { if (font != null) font.Dispose(); }
                        }
                    }
                }
                return output;
            }
            catch { output.Dispose(); throw; }
        }
    }

    public static class InkEraser
    {
        /// <summary>
        /// True when channels spread by more than 50 and the brightest exceeds 75: (200,40,40)
        /// passes, grey (120,120,120) and dark (60,0,0) fail.
        /// </summary>
        public static bool Colored(int r, int g, int b)
        {
            return Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 50 && Math.Max(r, Math.Max(g, b)) > 75;
        }
        /// <summary>
        /// Turns every pixel within radius of segment a–b opaque white, so the touched shape is a
        /// capsule; with colorsOnly, greys and near-black stay.
        /// </summary>
        public static void Stroke(Bitmap image, PointF a, PointF b, float diameter, bool colorsOnly)
        {
            float radius = diameter / 2f;
            // The box around both ends, grown by radius and clamped to the image, limits the loops
            // to the pixels the stroke can reach. A stroke fully off-image leaves an empty box and
            // returns early. The whole bitmap is locked, because libgdiplus writes a locked part
            // back a second time at the image's top-left corner.
            int left = Math.Max(0, (int)Math.Floor(Math.Min(a.X, b.X) - radius));
            int top = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, b.Y) - radius));
            int right = Math.Min(image.Width, (int)Math.Ceiling(Math.Max(a.X, b.X) + radius));
            int bottom = Math.Min(image.Height, (int)Math.Ceiling(Math.Max(a.Y, b.Y) + radius));
            if (right <= left || bottom <= top) return;
            Rectangle area = new Rectangle(left, top, right - left, bottom - top);
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                byte[] buffer = new byte[area.Width * 4];
                float dx = b.X - a.X;
                float dy = b.Y - a.Y;
                float lengthSquared = dx * dx + dy * dy;
                for (int y = top; y < bottom; y++)
                {
                    // Rows are addressed by Stride rather than width*4 because Stride may include
                    // padding. Only area.Width*4 bytes of each row, from column left, are read and
                    // written back.
                    IntPtr row = IntPtr.Add(data.Scan0, y * data.Stride + left * 4);
                    Marshal.Copy(row, buffer, 0, buffer.Length);
                    for (int x = left; x < right; x++)
                    {
                        // t is the projection of the pixel centre onto the segment, clamped to
                        // 0–1; a zero-length segment uses t = 0, erasing a disc around a.
                        float t = lengthSquared == 0f ? 0f : Math.Max(0f, Math.Min(1f, ((x + .5f - a.X) * dx + (y + .5f - a.Y) * dy) / lengthSquared));
                        float offsetX = x + .5f - a.X - t * dx;
                        float offsetY = y + .5f - a.Y - t * dy;
                        int index = (x - left) * 4;
                        if (offsetX * offsetX + offsetY * offsetY > radius * radius) continue;
                        // In 32bpp ARGB rows the bytes run blue, green, red, alpha, so red is at
                        // index + 2.
                        if (colorsOnly && !Colored(buffer[index + 2], buffer[index + 1], buffer[index])) continue;
                        buffer[index] = buffer[index + 1] = buffer[index + 2] = buffer[index + 3] = 255;
                    }
                    Marshal.Copy(buffer, 0, row, buffer.Length);
                }
            }
            finally { image.UnlockBits(data); }
        }
        /// <summary>
        /// Returns a new bitmap owned by the caller; the source is left as is.
        /// </summary>
        public static Bitmap Copy(Image source)
        {
            Bitmap copy = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(copy))
            {
                // The white background replaces transparent source pixels with white, so the copy
                // is always opaque 32bpp ARGB. The source is drawn at its pixel size, not at its
                // physical size, so a 72 or 300 DPI photo is copied pixel for pixel.
                graphics.Clear(Color.White);
                graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
            }
            return copy;
        }
    }

    /// <summary>
    /// Shows Picture scaled into SceneBounds and erases its pixels in place as the left button
    /// drags.
    /// </summary>
    public class EraserSurface : ZoomSurface
    {
        public Bitmap Picture;
        /// <summary>
        /// Runs once per press, before the first pixel changes.
        /// </summary>
        public Action BeforeStroke;
        public float Diameter = 24f;
        public bool ColorsOnly = true;
        private bool drawing;
        private PointF last;
        protected override SizeF SceneSize
        {
            // With no picture the scene is 1×1, which avoids a zero size.
            get { return Picture != null ? (SizeF)Picture.Size : new SizeF(1f, 1f); }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.LightGray);
            if (Picture != null) e.Graphics.DrawImage(Picture, SceneBounds);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only a left press inside the drawn picture starts a stroke.
            if (e.Button != MouseButtons.Left || Picture == null || !SceneBounds.Contains(e.Location)) return;
            if (BeforeStroke != null) BeforeStroke();
            drawing = true;
            // Mouse capture keeps move events coming while the cursor leaves the control mid-drag.
            Capture = true;
            last = ScenePoint(e.Location);
            // A press with no movement passes equal ends, erasing a single disc.
            InkEraser.Stroke(Picture, last, last, Diameter, ColorsOnly);
            Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!drawing) return;
            PointF point = ScenePoint(e.Location);
            // Each move erases the segment from the previous point, so a fast drag leaves no gaps
            // between events.
            InkEraser.Stroke(Picture, last, point, Diameter, ColorsOnly);
            last = point;
            Invalidate();
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            drawing = false;
            Capture = false;
        }
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Losing capture by any route ends the stroke, so later moves erase nothing.
            if (!Capture) drawing = false;
        }
    }
}
