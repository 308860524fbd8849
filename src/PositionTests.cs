/*
 * Checks that positioned content blocks of a clean-rendered question keep their layout through
 * rendering, copying, saving, transfer and on-screen dragging. It first draws a small 320x240
 * image and checks the preserved original layout. It then swaps in two side-by-side blocks plus a
 * full-width line and runs the checks in order, since later checks reuse the same question, bitmap
 * and block order. Last, it drives the positioning dialog through reflection. Any failed check
 * throws with a short label, and a full pass adds one line to the log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace YanlisDefteri
{
    public static class PositionTests
    {
        /// <summary>
        /// Throws a plain Exception carrying the label, so the first failing check ends the whole
        /// run and later checks are not reached.
        /// </summary>
        private static void Check(bool value, string message)
        {
            if (!value)
            {
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Walks the control tree depth-first, yielding each child before its own descendants, so
        /// controls nested inside panels of the dialog can still be found.
        /// </summary>
        private static IEnumerable<Control> Children(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var item in Children(child))
                {
                    yield return item;
                }
            }
        }

        public static void Run(string path, List<string> log)
        {
            using (var bitmap = new Bitmap(320, 240))
            {
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.DrawPolygon(Pens.Black, new[] {
                    new Point(40, 190), new Point(160, 35), new Point(285, 190) });
                g.DrawString("A", SystemFonts.DefaultFont, Brushes.Black, 154, 14);
            }
            var q = new Question {
                Id = Guid.NewGuid().ToString("N"), Subject = "Geometri",
                Title = "Yerleşim örneği", Width = 320, Height = 240, Clean = true
            };
            q.File = q.Id + ".png";
            OriginalLayout.Preserve(q, bitmap);
            // With a 320x240 image flowed at width 88, the single preserved block must come out 88
            // by 66 (88 × 240 / 320), keeping the original aspect ratio.
            var parts = CleanRender.Flow(q, 88);
            Check(q.Blocks.Count == 1 && parts[0].Rect.Width == 88 &&
                parts[0].Rect.Height == 66, "Original ratio");
            // The text block ends at 46 and the image block starts at 54, leaving a gap between
            // them; the answer line starts lower at top 70 and spans the full width of 100.
            q.Blocks = new List<ContentBlock> {
                new ContentBlock {
                    Text = "Şekildeki üçgende verilen bilgilere göre x açısı kaç derecedir?",
                    Positioned = true, Left = 0, Top = 0, BoxWidth = 46
                },
                new ContentBlock {
                    Kind = "image", X = 0, Y = 0, Width = 320, Height = 240,
                    Percent = 100, Positioned = true, Left = 54, Top = 0, BoxWidth = 46
                },
                new ContentBlock {
                    Text = "A) 30   B) 45   C) 60   D) 75   E) 90",
                    Positioned = true, Left = 0, Top = 70, BoxWidth = 100
                }
            };
            parts = CleanRender.Flow(q, 88);
            Check(parts[0].Rect.Right < parts[1].Rect.Left &&
                parts[1].Rect.Y == 0, "Side by side");
            // Reversing the order checks that the computed height covers the lowest block rather
            // than only the last one in the list; the second Reverse restores the order that the
            // index-based checks below rely on.
            q.Blocks.Reverse();
            Check(Math.Abs(CleanRender.Height(q, 88) -
                CleanRender.Flow(q, 88).Max(p => p.Rect.Bottom)) < .001,
                "Height includes every block");
            q.Blocks.Reverse();
            // Editing the copy's first block must leave the source question at left 0, so Copy
            // cannot share block objects.
            var clone = CleanContent.Copy(q);
            clone.Blocks[0].Left = 10;
            Check(q.Blocks[0].Left == 0, "Clone isolation");

            // Clearing the book first makes this question index 0, and reopening a fresh Store on
            // the same root reads the saved data back rather than the in-memory book.
            var store = new Store(Path.Combine(path, "position-data"));
            store.Book.Questions.Clear();
            store.Book.Questions.Add(q);
            bitmap.Save(store.ImagePath(q), System.Drawing.Imaging.ImageFormat.Png);
            store.Save();
            var loaded = new Store(store.Root).Book.Questions[0];
            Check(loaded.Blocks[1].Left == 54 && loaded.Blocks[1].BoxWidth == 46,
                "XML positions");

            // Serializing and deserializing the export stands in for a device transfer; Decode
            // returns a disposable object that ToQuestion pairs with the wire data.
            var serializer = DeviceWire.Json();
            var wire = serializer.Deserialize<WireQuestion>(
                serializer.Serialize(DeviceWire.Export(q, store)));
            using (var transferred = DeviceWire.Decode(wire))
            {
                var restored = DeviceWire.ToQuestion(wire, transferred);
                Check(restored.Blocks[1].Left == 54 &&
                    restored.Blocks[1].Positioned, "Transfer positions");
            }
            // Pushes the second block far to the right, which the test expects Decode to refuse
            // with InvalidDataException; any other exception type propagates and ends the run.
            wire.blocks[1].left = 90;
            var rejected = false;
            try
            {
                using (DeviceWire.Decode(wire))
                {
                }
            }
            catch (InvalidDataException)
            {
                rejected = true;
            }
            Check(rejected, "Reject outside positions");

            // Show plus DoEvents lets the dialog create and lay out its controls so the board's
            // scene bounds have real pixel values.
            using (var board = new BlockPositionDialog(q, bitmap))
            {
                board.Show();
                Application.DoEvents();
                var area = Children(board).OfType<BlockPositionBoard>().Single();
                // SceneBounds is non-public on ZoomSurface, so it is read through reflection.
                var scene = (RectangleF)typeof(ZoomSurface)
                    .GetProperty("SceneBounds", BindingFlags.Instance |
                    BindingFlags.NonPublic).GetValue(area, null);
                // Converts layout units at width 88 into board pixels.
                var scale = scene.Width / 88;
                var move = CleanRender.Flow(area.Question, 88)[1].Rect;
                // Aims at the centre of the second block in pixels.
                var start = new Point(
                    (int)(scene.X + (move.X + move.Width / 2) * scale),
                    (int)(scene.Y + (move.Y + move.Height / 2) * scale));
                // Dragging 30 px left and 40 px down should lower Left below 54 and raise Top
                // above 0.
                var end = new Point(start.X - 30, start.Y + 40);
                // The protected mouse handlers are invoked directly in down, move, up order to
                // simulate one drag without real input.
                typeof(BlockPositionBoard).GetMethod("OnMouseDown",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(area, new object[] { new MouseEventArgs(
                    MouseButtons.Left, 1, start.X, start.Y, 0) });
                typeof(BlockPositionBoard).GetMethod("OnMouseMove",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(area, new object[] { new MouseEventArgs(
                    MouseButtons.Left, 0, end.X, end.Y, 0) });
                typeof(BlockPositionBoard).GetMethod("OnMouseUp",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(area, new object[] { new MouseEventArgs(
                    MouseButtons.Left, 1, end.X, end.Y, 0) });
                Check(area.Question.Blocks[1].Left < 54 &&
                    area.Question.Blocks[1].Top > 0, "Drag updates position");
                // The original question must still read 54 and 0, showing the dialog edits its own
                // copy until applied.
                Check(q.Blocks[1].Left == 54 && q.Blocks[1].Top == 0,
                    "Dialog cancel isolation");
                using (var shot = new Bitmap(board.Width, board.Height))
                {
                    board.DrawToBitmap(shot, new Rectangle(0, 0, shot.Width,
                        shot.Height));
                    shot.Save(Path.Combine(path, "blok-yerlesimi.png"));
                }
                // Finds the apply button by its caption; afterwards Result must carry the dragged
                // Top.
                Children(board).OfType<Button>().First(b =>
                    b.Text == "Yerleşimi uygula").PerformClick();
                Check(board.Result != null && board.Result.Blocks[1].Top > 0,
                    "Apply position");
            }
            }
            log.Add("PASS: Orijinal oran koruma, yan yana bloklar, toplam yükseklik, kopya/XML/aktarım konumları, hatalı konum reddi, sürükleme ve diyalog yalıtımı");
        }
    }
}
