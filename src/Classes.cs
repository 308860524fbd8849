/*
 * Keeps the question notebook, reads and writes it as XML, runs local text recognition on question
 * images and shows those images in a zoomable crop view. Store loads the Notebook from defter.xml
 * and saves the whole object graph back. Recognition.Read passes an image to an embedded
 * PowerShell script and turns its XML output into OcrLine rectangles. Guess picks a subject from
 * the recognized text, and Suggest uses the same lines together with InkBounds to propose a crop.
 * CropView builds on ZoomSurface, which handles zoom and pan through its Viewport, so a left drag
 * can set Selection in image pixel coordinates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace YanlisDefteri
{
    /// <summary>
    /// One notebook entry, written to disk by XmlSerializer. The field initializers act as defaults
    /// whenever the XML leaves a member out, because the serializer builds each object with the
    /// parameterless constructor.
    /// </summary>
    public class Question
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public string Title { get; set; }
        public string File { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Text { get; set; }
        public bool Clean { get; set; }
        public float FontPoints = 11f;
        public float WidthPercent = 100f;
        public float HeightPercent = 100f;
        public List<ContentBlock> Blocks = new List<ContentBlock>();
        public int TargetPage;
        public int TargetZone = -1;
        public string RecognitionSource = "";
        public string ReviewNotes = "";
    }
    /// <summary>
    /// Root object that Store serializes to and from defter.xml.
    /// </summary>
    public class Notebook
    {
        public List<string> Subjects = new List<string>();
        public List<Question> Questions = new List<Question>();
        public PrintSettings Settings = new PrintSettings();
    }
    /// <summary>
    /// Owns the data folder and the in-memory Notebook. Changes to Book stay in memory until Save
    /// writes the whole notebook again.
    /// </summary>
    public class Store
    {
        public string Root;
        public Notebook Book;
        /// <summary>
        /// Creates the Resimler image folder, then loads defter.xml if it exists or starts a new
        /// book with the default subject list. Both a loaded book and a new one go through
        /// SubjectManagement.Normalize.
        /// </summary>
        public Store(string root)
        {
            Root = root;
            Directory.CreateDirectory(Path.Combine(root, "Resimler"));
            string path = Path.Combine(root, "defter.xml");
            if (File.Exists(path))
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    Book = (Notebook)new XmlSerializer(typeof(Notebook)).Deserialize(stream);
                }
            }
            else
            {
                Book = new Notebook
                {
                    Subjects = new List<string> { "Matematik", "Geometri", "Türkçe", "Fizik", "Kimya", "Biyoloji", "Tarih", "Coğrafya", "İngilizce", "Diğer" }
                };
            }
            SubjectManagement.Normalize(Book);
        }

        /// <summary>
        /// Path.GetFileName drops any directory part of the stored name, so an entry like
        /// "a/b/x.png" still resolves to Root\Resimler\x.png.
        /// </summary>
        public string ImagePath(Question q)
        {
            return Path.Combine(Root, "Resimler", Path.GetFileName(q.File));
        }

        /// <summary>
        /// Serializes to a .tmp file first, so if serialization throws, defter.xml is left
        /// untouched. The current file is copied to .bak before the temporary file replaces it.
        /// </summary>
        public void Save()
        {
            string path = Path.Combine(Root, "defter.xml");
            string temporaryFile = path + ".tmp";
            using (FileStream stream = File.Create(temporaryFile))
            {
                new XmlSerializer(typeof(Notebook)).Serialize(stream, Book);
            }
            if (File.Exists(path))
            {
                File.Copy(path, path + ".bak", true);
            }
            // Flags 1 and 8 are MOVEFILE_REPLACE_EXISTING and MOVEFILE_WRITE_THROUGH: the existing
            // file is overwritten and the call returns only after the move is flushed to disk. On
            // failure the Win32 error code is thrown, which depends on SetLastError being set in
            // the declaration below.
            if (!MoveFileEx(temporaryFile, path, 1 | 8))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string existing, string destination, int flags);
    }
    /// <summary>
    /// One recognized line of text and its bounding box, in pixel coordinates of the bitmap passed
    /// to Read.
    /// </summary>
    public class OcrLine
    {
        public string Text;
        public RectangleF Rect;
    }

    /// <summary>
    /// Text joins the line texts with newlines. Error stays empty on success and otherwise holds
    /// the message of the exception caught during recognition.
    /// </summary>
    public class Analysis
    {
        public string Text => string.Join("\n", Lines.Select(l => l.Text));
        public List<OcrLine> Lines = new List<OcrLine>();
        public string Error = "";
    }
    public static class Recognition
    {
        /// <summary>
        /// Images whose longer side exceeds 2400 px are scaled down, recognized by a recursive
        /// call, and the rectangles are scaled back up. Example: 4800x3000 becomes 2400x1500, so
        /// xScale is 2 and a line at x=100 maps back to x=200. The factors are computed from the
        /// actual resized size, which also absorbs the int truncation.
        /// </summary>
        public static Analysis Read(Bitmap image)
        {
            if (Math.Max(image.Width, image.Height) > 2400)
            {
                float scale = 2400f / Math.Max(image.Width, image.Height);
                using (Bitmap resized = new Bitmap(image, new Size(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)))))
                {
                    Analysis small = Read(resized);
                    float xScale = image.Width / (float)resized.Width;
                    float yScale = image.Height / (float)resized.Height;
                    foreach (OcrLine line in small.Lines)
                    {
                        line.Rect = new RectangleF(line.Rect.X * xScale, line.Rect.Y * yScale, line.Rect.Width * xScale, line.Rect.Height * yScale);
                    }
                    return small;
                }
            }
            Analysis result = new Analysis();
            // Each call gets its own temporary folder, so parallel calls cannot overwrite each
            // other's files. The finally block deletes the folder and ignores any errors.
            string dir = Path.Combine(Path.GetTempPath(), "YanlisDefteri-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string img = Path.Combine(dir, "image.png"), xml = Path.Combine(dir, "result.xml"), script = Path.Combine(dir, "ocr.ps1");
                image.Save(img, ImageFormat.Png);
                // Extracts the script from the manifest resource "ocr.ps1" and writes it as UTF-8
                // with a BOM. Windows PowerShell reads script files without a BOM in the ANSI code
                // page, which would garble non-ASCII characters.
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("ocr.ps1")) using (StreamReader reader = new StreamReader(source)) File.WriteAllText(script, reader.ReadToEnd(), new UTF8Encoding(true));
                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe"));
                // The script receives -ImagePath and -OutputPath. The paths are quoted because the
                // temporary folder may contain spaces.
                start.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" -ImagePath \"" + img + "\" -OutputPath \"" + xml + "\"";
                start.UseShellExecute = false; start.CreateNoWindow = true;
                using (Process process = Process.Start(start))
                {
                    // After 45 seconds the process is killed. The exception turns into
                    // result.Error, whose message tells the user to select the area by hand.
                    if (!process.WaitForExit(45000)) { process.Kill(); throw new Exception("Metin tanıma zaman aşımına uğradı. Alanı elle seçebilirsiniz."); }
                }
                // A missing result.xml counts as failure. If the script left a result.xml.error
                // file, its text becomes the message; otherwise a generic message is used.
                if (!File.Exists(xml)) { throw new Exception(File.Exists(xml + ".error") ? File.ReadAllText(xml + ".error") : "Yerel metin tanıma çalışmadı. Alanı elle seçebilirsiniz."); }
                // Expects a root element whose <line> children carry the attributes text, x, y, w
                // and h.
                foreach (XElement el in XDocument.Load(xml).Root.Elements("line"))
                {
                    result.Lines.Add(new OcrLine { Text = (string)el.Attribute("text"), Rect = new RectangleF(Num(el, "x"), Num(el, "y"), Num(el, "w"), Num(el, "h")) });
                }
            }
            catch (Exception ex) { result.Error = ex.Message; }
            finally { try { Directory.Delete(dir, true); } catch { } }
            return result;
        }
        /// <summary>
        /// Parses with the invariant culture so "12.5" reads the same on a Turkish-locale machine.
        /// A missing attribute makes float.Parse throw, and Read's catch turns that into Error.
        /// </summary>
        static float Num(XElement e, string key) { return float.Parse((string)e.Attribute(key), System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Lowercases with tr-TR rules, so "I" becomes "ı" and "İ" becomes "i" to match the keyword
        /// lists. Each keyword found as a whole word, with no letter on either side, adds 1; the
        /// subject name appearing anywhere adds 2. Example: "bir üçgen ve çember" gives Geometri 2,
        /// but "açısı" does not count for "açı" because a letter follows it.
        /// </summary>
        public static string Guess(string text, IEnumerable<string> subjects)
        {
            string t = " " + text.ToLower(new System.Globalization.CultureInfo("tr-TR")) + " ";
            var words = new Dictionary<string, string[]>
            {
                {"Geometri", new[]{"üçgen","açı","çember","paralelkenar","dikdörtgen","kenar","yarıçap"}},
                {"Matematik", new[]{"denklem","fonksiyon","polinom","türev","integral","olasılık","sayısı","x +","x²","logaritma","kaçtır","kök"}},
                {"Türkçe", new[]{"paragraf","cümle","sözcük","anlam","anlatım","yazım","noktalama","fiil","şiir"}},
                {"Fizik", new[]{"kuvvet","ivme","hız","enerji","akım","gerilim","elektrik","sürtünme","kütle"}},
                {"Kimya", new[]{"mol","atom","molekül","tepkime","çözelti","periyodik","asit","baz","element"}},
                {"Biyoloji", new[]{"hücre","dna","rna","mitoz","mayoz","fotosentez","enzim","protein","kalıtım"}},
                {"Tarih", new[]{"osmanlı","antlaşma","savaş","cumhuriyet","selçuklu","inkılap","padişah"}},
                {"Coğrafya", new[]{"iklim","enlem","boylam","nüfus","harita","akarsu","erozyon","bölge"}},
                {"İngilizce", new[]{"which","following","sentence","according","complete","english","paragraph"}}
            };
            // Fallback when no subject scores above zero: "Diğer" if present, otherwise the first
            // subject. Because the comparison below is a strict >, a tie keeps the subject that
            // came earlier.
            string best = subjects.Contains("Diğer") ? "Diğer" : subjects.FirstOrDefault() ?? "Diğer"; int bestScore = 0;
            foreach (string subject in subjects)
            {
                int score = 0;
                // Subjects without an entry in words can score only through their own name.
                if (words.ContainsKey(subject)) foreach (string w in words[subject]) if (Regex.IsMatch(t, "(?<!\\p{L})" + Regex.Escape(w) + "(?!\\p{L})")) score++;
                if (t.Contains(subject.ToLower(new System.Globalization.CultureInfo("tr-TR")))) score += 2;
                if (score > bestScore) { bestScore = score; best = subject; }
            }
            return best;
        }
        public static Rectangle Suggest(Bitmap image, Analysis a)
        {
            // Keep the selection local: start at a numbered question and end
            // before the next number or answer key.
            Rectangle full = InkBounds(image);
            // Lines are sorted top to bottom, so "first", "next" and "answer" are the earliest
            // matches by vertical position.
            var lines = a.Lines.OrderBy(x => x.Rect.Top).ToList();
            OcrLine first = lines.FirstOrDefault(l => Regex.IsMatch(l.Text.Trim(), @"^\d{1,3}\s*[.)-]\s*\S"));
            if (first == null) return full;
            float y = Math.Max(0, first.Rect.Top - 18);
            float bottom = full.Bottom;
            // A following question must begin more than 15 px below the first line and must have a
            // letter after the number; "-" is not accepted here, unlike for the first line.
            OcrLine next = lines.FirstOrDefault(l => l.Rect.Top > first.Rect.Bottom + 15 && Regex.IsMatch(l.Text.Trim(), @"^\d{1,3}\s*[.)]\s*\p{L}"));
            if (next != null) bottom = Math.Min(bottom, next.Rect.Top - 12);
            OcrLine answer = lines.FirstOrDefault(l => l.Rect.Top > first.Rect.Bottom && Regex.IsMatch(l.Text.Trim(), @"^(çözüm|cevap anahtarı|doğru cevap|yanıt)\b", RegexOptions.IgnoreCase));
            if (answer != null) bottom = Math.Min(bottom, answer.Rect.Top - 12);
            // Example: first top 300 gives y=282, and a next question at top 900 gives bottom=888,
            // a 606 px band. A band under 40 px falls back to the whole ink area. The width always
            // comes from the ink bounds.
            if (bottom - y < 40) return full;
            return Rectangle.Intersect(new Rectangle(full.Left, (int)y, full.Width, (int)(bottom - y)), new Rectangle(0, 0, image.Width, image.Height));
        }
        /// <summary>
        /// Scans every step-th pixel, where step is the longer side divided by 1000 with a minimum
        /// of 1 (3000 px gives 3). A pixel counts as ink when all three channels are below 190.
        /// </summary>
        public static Rectangle InkBounds(Bitmap image)
        {
            int left = image.Width, top = image.Height, right = 0, bottom = 0;
            int step = Math.Max(1, Math.Max(image.Width, image.Height) / 1000);
            for (int y = 0; y < image.Height; y += step) for (int x = 0; x < image.Width; x += step)
            {
                Color c = image.GetPixel(x, y);
                if (c.R < 190 && c.G < 190 && c.B < 190)
                {
                    left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x); bottom = Math.Max(bottom, y);
                }
            }
            // With no ink pixel, left stays at Width and right stays at 0, so this check returns
            // the whole image. Ink confined to a single row or column does the same.
            if (right <= left || bottom <= top) return new Rectangle(0, 0, image.Width, image.Height);
            // The margin is 14 px on every side: right and bottom are pixel indices, while
            // FromLTRB treats its edges as exclusive, hence +15. The result is clamped to the
            // image.
            return Rectangle.FromLTRB(Math.Max(0, left - 14), Math.Max(0, top - 14), Math.Min(image.Width, right + 15), Math.Min(image.Height, bottom + 15));
        }
    }
    /// <summary>
    /// Shared colors and small control helpers.
    /// </summary>
    public static class UI
    {
        public static Color Navy = Color.FromArgb(32, 36, 65), Accent = Color.FromArgb(94, 79, 211), Bg = Color.FromArgb(245, 246, 251);
        public static Button Button(string text, EventHandler action)
        {
            var b = new ModernButton { Text = text, AutoSize = true, Height = 36, Padding = new Padding(12, 7, 12, 7), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Navy, Margin = new Padding(4) };
            b.FlatAppearance.BorderColor = Color.FromArgb(209, 218, 223); b.Click += action; return b;
        }
        /// <summary>
        /// Modal prompt that returns the trimmed text, or null on cancel or close. Kaydet closes
        /// the dialog only for non-blank input, and as AcceptButton it puts Enter through the same
        /// check.
        /// </summary>
        public static string Ask(IWin32Window owner, string title, string initial)
        {
            using (var f = new Form { Text = title, Width = 400, Height = 170, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, Font = new Font("Segoe UI", 10F) })
            {
                var text = new TextBox { Left = 18, Top = 18, Width = 345, Text = initial };
                var ok = Button("Kaydet", (s, e) => { if (!string.IsNullOrWhiteSpace(text.Text)) { f.DialogResult = DialogResult.OK; f.Close(); } });
                ok.Left = 265; ok.Top = 60; f.Controls.AddRange(new Control[] { text, ok }); f.AcceptButton = ok;
                return f.ShowDialog(owner) == DialogResult.OK ? text.Text.Trim() : null;
            }
        }
    }
    /// <summary>
    /// Base control for a zoomable, pannable scene. Derived classes supply SceneSize and FitWidth,
    /// and Viewport maps between client and scene coordinates. Panning uses a right or middle drag,
    /// zooming uses Ctrl plus the wheel or keys.
    /// </summary>
    public class ZoomSurface : Control
    {
        public event EventHandler ZoomChanged;
        internal readonly ZoomViewport Viewport = new ZoomViewport();
        protected virtual SizeF SceneSize { get { return new SizeF(1, 1); } }
        protected virtual bool FitWidth { get { return false; } }
        protected bool IsPanning { get { return panning; } }
        public int ZoomPercent { get { return (int)Math.Round(Viewport.Zoom * 100f); } }
        protected RectangleF SceneBounds { get { return Viewport.Bounds(ClientSize, SceneSize, FitWidth); } }
        protected PointF ScenePoint(Point p) { return Viewport.ToScene(p, ClientSize, SceneSize, FitWidth); }

        public ZoomSurface()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }
        public void ZoomBy(float factor) { SetZoom(Viewport.Zoom * factor, new Point(ClientSize.Width / 2, ClientSize.Height / 2)); }
        /// <summary>
        /// Every zoom change goes through here or FitToWindow, and both raise ZoomChanged so
        /// displays of ZoomPercent can refresh.
        /// </summary>
        public void SetZoom(float factor, Point anchor)
        {
            Viewport.Set(factor, anchor, ClientSize, SceneSize, FitWidth);
            Invalidate();
            if (ZoomChanged != null) ZoomChanged(this, EventArgs.Empty);
        }
        public void FitToWindow()
        {
            Viewport.Reset();
            Invalidate();
            if (ZoomChanged != null) ZoomChanged(this, EventArgs.Empty);
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }
        /// <summary>
        /// Takes focus on hover only while Ctrl is held, so zoom shortcuts reach the control
        /// without it stealing focus otherwise.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); if ((ModifierKeys & Keys.Control) != 0) Focus(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is needed so wheel and ProcessCmdKey input arrive at this control.
            Focus();
            if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Middle)
            {
                RectangleF bounds = SceneBounds;
                // Capture keeps the drag going when the pointer leaves the control.
                panStart = e.Location; startX = Viewport.PanX; startY = Viewport.PanY; panning = true; Capture = true; Cursor = Cursors.Hand;
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!panning) return;
            // The offset is recomputed from the start values and the total mouse movement rather
            // than added per event, so no rounding drift builds up.
            Viewport.PanX = startX + e.X - panStart.X;
            Viewport.PanY = startY + e.Y - panStart.Y;
            Invalidate();
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (panning) { panning = false; Capture = false; Cursor = Cursors.Default; }
        }
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // A lost capture, for example on a focus change, ends panning so later moves do not
            // pan.
            if (!Capture) panning = false;
        }
        Point panStart; float startX, startY; bool panning;
        protected void HandleWheel(int delta, Point location, Keys modifiers)
        {
            // One wheel notch is a delta of 120 and zooms by 1.2; two notches give 1.44, anchored
            // at the cursor. Without Ctrl, a notch pans 84 px, horizontally when Shift is held.
            if ((modifiers & Keys.Control) != 0) { SetZoom(Viewport.Zoom * (float)Math.Pow(1.2, delta / 120.0), location); return; }
            if ((modifiers & Keys.Shift) != 0) Viewport.PanX += delta * 0.7f;
            else Viewport.PanY += delta * 0.7f;
            Invalidate();
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            HandleWheel(e.Delta, e.Location, ModifierKeys);
            var handled = e as HandledMouseEventArgs;
            // Marking the event handled stops the default wheel processing from passing the
            // message on.
            if (handled != null) handled.Handled = true;
        }
        /// <summary>
        /// Ctrl with numpad or main-keyboard plus or minus zooms around the center. Ctrl+0 or Home
        /// resets through FitToWindow. Returning true consumes the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.Add) || keyData == (Keys.Control | Keys.Oemplus)) { ZoomBy(1.2f); return true; }
            if (keyData == (Keys.Control | Keys.Subtract) || keyData == (Keys.Control | Keys.OemMinus)) { ZoomBy(1 / 1.2f); return true; }
            if (keyData == (Keys.Control | Keys.D0) || keyData == Keys.Home) { FitToWindow(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
    /// <summary>
    /// Shows Picture scaled into the viewport. A left drag sets Selection in image pixel
    /// coordinates, while panning comes from the base class.
    /// </summary>
    public class CropView : ZoomSurface
    {
        public Bitmap Picture;
        public Rectangle Selection;
        RectangleF display;
        Point start; bool dragging;
        public CropView() { DoubleBuffered = true; BackColor = Color.FromArgb(216, 224, 229); Cursor = Cursors.Cross; }
        protected override SizeF SceneSize { get { return Picture == null ? new SizeF(1, 1) : new SizeF(Picture.Width, Picture.Height); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Picture == null) return;
            display = SceneBounds;
            // Assumes equal horizontal and vertical scale. Example: a 2000 px wide picture shown
            // 500 px wide gives 0.25, so a Selection.X of 400 is drawn at display.X+100.
            float scale = display.Width / Picture.Width;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(Picture, display);
            var rect = new RectangleF(display.X + Selection.X * scale, display.Y + Selection.Y * scale, Selection.Width * scale, Selection.Height * scale);
            // Everything outside the selection is darkened by filling the display region minus the
            // selection rectangle.
            using (Region outside = new Region(display)) using (SolidBrush shade = new SolidBrush(Color.FromArgb(130, 20, 35, 45))) { outside.Exclude(rect); e.Graphics.FillRegion(shade, outside); }
            using (Pen pen = new Pen(UI.Accent, 2f)) e.Graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }
        Point ImagePoint(Point p)
        {
            PointF v = ScenePoint(p);
            // Clamps to 0..Width and 0..Height, so the selection cannot leave the picture. Picture
            // must not be null here.
            return new Point((int)Math.Max(0, Math.Min(Picture.Width, v.X)), (int)Math.Max(0, Math.Min(Picture.Height, v.Y)));
        }
        /// <summary>
        /// The base call runs first, so right and middle buttons still start panning. A selection
        /// drag starts only with the left button inside the shown picture.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (!(e.Button == MouseButtons.Left && Picture != null && SceneBounds.Contains(e.Location))) return; start = ImagePoint(e.Location); dragging = true; Capture = true; }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (IsPanning || !dragging) return;
            // Built from min and max, so dragging up or left still gives a rectangle with positive
            // size.
            var p = ImagePoint(e.Location); Selection = Rectangle.FromLTRB(Math.Min(start.X, p.X), Math.Min(start.Y, p.Y), Math.Max(start.X, p.X), Math.Max(start.Y, p.Y)); Invalidate();
        }
        /// <summary>
        /// Any button release ends the drag and restores the cross cursor, which the base class set
        /// to Default after panning.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; Cursor = Cursors.Cross; }
    }
}
