using System.Drawing;
using System.Windows.Forms;

namespace YanlisDefteri
{
    /// <summary>
    /// Brush eraser for pen marks. It paints on its own copy; Result is a new bitmap the caller owns
    /// and is set only by Uygula, so closing otherwise leaves Result null and the caller's bitmap
    /// is never changed.
    /// </summary>
    public class InkEraserDialog : Form
    {
        public Bitmap Result;
        Bitmap working, undo;
        EraserSurface surface;

        public InkEraserDialog(Bitmap source)
        {
            working = InkEraser.Copy(source);
            Text = "Kalem izlerini sil • fırça silgisi";
            Width = 1050; Height = 780; MinimumSize = new Size(800, 600);
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10F);
            surface = new EraserSurface { Picture = working };
            // One undo level: the picture is copied before each stroke changes it.
            surface.BeforeStroke = delegate { if (undo != null) undo.Dispose(); undo = InkEraser.Copy(working); };
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 110, Padding = new Padding(8) };
            var size = new NumericUpDown { Minimum = 4, Maximum = 120, Value = (decimal)surface.Diameter, Width = 70 };
            size.ValueChanged += delegate { surface.Diameter = (float)size.Value; };
            var colors = new CheckBox { Text = "Yalnız renkli mürekkebi sil", Checked = surface.ColorsOnly, AutoSize = true, Margin = new Padding(12, 12, 3, 3) };
            colors.CheckedChanged += delegate { surface.ColorsOnly = colors.Checked; };
            bottom.Controls.AddRange(new Control[] {
                new Label { Text = "Fırça (px)", AutoSize = true, Margin = new Padding(3, 12, 3, 3) }, size, colors,
                UI.Button("Son izi geri al", delegate {
                    if (undo == null) return;
                    working.Dispose(); working = undo; undo = null;
                    surface.Picture = working; surface.Invalidate();
                }),
                UI.Button("Uygula", delegate { Result = InkEraser.Copy(working); DialogResult = DialogResult.OK; Close(); }),
                UI.Button("Vazgeç", delegate { Close(); }) });
            Controls.Add(new ZoomHost(surface));
            Controls.Add(bottom);
            Controls.Add(new Label { Dock = DockStyle.Top, Height = 60, Padding = new Padding(10), Text = "Sol tuşla sürükleyerek kalem izlerini silin. Yalnız renkli mürekkep seçiliyken siyah baskı ve gri kurşun kalem korunur. Ctrl + tekerlek: yakınlaştır." });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { working.Dispose(); if (undo != null) undo.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
