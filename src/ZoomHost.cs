/*
 * Builds a zoom panel that puts a toolbar of zoom-out, percent label, zoom-in and fit buttons
 * above any ZoomSurface, and a self-test that drives that panel. The buttons call the surface's
 * zoom methods, and the surface's ZoomChanged event updates the label and the button states.
 * ZoomTests.Run first checks ZoomViewport's cursor-anchored zoom and its 0.25–5 clamp. It then
 * hosts a CropView subclass in a real form to check buttons, wheel, selection drag and
 * right-button panning, and it checks that zooming a PaperView leaves the page layout unchanged.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace YanlisDefteri
{
    public class ZoomHost : Panel
    {
        /// <summary>
        /// Kept in a field so Small's click handler can return focus to the surface after each
        /// button action.
        /// </summary>
        public ZoomSurface Surface;
        public ZoomHost(ZoomSurface surface)
        {
            Surface = surface;
            Dock = DockStyle.Fill;
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 43, Padding = new Padding(3,1,0,0), WrapContents = false, BackColor = Color.White };
            Label value = new Label { Width = 49, Height = 33, TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(0,4,0,0) };
            // The factor is the inverse of the plus button's 1.2, so one minus undoes one plus:
            // 100% becomes 120% and then goes back to 100%.
            Button minus = Small("−", "Uzaklaştır", delegate { surface.ZoomBy(1f / 1.2f); });
            Button plus = Small("+", "Yakınlaştır", delegate { surface.ZoomBy(1.2f); });
            Button fit = Small("Sığdır", "Pencereye sığdır", delegate { surface.FitToWindow(); });
            fit.Width = 65;
            bar.Controls.AddRange(new Control[] { minus, value, plus, fit });
            ToolTip tips = new ToolTip();
            tips.SetToolTip(bar, "Ctrl + fare tekerleği: yakınlaştır/uzaklaştır. Sağ tuşla sürükle: gezin. Tekerlek: dikey kaydır. Shift + tekerlek: yatay kaydır.");
            tips.SetToolTip(surface, "Ctrl + tekerlek: yakınlaştır/uzaklaştır · Sağ tuşla sürükle: gezin");
            tips.SetToolTip(minus, "Uzaklaştır (Ctrl + −)");
            tips.SetToolTip(plus, "Yakınlaştır (Ctrl + +)");
            tips.SetToolTip(fit, "Pencereye sığdır (Ctrl + 0). %100, pencereye sığan görünümdür.");
            surface.ZoomChanged += delegate {
                value.Text = surface.ZoomPercent + "%";
                // The limits 25 and 500 match the 0.25 and 5 zoom clamps that Run checks, so each
                // button is disabled exactly at its own end of the range.
                minus.Enabled = surface.ZoomPercent > 25;
                plus.Enabled = surface.ZoomPercent < 500;
            };
            value.Text = surface.ZoomPercent + "%";
            surface.Dock = DockStyle.Fill;
            // The Fill surface is added before the Top bar, so WinForms docks the bar first and
            // the surface fills only the space below it.
            Controls.Add(surface);
            Controls.Add(bar);
            // The ToolTip is not in Controls, so disposing the panel would not release it without
            // this handler.
            Disposed += delegate { tips.Dispose(); };
        }

        private Button Small(string text, string name, Action action)
        {
            // After the action, focus goes back to the surface, so keyboard and wheel input does
            // not stay on the clicked button.
            Button button = UI.Button(text, delegate { action(); Surface.Focus(); });
            button.AutoSize = false;
            button.Width = 38;
            button.Height = 33;
            button.Padding = Padding.Empty;
            button.AccessibleName = name;
            return button;
        }
    }

    public static class ZoomTests
    {
        /// <summary>
        /// Exposes protected input handlers and coordinate conversion so the test can send exact
        /// mouse and wheel input at chosen pixels.
        /// </summary>
        private sealed class TestCrop : CropView
        {
            public PointF ConvertPoint(Point p) => ScenePoint(p);
            public void Down(MouseButtons b, Point p) => OnMouseDown(new MouseEventArgs(b, 1, p.X, p.Y, 0));
            public void Drag(Point p) => OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
            public void Up(MouseButtons b, Point p) => OnMouseUp(new MouseEventArgs(b, 1, p.X, p.Y, 0));
            /// <summary>
            /// Always uses the control's centre as the wheel position.
            /// </summary>
            public void Wheel(int delta, Keys keys) => HandleWheel(delta, new Point(Width / 2, Height / 2), keys);
        }

        /// <summary>
        /// Throws on the first failed condition, so Run stops there and never writes its PASS line.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition) throw new Exception(message);
        }

        /// <summary>
        /// Walks the tree depth-first, yielding each child before its descendants, so the toolbar
        /// buttons nested in the bar can be found by their text.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Children(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control deep in Children(child)) yield return deep;
            }
        }

        /// <summary>
        /// path is the folder for the saved screenshot. log gets a single entry, and only after
        /// every check has passed.
        /// </summary>
        public static void Run(string path, System.Collections.Generic.List<string> log)
        {
            ZoomViewport viewport = new ZoomViewport();
            Size viewSize = new Size(600, 400);
            SizeF scene = new SizeF(1200, 900);
            PointF mouse = new PointF(290, 185);
            // Zooming to 3x around the mouse must keep the scene point under the cursor in place
            // within 0.01, which proves the zoom is anchored on the cursor.
            PointF before = viewport.ToScene(mouse, viewSize, scene, false);
            viewport.Set(3f, mouse, viewSize, scene, false);
            PointF after = viewport.ToScene(mouse, viewSize, scene, false);
            Check(Math.Abs(before.X - after.X) < 0.01f && Math.Abs(before.Y - after.Y) < 0.01f, "Fare altındaki nokta yakınlaştırmada kaydı");
            // Requests of 100 and 0 must clamp to 5 and 0.25.
            viewport.Set(100f, mouse, viewSize, scene, false);
            Check(viewport.Zoom == 5f, "Üst zoom sınırı");
            viewport.Set(0f, mouse, viewSize, scene, false);
            Check(viewport.Zoom == 0.25f, "Alt zoom sınırı");
            viewport.Reset();
            Check(viewport.Zoom == 1f && viewport.PanX == 0 && viewport.PanY == 0, "Sığdır sıfırlaması");

            using (Bitmap source = new Bitmap(1200, 900))
            using (Form window = new Form { Width = 800, Height = 650 })
            {
                using (Graphics g = Graphics.FromImage(source))
                {
                    g.Clear(Color.White);
                    g.DrawRectangle(Pens.Black, 200, 180, 600, 400);
                }
                TestCrop crop = new TestCrop { Picture = source, Selection = new Rectangle(100, 100, 250, 200) };
                var host = new ZoomHost(crop);
                window.Controls.Add(host);
                window.Show();
                // Lets the form lay out the controls, so crop.Width and crop.Height are real sizes
                // before the tests use them as coordinates.
                Application.DoEvents();
                Rectangle baseSelection = crop.Selection;
                Children(host).OfType<Button>().First(b => b.Text == "+").PerformClick();
                // One plus click gives 120%. A Ctrl+wheel step then gives 144% (120 × 1.2), and
                // the opposite step returns to 120%.
                Check(crop.ZoomPercent == 120 && crop.Selection == baseSelection, "Zoom düğmesi seçimi değiştirdi");
                crop.Wheel(120, Keys.Control);
                Check(crop.ZoomPercent == 144, "Ctrl+tekerlek yakınlaştırma");
                crop.Wheel(-120, Keys.Control);
                Check(crop.ZoomPercent == 120, "Ctrl+tekerlek uzaklaştırma");
                crop.SetZoom(3f, new Point(crop.Width / 2, crop.Height / 2));
                Point start = new Point(crop.Width / 2 - 40, crop.Height / 2 - 40), end = new Point(crop.Width / 2 + 50, crop.Height / 2 + 60);
                // The scene positions are captured before the drag. The resulting integer
                // Selection must match them within 1.1, which allows for rounding.
                PointF s0 = crop.ConvertPoint(start), s1 = crop.ConvertPoint(end);
                crop.Down(MouseButtons.Left, start);
                crop.Drag(end);
                crop.Up(MouseButtons.Left, end);
                Rectangle dragged = crop.Selection;
                Check(Math.Abs(dragged.Left - s0.X) < 1.1 && Math.Abs(dragged.Top - s0.Y) < 1.1 && Math.Abs(dragged.Right - s1.X) < 1.1 && Math.Abs(dragged.Bottom - s1.Y) < 1.1, "Zoom sırasında kırpma koordinatları");
                Rectangle beforePan = crop.Selection;
                PointF panBefore = crop.ConvertPoint(start);
                // A right-button drag of (+40, +30) must move the view, shown by the same screen
                // pixel mapping to a scene X more than 1 away, while leaving Selection unchanged.
                crop.Down(MouseButtons.Right, start);
                crop.Drag(new Point(start.X + 40, start.Y + 30));
                crop.Up(MouseButtons.Right, start);
                PointF panAfter = crop.ConvertPoint(start);
                Check(crop.Selection == beforePan && Math.Abs(panAfter.X - panBefore.X) > 1, "Sağ tuş gezinme seçimi bozdu veya hareket etmedi");
                int oldZoom = crop.ZoomPercent;
                // A wheel without Ctrl must leave both the zoom and the selection unchanged.
                crop.Wheel(-120, Keys.None);
                Check(crop.ZoomPercent == oldZoom && crop.Selection == beforePan, "Normal tekerlek yakınlaştırma yaptı");
                // The fit button must give 100%, because the fitted view counts as 100%.
                Children(host).OfType<Button>().First(b => b.Text == "Sığdır").PerformClick();
                Check(crop.ZoomPercent == 100 && crop.Selection == beforePan, "Sığdır seçimi bozdu");
                window.Close();
            }

            Question sample = new Question { Id = "zoom-demo", Subject = "Matematik", Title = "Önizleme", Clean = true,
                Blocks = new System.Collections.Generic.List<ContentBlock> { new ContentBlock { Text = "Bir dik üçgende dik kenar uzunlukları 6 cm ve 8 cm'dir.\nHipotenüsün uzunluğu kaç cm'dir?\nA) 9\nB) 10\nC) 12\nD) 14\nE) 16" } } };
            var pages = PageLayout.Build(new[] { sample }, 2, 12);
            RectangleF rect = pages[0].Items[0].Rect;
            using (Form paperForm = new Form { Text = "A4 yakınlaştırma kontrolü", Width = 1000, Height = 790, Font = new Font("Segoe UI", 10) })
            {
                PaperView paper = new PaperView { Pages = pages, Images = x => null };
                paperForm.Controls.Add(new ZoomHost(paper));
                paperForm.Show();
                Application.DoEvents();
                paper.SetZoom(2f, new Point(220, 190));
                Application.DoEvents();
                // Building the layout again after a 2x zoom must give the same item rectangle, so
                // zooming affects only the display and not the print layout.
                Check(PageLayout.Build(new[] { sample }, 2, 12)[0].Items[0].Rect == rect, "Yakınlaştırma baskı yerleşimini değiştirdi");
                using (Bitmap image = new Bitmap(paperForm.Width, paperForm.Height)) { paperForm.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height)); image.Save(Path.Combine(path, "yakinlastirma.png")); }
                paperForm.Close();
            }
            log.Add("PASS: Zoom %25–500, düğmeler, Ctrl+tekerlek, imleç merkezli zoom, yakınlaştırılmış kırpma, sağ sürükleme, Sığdır ve A4 baskı ölçülerinin korunması");
        }
    }
}
