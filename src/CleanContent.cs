/*
 * Builds a question's clean content from an OCR analysis and its page image, then lays that
 * content out and draws it. DetectPictures finds figure areas in dark pixels that OCR lines do not
 * cover. Compose puts text blocks and image blocks in top-to-bottom order. CleanRender.Flow turns
 * blocks into rectangles in the units of the given width, either stacked or at their percentage
 * positions. Height, Draw and QuestionPreview all use that layout.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Text.RegularExpressions; using System.Windows.Forms;
namespace YanlisDefteri {
 /// <summary>
 /// Kind "image" marks a figure whose source pixels are X, Y, Width and Height; any other kind is
 /// text. Left, Top and BoxWidth are used only when Positioned is set. ToString supplies the list
 /// label and cuts text to 65 characters.
 /// </summary>
 public class ContentBlock { public string Kind = "text", Text = ""; public bool Positioned; public float Left, Top, Percent = 75, HeightPercent = 100, BoxWidth = 100; public int X, Y, Width, Height; public Rectangle Source { get { return new Rectangle(X, Y, Width, Height); } } public ContentBlock Copy() { return (ContentBlock)MemberwiseClone(); } public override string ToString() { return Kind == "image" ? "▧ Şekil / resim (" + (int)Percent + "%)" : "¶ " + (Text ?? "").Replace("\n", " ").Substring(0, Math.Min(65, (Text ?? "").Length)); } }
 public static class CleanContent {
  /// <summary>
  /// Copies each block so that edits to the copy's blocks leave the source question's blocks
  /// unchanged; a null list becomes empty.
  /// </summary>
  public static Question Copy(Question q) { return new Question { Id = q.Id, Subject = q.Subject, Title = q.Title, File = q.File, Width = q.Width, Height = q.Height, Text = q.Text, Clean = q.Clean, FontPoints = q.FontPoints, WidthPercent = q.WidthPercent, HeightPercent = q.HeightPercent, TargetPage = q.TargetPage, TargetZone = q.TargetZone, RecognitionSource = q.RecognitionSource, ReviewNotes = q.ReviewNotes, Blocks = (q.Blocks ?? new List<ContentBlock>()).Select(b => b.Copy()).ToList() }; }
  /// <summary>
  /// Removes a leading question number and puts each A)–E) choice on its own line. For example, "5.
  /// Soru A) x B) y" becomes "Soru\nA) x\nB) y".
  /// </summary>
  public static string Normalize(string value) { string s = (value ?? "").Replace("\r", "").Trim(); s = Regex.Replace(s, @"^\d{1,3}\s*[.)]\s*", ""); s = Regex.Replace(s, @"\s+([A-E]\s*[)])", "\n$1"); return s.Trim(); }
  public static List<ContentBlock> Compose(Analysis a, IEnumerable<Rectangle> pictures) {
   var blocks = new List<ContentBlock>(); var figures = pictures.OrderBy(r => r.Y).ToList();
   // Lines whose centre lies inside a figure are dropped, so text in a figure is not repeated; the
   // rest are read top to bottom, then left to right.
   var lines = a.Lines.Where(l => !figures.Any(r => r.Contains((int)(l.Rect.X + l.Rect.Width / 2), (int)(l.Rect.Y + l.Rect.Height / 2)))).OrderBy(l => l.Rect.Top).ThenBy(l => l.Rect.Left).ToList();
   var buffer = new List<string>(); int i = 0;
   // Before each figure, all lines starting above its top are gathered into one text block. For
   // example, lines at 10 and 40, a figure at 60 and a line at 200 give text, image, text.
   foreach (Rectangle f in figures) { while (i < lines.Count && lines[i].Rect.Top < f.Top) buffer.Add(lines[i++].Text); Flush(blocks, buffer); blocks.Add(new ContentBlock { Kind = "image", X = f.X, Y = f.Y, Width = f.Width, Height = f.Height }); }
   while (i < lines.Count) buffer.Add(lines[i++].Text); Flush(blocks, buffer); return blocks; }
  /// <summary>
  /// Joins the buffered lines with spaces, skips the result if it normalizes to nothing, and always
  /// empties the buffer.
  /// </summary>
  static void Flush(List<ContentBlock> blocks, List<string> buffer) { if (buffer.Count == 0) return; string text = Normalize(string.Join(" ", buffer)); if (text.Length > 0) blocks.Add(new ContentBlock { Text = text }); buffer.Clear(); }
  public static List<Rectangle> DetectPictures(Bitmap image, Analysis a) {
   // Samples one cell every s pixels; for example, 2400×1800 gives s = 4 and a 600×450 grid. A
   // cell counts as ink when all three channels are below 175.
   int s = Math.Max(2, Math.Max(image.Width, image.Height) / 600); int grid = (image.Width + s - 1) / s, rows = (image.Height + s - 1) / s; var ink = new bool[grid * rows];
   for (int y = 0; y < rows; y++) for (int x = 0; x < grid; x++) { Color c = image.GetPixel(Math.Min(image.Width - 1, x * s), Math.Min(image.Height - 1, y * s)); ink[y * grid + x] = c.R < 175 && c.G < 175 && c.B < 175; }
   // Clears the cells under each OCR line plus 4 pixels, so that letters cannot form pictures.
   foreach (OcrLine line in a.Lines) { int ox = Math.Max(0, (int)((line.Rect.Left - 4) / s)), ox2 = Math.Min(grid - 1, (int)((line.Rect.Right + 4) / s)), oy = Math.Max(0, (int)((line.Rect.Top - 4) / s)), oy2 = Math.Min(rows - 1, (int)((line.Rect.Bottom + 4) / s)); for (int y = oy; y <= oy2; y++) for (int x = ox; x <= ox2; x++) ink[y * grid + x] = false; }
   // Widens ink by two cells in every direction, joining nearby strokes into one region.
   var dense = new bool[grid * rows]; for (int y = 0; y < rows; y++) for (int x = 0; x < grid; x++) if (ink[y * grid + x]) for (int ny = Math.Max(0, y - 2); ny <= Math.Min(rows - 1, y + 2); ny++) for (int nx = Math.Max(0, x - 2); nx <= Math.Min(grid - 1, x + 2); nx++) dense[ny * grid + nx] = true;
   var result = new List<Rectangle>(); var q = new Queue<int>();
   // Each dense cell starts a breadth-first fill that clears cells as it visits them, so each cell
   // joins one region only; the fill counts cells and tracks the bounding box.
   for (int start = 0; start < dense.Length; start++) { if (!dense[start]) continue; dense[start] = false; q.Enqueue(start); int minX = start % grid, maxX = minX, minY = start / grid, maxY = minY, pixels = 0;
    while (q.Count > 0) { int cur = q.Dequeue(), x = cur % grid, y = cur / grid; pixels++; minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y); int[] next = { x > 0 ? cur - 1 : -1, x < grid - 1 ? cur + 1 : -1, y > 0 ? cur - grid : -1, y < rows - 1 ? cur + grid : -1 }; foreach (int n in next) if (n >= 0 && dense[n]) { dense[n] = false; q.Enqueue(n); } }
    // Pads 3 cells on each side and clips to the image. The area must exceed 0.3% of the image,
    // which is 12960 pixels² for 2400×1800.
    Rectangle r = Rectangle.Intersect(new Rectangle((minX - 3) * s, (minY - 3) * s, (maxX - minX + 7) * s, (maxY - minY + 7) * s), new Rectangle(0, 0, image.Width, image.Height)); if (r.Width >= 55 && r.Height >= 55 && pixels > 90 && r.Width * r.Height > image.Width * image.Height * 0.003) result.Add(r); }
   // Merges boxes that come within 16 pixels of each other, restarting the scan after each merge
   // until none remain.
   bool changed = true; while (changed) { changed = false; for (int i = 0; i < result.Count && !changed; i++) for (int j = i + 1; j < result.Count; j++) { Rectangle grown = result[i]; grown.Inflate(16, 16); if (grown.IntersectsWith(result[j])) { result[i] = Rectangle.Union(result[i], result[j]); result.RemoveAt(j); changed = true; break; } } }
   // Pulls in short OCR lines of up to 16 characters that lie within 45 pixels, such as labels,
   // then pads 5 pixels and clips.
   for (int i = 0; i < result.Count; i++) { Rectangle r = result[i]; Rectangle near = r; near.Inflate(45, 45); foreach (OcrLine l in a.Lines.Where(l => l.Text.Trim().Length <= 16 && near.IntersectsWith(Rectangle.Ceiling(l.Rect)))) r = Rectangle.Union(r, Rectangle.Ceiling(l.Rect)); r.Inflate(5, 5); result[i] = Rectangle.Intersect(r, new Rectangle(0, 0, image.Width, image.Height)); }
   return result.OrderBy(r => r.Top).Take(20).ToList(); }}
 public class FlowPart { public ContentBlock Block; public string[] Lines; public RectangleF Rect; }
 public static class CleanRender {
  /// <summary>
  /// Turns the layout width into pixels of the measuring font, which is sized at 96/72 pixels per
  /// point.
  /// </summary>
  const float Ppm = 3.7795277f;
  public static List<FlowPart> Flow(Question q, float width) {
   // y is the bottom of everything placed so far, so unpositioned blocks stack below positioned
   // ones as well. The font is clamped to 8–22 points, and line height is 1.4 times the font size
   // in layout units.
   var result = new List<FlowPart>(); float y = 0; float font = Math.Max(8, Math.Min(22, q.FontPoints)); float lineHeight = font * 25.4f / 72 * 1.4f;
   using (var shot = new Bitmap(1, 1)) using (var g = Graphics.FromImage(shot)) using (var wrapFont = new Font("Segoe UI", font * 96f / 72f, FontStyle.Regular, GraphicsUnit.Pixel)) {
    foreach (ContentBlock b in q.Blocks ?? new List<ContentBlock>()) {
     float boxWidth = b.Positioned ? width * Math.Max(10, Math.Min(100, b.BoxWidth)) / 100f : width;
     float x = b.Positioned ? width * Math.Max(0, Math.Min(100 - b.BoxWidth, b.Left)) / 100f : 0;
     // Top is a share of the width. For example, width 88 and Top 50 give 44.
     float boxTop = b.Positioned ? width * Math.Max(0, Math.Min(400, b.Top)) / 100f : y;
     // The image fills Percent of its box, held to 15–100, and is centred; its height follows the
     // source aspect ratio. For example, a box of 88 at 75% is 66 wide with an offset of 11. An
     // image with no size produces no part.
     if (b.Kind == "image" && b.Width > 0 && b.Height > 0) { float w = boxWidth * Math.Max(15, Math.Min(100, b.Percent)) / 100f; float h = w * b.Height / b.Width * Sizing.Factor(b.HeightPercent); result.Add(new FlowPart { Block = b, Rect = new RectangleF(x + (boxWidth - w) / 2, boxTop, w, h) }); y = Math.Max(y, boxTop + h + 3); continue; }
     // The wrap width is converted to pixels, with at least 10. Images leave a gap of 3 and text
     // leaves 2.5.
     if (b.Kind != "image") { string[] lines = Wrap(g, wrapFont, b.Text ?? "", Math.Max(10, boxWidth * Ppm)); float h = lineHeight * lines.Length; if (lines.Length > 0) { result.Add(new FlowPart { Block = b, Lines = lines, Rect = new RectangleF(x, boxTop, boxWidth, h) }); y = Math.Max(y, boxTop + h + 2.5f); } }
    }
   }
   return result;
  }
  static string[] Wrap(Graphics g, Font font, string text, float width) {
   var lines = new List<string>(); string[] paragraphs = (text ?? "").Replace("\r", "").Split('\n');
   // Each newline forces a break and blank lines are kept. Words are fitted greedily, and a word
   // that is too wide for a line is split character by character.
   foreach (string paragraph in paragraphs) { if (paragraph.Length == 0) { lines.Add(""); continue; } string line = ""; foreach (string word in paragraph.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)) { string test = line.Length == 0 ? word : line + " " + word; if (Measure(g, font, test) <= width) line = test; else { if (line.Length > 0) { lines.Add(line); line = ""; } foreach (char ch in word) { if (line.Length > 0 && Measure(g, font, line + ch) > width) { lines.Add(line); line = ""; } line += ch; } } } if (line.Length > 0) lines.Add(line); }
   return lines.ToArray(); }
  /// <summary>
  /// GenericTypographic leaves out padding, and the 10000 width stops the measured string from
  /// wrapping.
  /// </summary>
  static float Measure(Graphics g, Font f, string s) { return g.MeasureString(s, f, 10000, StringFormat.GenericTypographic).Width; }
  /// <summary>
  /// Returns 8 when nothing was laid out.
  /// </summary>
  public static float Height(Question q, float width) { var parts = Flow(q, width); return parts.Count == 0 ? 8 : parts.Max(p => p.Rect.Bottom); }
  /// <summary>
  /// The font is given in world units of the layout, so drawn text matches the wrapped lines. An
  /// image is drawn only if its source rectangle lies fully inside the source image; otherwise a
  /// red note is drawn in its place.
  /// </summary>
  public static void Draw(Graphics g, Question q, Image source, float width) { float font = Math.Max(8, Math.Min(22, q.FontPoints)); float lineHeight = font * 25.4f / 72 * 1.4f; using (var f = new Font("Segoe UI", font * 25.4f / 72f, FontStyle.Regular, GraphicsUnit.World)) foreach (FlowPart p in Flow(q, width)) { if (p.Block.Kind == "image") { ContentBlock b = p.Block; if (source != null && b.X >= 0 && b.Y >= 0 && b.X + b.Width <= source.Width && b.Y + b.Height <= source.Height) g.DrawImage(source, p.Rect, b.Source, GraphicsUnit.Pixel); else g.DrawString("[Şekil bulunamadı]", f, Brushes.Red, p.Rect.Location); } else for (int i = 0; i < p.Lines.Length; i++) g.DrawString(p.Lines[i], f, Brushes.Black, new PointF(p.Rect.X, p.Rect.Y + i * lineHeight), StringFormat.GenericTypographic); } }
 }
 public class QuestionPreview : ZoomSurface {
  /// <summary>
  /// The scene is PaperWidth wide and the content height plus 3 high, each scaled by its factor;
  /// its height is at least 15, or 60 when there is no question.
  /// </summary>
  public Question Question; public float PaperWidth = 88; public Image Source; public QuestionPreview() { DoubleBuffered = true; BackColor = Color.White; } protected override SizeF SceneSize { get { return new SizeF(PaperWidth * (Question == null ? 1 : Sizing.Factor(Question.WidthPercent)), Question == null ? 60 : Math.Max(15, (CleanRender.Height(Question, PaperWidth) + 3) * Sizing.Factor(Question.HeightPercent))); } }
  /// <summary>
  /// Layout always runs at PaperWidth, so the width and height factors in the transform stretch the
  /// drawn content rather than rewrapping it.
  /// </summary>
  public void RefreshContent() { Invalidate(); } protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); if (Question == null) return; RectangleF box = SceneBounds; float zoom = box.Width / (PaperWidth * Sizing.Factor(Question.WidthPercent)); e.Graphics.TranslateTransform(box.X, box.Y); e.Graphics.ScaleTransform(zoom * Sizing.Factor(Question.WidthPercent), zoom * Sizing.Factor(Question.HeightPercent)); e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; CleanRender.Draw(e.Graphics, Question, Source, PaperWidth); } }}
