/*
 * Lets the user place each block of a question by dragging on a board or by typing percentages,
 * working on a copy that becomes Result only on apply. The list, the board and the four spinners
 * are kept in step through Sync and Apply, and the loading flag stops their change events from
 * feeding back into each other. Sync reads a block's position into the spinners, and Apply writes
 * the spinner values back as a fixed position and redraws.
 */
using System; using System.Drawing; using System.Linq; using System.Windows.Forms;
namespace YanlisDefteri { public class BlockPositionDialog : Form {
 /// <summary>
 /// Result stays null unless the apply button is pressed. While loading is true, control events are
 /// ignored so that code can set control values without triggering edits.
 /// </summary>
 public Question Result; Question draft; BlockPositionBoard board; ListBox list; NumericUpDown left, top, width, height; bool loading;
 /// <summary>
 /// Edits happen on a copy made by CleanContent.Copy, so cancelling leaves the caller's question
 /// unchanged. Picking a list item moves the board's selection and reloads the spinners.
 /// </summary>
 public BlockPositionDialog(Question question, Image image) { draft = CleanContent.Copy(question); Text = "Yazı ve resimlerin yerlerini düzenle"; Size = new Size(1050, 800); MinimumSize = new Size(900, 650); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10); board = new BlockPositionBoard { Question = draft, Source = image }; var side = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 280, Padding = new Padding(12, 12, 12, 12), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true }; list = new ListBox { Width = 250, Height = 185 }; foreach (ContentBlock b in draft.Blocks) list.Items.Add(b); list.SelectedIndexChanged += delegate { if (!loading) { board.Selected = list.SelectedIndex; Sync(); board.Invalidate(); } };
   // Each spinner change calls Apply, which does nothing while Sync is filling the spinners. Top
   // may reach 400 because it is measured against the question width, not its height.
   side.Controls.Add(new Label { Text = "Bloğu seçip sürükleyin veya konum girin.", Width = 245, Height = 48 }); side.Controls.Add(list); left = Number(side, "Soldan (%)", 0, 100, 0); top = Number(side, "Üstten (soru genişliğinin %'si)", 0, 400, 0); width = Number(side, "Blok genişliği (%)", 10, 100, 100); height = Number(side, "Şekil yüksekliği (%)", 10, 200, 100); height.ValueChanged += delegate { Apply(); }; left.ValueChanged += delegate { Apply(); }; top.ValueChanged += delegate { Apply(); }; width.ValueChanged += delegate { Apply(); };
   // Clearing Positioned hands a block back to CleanRender.Flow's automatic stacking. Board
   // changes set loading while they copy the selection to the list, so the list handler does not
   // push it back to the board.
   side.Controls.Add(UI.Button("Seçileni otomatik yerleştir", delegate { if (board.Selected >= 0) { draft.Blocks[board.Selected].Positioned = false; board.RefreshBoard(); Sync(); } })); side.Controls.Add(UI.Button("Tümünü otomatik yerleştir", delegate { foreach (ContentBlock b in draft.Blocks) b.Positioned = false; board.RefreshBoard(); Sync(); })); side.Controls.Add(new Label { Text = "Metin ve resimler yan yana da yerleştirilebilir. Üst üste gelen blokları ayırın. Değişiklik A4/PDF çıktısında da kullanılır.", Width = 248, Height = 88 }); side.Controls.Add(UI.Button("Yerleşimi uygula", delegate { Result = draft; DialogResult = DialogResult.OK; Close(); })); side.Controls.Add(UI.Button("Vazgeç", delegate { Close(); })); board.Changed = delegate { loading = true; list.SelectedIndex = board.Selected; loading = false; Sync(); };
   // Selecting the first item raises SelectedIndexChanged, which makes the initial Sync.
   Controls.Add(new ZoomHost(board)); Controls.Add(side); board.RefreshBoard(); if (list.Items.Count > 0) list.SelectedIndex = 0; }
 /// <summary>
 /// Puts a caption label and then a spinner with one decimal place into the panel.
 /// </summary>
 NumericUpDown Number(FlowLayoutPanel panel, string title, int min, int max, int value) { panel.Controls.Add(new Label { Text = title, AutoSize = true }); var n = new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = 1, Increment = 1, Value = value, Width = 240 }; panel.Controls.Add(n); return n; }
 /// <summary>
 /// For a block that is not positioned, the values come from where Flow puts it at width 88; for
 /// example, X 22 gives 22/88*100 = 25%. Each value is clamped to its spinner's range, because
 /// setting Value outside Minimum and Maximum throws. Height applies only to images.
 /// </summary>
 void Sync() { loading = true; bool has = board.Selected >= 0; left.Enabled = top.Enabled = width.Enabled = has; height.Enabled = has && draft.Blocks[board.Selected].Kind == "image"; if (has) { var b = draft.Blocks[board.Selected]; height.Value = (decimal)(Sizing.Factor(b.HeightPercent) * 100); var r = CleanRender.Flow(draft, 88).FirstOrDefault(p => p.Block == b); left.Value = (decimal)Math.Max(0, Math.Min(100, b.Positioned ? b.Left : r == null ? 0 : r.Rect.X / 88 * 100)); top.Value = (decimal)Math.Max(0, Math.Min(400, b.Positioned ? b.Top : r == null ? 0 : r.Rect.Y / 88 * 100)); width.Value = (decimal)Math.Max(10, Math.Min(100, b.Positioned ? b.BoxWidth : r == null ? 100 : r.Rect.Width / 88 * 100)); } loading = false; }
 /// <summary>
 /// Left is limited so that the box stays inside the width; for example, width 60 and left 70 gives
 /// left 40. An image is set to fill its whole box, and Sync then shows the clamped values.
 /// </summary>
 void Apply() { if (loading || board.Selected < 0) return; ContentBlock b = draft.Blocks[board.Selected]; b.HeightPercent = (float)height.Value; b.Positioned = true; b.BoxWidth = (float)width.Value; b.Left = Math.Min((float)left.Value, 100 - b.BoxWidth); b.Top = (float)top.Value; if (b.Kind == "image") b.Percent = 100; board.RefreshBoard(); Sync(); } }}
