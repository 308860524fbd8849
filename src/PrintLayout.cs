/*
 * Chooses which pages to print and draws them on an A4-sized scene of 210 by 297 units. Select
 * turns a page-range text into zero-based indices, and Area clips a printable rectangle to the
 * page inset by a margin. Draw scales and centres one Sheet into that area before handing it to
 * PageLayout.Draw. The preview view runs the same Area and Draw path, so preview and print share
 * one fitting calculation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace YanlisDefteri
{
    public static class PrintPlan
    {
        /// <summary>
        /// Blank text selects every page. Otherwise the text is one-based items, each a single
        /// number or "a-b", separated by commas. SortedSet drops duplicates and sorts, so "3-5,4,1"
        /// with count 6 gives indices 0,2,3,4.
        /// </summary>
        public static List<int> Select(string text, int count, int parity, bool reverse)
        {
            var result = new SortedSet<int>();
            if (string.IsNullOrWhiteSpace(text))
            {
                for (var i = 0; i < count; i++)
                {
                    result.Add(i);
                }
            }
            else
            {
                foreach (var part in text.Split(','))
                {
                    var range = part.Trim().Split('-');
                    int first, last;
                    // Rejects items such as "1-2-3" and empty items such as the middle of "1,,2",
                    // since an empty string fails TryParse.
                    if (range.Length > 2 ||
                        !int.TryParse(range[0].Trim(), out first))
                    {
                        throw new ArgumentException(
                            "Sayfaları 1,3-5 biçiminde yazın.");
                    }
                    last = first;
                    if (range.Length == 2 &&
                        !int.TryParse(range[1].Trim(), out last))
                    {
                        throw new ArgumentException("Sayfa aralığı geçersiz.");
                    }
                    // Also rejects reversed ranges such as "5-3".
                    if (first < 1 || last < first || last > count)
                    {
                        throw new ArgumentException(
                            "Sayfa numaraları 1–" + count + " arasında olmalı.");
                    }
                    for (var page = first; page <= last; page++)
                    {
                        result.Add(page - 1);
                    }
                }
            }
            // Parity 0 keeps all pages, 1 keeps odd page numbers, and any other value keeps even
            // ones; indices 0,2,3,4 are pages 1,3,4,5, so even leaves only index 3.
            var selected = new List<int>(System.Linq.Enumerable.Where(
                result, i => parity == 0 ||
                    (i + 1) % 2 == (parity == 1 ? 1 : 0)));
            if (reverse)
            {
                selected.Reverse();
            }
            if (selected.Count == 0)
            {
                throw new ArgumentException("Bu seçimde yazdırılacak sayfa yok.");
            }
            return selected;
        }

        /// <summary>
        /// Margin 5 on a full page gives 5,5,200,287; when the rectangles don't overlap the result
        /// is empty, and Draw then throws.
        /// </summary>
        public static RectangleF Area(RectangleF printable, float margin)
        {
            return RectangleF.Intersect(printable, new RectangleF(
                margin, margin, 210 - 2 * margin, 297 - 2 * margin));
        }

        public static void Draw(Graphics g, Sheet page, int index,
            int total, Func<Question, Image> images, RectangleF area, float percent)
        {
            if (area.Width <= 0 || area.Height <= 0)
            {
                throw new ArgumentException("Yazdırılabilir alan yok.");
            }
            // Fits the whole page uniformly and then applies the percent; for a 200x287 area the
            // ratio is min(0.952, 0.966) = 0.952, and centring shifts the page down about 2.07
            // units.
            var ratio = Math.Min(area.Width / 210f, area.Height / 297f)
                * percent / 100f;
            // Saving and restoring the graphics state leaves the caller's transform untouched
            // after drawing.
            var state = g.Save();
            g.TranslateTransform(area.X + (area.Width - 210 * ratio) / 2,
                area.Y + (area.Height - 297 * ratio) / 2);
            g.ScaleTransform(ratio, ratio);
            PageLayout.Draw(g, page, index, total, images, 2);
            g.Restore(state);
        }
    }

    /// <summary>
    /// Previews the current page at Index; when Pages has items, Index must be a valid position in
    /// it.
    /// </summary>
    public class PrintSheetView : ZoomSurface
    {
        public List<Sheet> Pages;
        public Func<Question, Image> Images;
        public int Index;
        public float SafeMargin = 5;
        public float Percent = 100;
        protected override SizeF SceneSize { get { return new SizeF(210, 297); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Paints an offset shadow and a white sheet first, so an empty page list still shows a
            // blank page.
            e.Graphics.Clear(UI.Bg);
            var scene = SceneBounds;
            using (var shadow = new SolidBrush(Color.FromArgb(222, 224, 237)))
            {
                e.Graphics.FillRectangle(shadow, scene.X + 5, scene.Y + 6,
                    scene.Width, scene.Height);
            }
            e.Graphics.FillRectangle(Brushes.White, scene);
            if (Pages == null || Pages.Count == 0)
            {
                return;
            }
            // Maps 210x297 page units onto the scene's pixels, then passes the full page as the
            // printable area so only SafeMargin and Percent shape the preview.
            var state = e.Graphics.Save();
            e.Graphics.TranslateTransform(scene.X, scene.Y);
            e.Graphics.ScaleTransform(scene.Width / 210f, scene.Height / 297f);
            PrintPlan.Draw(e.Graphics, Pages[Index], Index, Pages.Count,
                Images, PrintPlan.Area(new RectangleF(0, 0, 210, 297),
                SafeMargin), Percent);
            e.Graphics.Restore(state);
        }
    }
}
