/*
 * Splits questions into printed sheets and draws each sheet. Build groups questions by subject and
 * opens pages for each subject as they are needed. Each page takes its zone rectangles from Zones,
 * using the rule that PrintSettings.Rule returns for that subject and page. Each question goes at
 * the next free height of a zone that has room, and questions are numbered once all of them are
 * placed. Draw then renders one Sheet into a Graphics whose units match the layout coordinates,
 * where content spans X 12 to 198.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace YanlisDefteri {
    public class PrintSettings {
        public int Mode; // 0: iki sütun, 1: tek sütun, 2: üst tek · alt iki, 3: üst iki · alt tek
        /// <summary>
        /// Percentage of the usable height given to the top band in modes 2 and 3; Zones and Draw
        /// clamp it to 25..75.
        /// </summary>
        public int Split = 50;
        /// <summary>
        /// Vertical space left after each placed question; Build clamps it to 7..35.
        /// </summary>
        public float Gap = 12;
        public List<PageRule> Rules = new List<PageRule>();
        public static string[] Names = new[] { "İki sütun", "Tek sütun", "Üst tek · alt iki sütun", "Üst iki · alt tek sütun" };
        /// <summary>
        /// Rules are rebuilt as new PageRule objects, with Subject, Page, Mode and Split copied, so
        /// editing the copy's rule list leaves this instance's list unchanged.
        /// </summary>
        public PrintSettings Copy() => new PrintSettings { Mode = Mode, Split = Split, Gap = Gap, Rules = Rules.Select(r => new PageRule { Subject = r.Subject, Page = r.Page, Mode = r.Mode, Split = r.Split }).ToList() };
        /// <summary>
        /// Without a matching rule, a new rule built from the global Mode and Split is returned but
        /// not added to Rules.
        /// </summary>
        public PageRule Rule(string subject, int page) => Rules.FirstOrDefault(r => r.Subject == subject && r.Page == page) ?? new PageRule { Subject = subject, Page = page, Mode = Mode, Split = Split };
        /// <summary>
        /// The names are in the same order as the rectangles Zones returns for that mode, so a zone
        /// index maps to its name. Mode 3 and any unknown mode use the default branch.
        /// </summary>
        public static string[] ZoneNames(int mode) {
            switch (mode) {
                case 2: return new[] { "Üst tam genişlik", "Alt sol", "Alt sağ" };
                case 1: return new[] { "Tam genişlik" };
                case 0: return new[] { "Sol sütun", "Sağ sütun" };
                default: return new[] { "Üst sol", "Üst sağ", "Alt tam genişlik" };
            }
        }
    }
    public class Placement { public Question Q; public RectangleF Rect; public int Number; public bool Reduced; public float ContentWidth; public int Zone; public bool Relocated; }
    public class Sheet { public string Subject; public int SubjectPage; public PageRule Rule; public List<RectangleF> Zones = new List<RectangleF>(); public List<Placement> Items = new List<Placement>(); }
    public static class PageLayout {
        /// <summary>
        /// Any mode other than 0, 1 or 2 falls through to the last return, the top-two / bottom-one
        /// layout.
        /// </summary>
        public static List<RectangleF> Zones(PageRule rule) {
            if (rule.Mode == 1) return new List<RectangleF> { new RectangleF(12, 35, 186, 239) };
            if (rule.Mode == 0) return new List<RectangleF> { new RectangleF(12, 35, 88, 239), new RectangleF(110, 35, 88, 239) };
            // A 7-unit margin sits on each side of the divider. With Split 50, bottom = 35 + 119.5
            // = 154.5, topH = 112.5 and bottomH = 274 − 161.5 = 112.5. A Split of 10 is clamped to
            // 25, which gives bottom = 94.75.
            float bottom = 35 + 239 * Math.Max(25, Math.Min(75, rule.Split)) / 100f;
            float topH = bottom - 7 - 35;
            float bottomH = 274 - (bottom + 7);
            if (rule.Mode == 2) return new List<RectangleF> { new RectangleF(12, 35, 186, topH), new RectangleF(12, bottom + 7, 88, bottomH), new RectangleF(110, bottom + 7, 88, bottomH) };
            return new List<RectangleF> { new RectangleF(12, 35, 88, topH), new RectangleF(110, 35, 88, topH), new RectangleF(12, bottom + 7, 186, bottomH) };
        }
        /// <summary>
        /// A columns value of 1 maps to mode 1, and every other value maps to two columns.
        /// </summary>
        public static List<Sheet> Build(IEnumerable<Question> questions, int columns, float gap) {
            return Build(questions, new PrintSettings { Mode = columns == 1 ? 1 : 0, Gap = gap });
        }
        public static List<Sheet> Build(IEnumerable<Question> questions, PrintSettings settings) {
            var sheets = new List<Sheet>();
            float gap = Math.Max(7, Math.Min(35, settings.Gap));
            // Page numbers, rules and question numbers restart for each subject.
            foreach (var group in questions.GroupBy(q => q.Subject)) {
                var pages = new List<Sheet>();
                // For each page, holds the next free Y of each zone, starting at that zone's top.
                var used = new List<float[]>();
                Action newPage = () => {
                    // The rule is looked up by the number the new page is about to get.
                    var rule = settings.Rule(group.Key, pages.Count + 1);
                    var zones = Zones(rule);
                    pages.Add(new Sheet { Subject = group.Key, SubjectPage = pages.Count + 1, Rule = rule, Zones = zones });
                    used.Add(zones.Select(z => z.Top).ToArray());
                };
                // Hedef sayfasına göre sırala: Önce sabit (TargetPage > 0), sonra serbest (TargetPage == 0)
                foreach (var q in group.OrderBy(q => q.TargetPage > 0 ? 0 : 1)) {
                    if (!q.Clean && (q.Width <= 0 || q.Height <= 0)) continue;
                    // A TargetPage of 0 or below starts at page index 0, and values above 100 are
                    // capped at index 99.
                    int targetIdx = Math.Max(0, Math.Min(99, q.TargetPage - 1));
                    bool placed = false;
                    for (int pageIdx = targetIdx; !placed; pageIdx++) {
                        // Eğer hedeflenen sayfa mevcut oluşturulan sayfalar arasında yoksa (gap pages), yeni sayfa(lar) oluştur
                        while (pages.Count <= pageIdx) {
                            newPage();
                        }

                        var page = pages[pageIdx];
                        // A negative or out-of-range TargetZone allows every zone of this page's
                        // layout.
                        int[] allowed = Enumerable.Range(0, page.Zones.Count).Where(z => q.TargetZone < 0 || q.TargetZone >= page.Zones.Count || q.TargetZone == z).ToArray();

                        // Pass 0 takes only a zone where the question fits at full scale. Pass 1
                        // takes only an empty zone and shrinks the question to the zone height.
                        // Otherwise the loop moves to the next page, and a new page has all its
                        // zones empty, so pass 1 places the question there.
                        for (int passZ = 0; passZ < 2 && !placed; passZ++) {
                            foreach (int zi in allowed) {
                                RectangleF zone = page.Zones[zi];
                                // An image keeps its aspect ratio at the zone width: a 400×200
                                // image in an 88-wide zone gives 44.
                                float baseH = q.Clean ? CleanRender.Height(q, zone.Width) : zone.Width * q.Height / q.Width;
                                bool isZoneEmpty = Math.Abs(used[pageIdx][zi] - zone.Top) < 0.01f;
                                baseH *= Sizing.Factor(q.HeightPercent);
                                float width = Sizing.Factor(q.WidthPercent);
                                // Keeps the scaled width within the zone: a width factor of 1.25
                                // gives maxScale 0.8.
                                float maxScale = Math.Min(1f, 1f / width);

                                if (baseH * maxScale + used[pageIdx][zi] > zone.Bottom + 0.01f) {
                                    if (passZ == 0 || !isZoneEmpty) continue;
                                    // Example: baseH 300 in a 239-high zone gives a scale of about
                                    // 0.797, so Reduced is set.
                                    maxScale = Math.Min(maxScale, zone.Height / Math.Max(1, baseH));
                                } else {
                                    if (passZ == 1) continue;
                                }

                                float renderedH = baseH * maxScale;
                                page.Items.Add(new Placement { Q = q, Zone = zi, ContentWidth = zone.Width, Rect = new RectangleF(zone.X, used[pageIdx][zi], zone.Width * width * maxScale, renderedH), Reduced = maxScale < 0.999f, Relocated = q.TargetPage > 0 && pageIdx != q.TargetPage - 1 });
                                // The next question in this zone starts below this one plus the
                                // gap.
                                used[pageIdx][zi] += renderedH + gap;
                                placed = true;
                                break;
                            }
                        }
                    }
                }
                // Numbers continue across a subject's pages, and within a page they run by zone
                // index and then top to bottom.
                int number = 0;
                foreach (var page in pages)
                    foreach (var placement in page.Items.OrderBy(i => i.Zone).ThenBy(i => i.Rect.Top)) placement.Number = ++number;
                sheets.AddRange(pages);
            }
            return sheets;
        }
        public static void Draw(Graphics g, Sheet sheet, int page, int total, Func<Question, Image> images, int columns) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            using (var title = new Font("Segoe UI", 5f, FontStyle.Bold, GraphicsUnit.World))
            using (var sub = new Font("Segoe UI", 2.7f, FontStyle.Regular, GraphicsUnit.World))
            using (var number = new Font("Segoe UI", 3.2f, FontStyle.Bold, GraphicsUnit.World))
            using (var line = new Pen(Color.FromArgb(200, 205, 210), .2f)) {
                g.DrawString("NETDEFTERİ", title, Brushes.Black, 12, 11);
                g.DrawString(sheet.Subject, sub, Brushes.DimGray, 12, 21);
                g.DrawLine(line, 12, 28, 198, 28);
                // Only right-hand zones start past X 100, so the divider at X 105 is drawn beside
                // each of them, beginning 3 units above.
                foreach (var zone in sheet.Zones.Where(z => z.X > 100)) g.DrawLine(line, 105, zone.Top - 3, 105, zone.Bottom);
                // Uses the same clamped formula as Zones, so the line falls midway in the 14-unit
                // gap between the bands.
                if (sheet.Rule != null && sheet.Rule.Mode >= 2) { var y = 35 + 239 * Math.Max(25, Math.Min(75, sheet.Rule.Split)) / 100f; g.DrawLine(line, 12, y, 198, y); }
                foreach (var item in sheet.Items) {
                    // The number is drawn just above the question's top edge.
                    g.DrawString(item.Number + ".", number, Brushes.Black, item.Rect.X, item.Rect.Y - 4.5f);
                    var image = images(item.Q);
                    if (item.Q.Clean) {
                        GraphicsState state = g.Save();
                        g.TranslateTransform(item.Rect.X, item.Rect.Y);
                        // Clean questions are laid out at ContentWidth, then scaled to fit Rect.
                        // The vertical scale is computed separately, so that a height shrunk in
                        // Build also applies.
                        float scale = item.Rect.Width / item.ContentWidth;
                        g.ScaleTransform(scale, item.Rect.Height / Math.Max(0.01f, CleanRender.Height(item.Q, item.ContentWidth)));
                        CleanRender.Draw(g, item.Q, image, item.ContentWidth);
                        g.Restore(state);
                    } else if (image != null) g.DrawImage(image, item.Rect);
                    else g.DrawString("Resim bulunamadı", sub, Brushes.Red, item.Rect);
                }
                g.DrawLine(line, 12, 280, 198, 280);
                g.DrawString("Tekrar et. Öğren. İlerle.", sub, Brushes.Gray, 12, 283);
                // page is zero-based, so 1 is added to it for display.
                g.DrawString((page + 1) + " / " + total, sub, Brushes.Gray, 184, 283);
            }
        }
    }
}
