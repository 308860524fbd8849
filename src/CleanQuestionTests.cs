/*
 * Runs an end-to-end self-test of the clean-question features by drawing a synthetic triangle
 * question into a 1200×900 bitmap and feeding it through OCR, picture detection and block
 * composition. It then builds a five-question notebook and checks page layout over every mode and
 * split for A4 bounds, zone containment, overlap and requested target zones. Next it saves,
 * reloads and upgrades stores, and drives CleanEditor and PageEditor through their own controls.
 * The first failed check throws, so the two PASS lines are added to log only as their groups of
 * checks succeed; screenshots and an A4 render are written under path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace YanlisDefteri
{
    public static class CleanQuestionTests
    {
        /// <summary>
        /// Throws a plain Exception carrying the message, which stops Run at the first failed
        /// check, so later checks and log lines never run.
        /// </summary>
        static void Assert(bool value, string why) { if (!value) throw new Exception(why); }
        static IEnumerable<Control> Children(Control c)
        {
            // Walks the control tree depth-first, yielding each control before its descendants, so
            // the lookups below find controls nested inside panels.
            foreach (Control child in c.Controls) { yield return child; foreach (Control nested in Children(child)) yield return nested; }
        }
        static void Capture(Form form, string path)
        {
            // Pumps pending messages so layout and painting finish before the form is copied into
            // the bitmap.
            Application.DoEvents();
            using (Bitmap bmp = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height)); bmp.Save(path); }
        }
        public static void Run(string path, List<string> log)
        {
            // This bitmap is reused as the OCR input, the stored question image and the image
            // source for both editors and the A4 render.
            using (Bitmap q = new Bitmap(1200, 900))
            {
                using (Graphics g = Graphics.FromImage(q))
                using (Font f = new Font("Arial", 26))
                using (Pen p = new Pen(Color.Black, 5))
                {
                    g.Clear(Color.White);
                    g.DrawString("1. Şekildeki ABC üçgeninde verilenlere göre", f, Brushes.Black, 40, 25);
                    g.DrawPolygon(p, new[] { new Point(220,390), new Point(560,145), new Point(870,390) });
                    g.DrawString("A", f, Brushes.Black, 540, 100); g.DrawString("B", f, Brushes.Black, 185, 405); g.DrawString("C", f, Brushes.Black, 872, 400);
                    g.DrawString("x açısının ölçüsü kaç derecedir?", f, Brushes.Black, 40, 480);
                    g.DrawString("A) 30    B) 45    C) 60    D) 75    E) 90", f, Brushes.Black, 40, 570);
                }
                Analysis result = Recognition.Read(q);
                Assert(result.Error == "", "OCR: " + result.Error);
                List<Rectangle> pictures = CleanContent.DetectPictures(q, result);
                Assert(pictures.Count > 0, "Şekil önerisi bulunamadı");
                // The fixed rectangle covers the drawn figure: the triangle spans x 220 to 870 and
                // y 145 to 390, and the labels reach from y 100 to about 440, all inside 165 to
                // 920 by 90 to 460.
                Rectangle picture = new Rectangle(165, 90, 755, 370);
                List<ContentBlock> blocks = CleanContent.Compose(result, new[] { picture });
                Assert(blocks.Any(b => b.Kind == "image") && blocks.Any(b => b.Kind == "text"), "Metin/şekil ayrımı");
                // The hand-built question mirrors the drawing: one text block, one image block
                // with the same rectangle as above, and a text block with the options split onto
                // lines.
                Question temiz = new Question { Id = "clean1", Subject = "Geometri", Title = "Üçgen açıları", File = "diagram.png", Width = 1200, Height = 900, Clean = true, Blocks = new List<ContentBlock> {
                    new ContentBlock { Text = "Şekildeki ABC üçgeninde verilenlere göre" },
                    new ContentBlock { Kind = "image", X = 165, Y = 90, Width = 755, Height = 370, Percent = 48 },
                    new ContentBlock { Text = "x açısının ölçüsü kaç derecedir?\nA) 30\nB) 45\nC) 60\nD) 75\nE) 90" } }, TargetPage = 1, TargetZone = 0 };
                Notebook notebook = new Notebook { Subjects = new List<string> { "Geometri", "Matematik", "Diğer" }, Settings = new PrintSettings { Mode = 2 } };
                notebook.Questions.Add(temiz);
                // The loop adds four copies. For i=1 it gives page 1, zone 1; for i=2, page 1,
                // zone 2; for i=3 and i=4, page 0 and zone -1.
                for (int i = 1; i < 5; i++)
                {
                    Question other = CleanContent.Copy(temiz); other.Id = "clean" + (i + 1); other.Title = "Açı sorusu " + (i + 1);
                    other.TargetPage = i < 3 ? 1 : 0; other.TargetZone = i == 1 ? 1 : i == 2 ? 2 : -1;
                    // Removing block 1 drops the image block, so only the first of the five
                    // questions carries a picture.
                    other.Blocks.RemoveAt(1); notebook.Questions.Add(other);
                }
                // The loop covers 4 modes × 3 splits, giving 12 layouts, and each must keep all
                // five questions.
                foreach (int mode in new[] { 0, 1, 2, 3 }) foreach (int split in new[] { 25, 50, 75 })
                {
                    PrintSettings s = new PrintSettings { Mode = mode, Split = split };
                    List<Sheet> sheets = PageLayout.Build(notebook.Questions, s);
                    Assert(sheets.Sum(p => p.Items.Count) == notebook.Questions.Count, "Karma düzende soru kaybı");
                    foreach (Sheet sheet in sheets) foreach (Placement item in sheet.Items)
                    {
                        // The bounds are in millimetres on a 210×297 A4 page: 12 mm side margins,
                        // a 35 mm top and 274 mm bottom, each with a 0.05 mm float tolerance.
                        Assert(item.Rect.Left >= 12f && item.Rect.Right <= 198.05f && item.Rect.Top >= 35f && item.Rect.Bottom <= 274.05f, "A4 sınırları");
                        RectangleF zone = sheet.Zones[item.Zone];
                        // Shrinking the item rectangle by 0.01 on every side lets an item that
                        // touches its zone edge still count as contained, despite float rounding.
                        Assert(zone.Contains(RectangleF.FromLTRB(item.Rect.Left + .01f, item.Rect.Top + .01f, item.Rect.Right - .01f, item.Rect.Bottom - .01f)), "Bölüm dışına taşma");
                        foreach (Placement other in sheet.Items.Where(x => x != item)) Assert(!item.Rect.IntersectsWith(other.Rect), "Karma düzende çakışma");
                    }
                }
                List<Sheet> half = PageLayout.Build(notebook.Questions, notebook.Settings);
                // Mode 2 must give three zones, a full-width 186 mm zone (198 − 12) and two 88 mm
                // zones. The next two checks confirm that the requested zones 1 and 2 were
                // honoured.
                Assert(half[0].Zones.Count == 3 && half[0].Zones[0].Width == 186 && half[0].Zones[1].Width == 88, "Yarım sayfa karma düzen");
                Assert(half[0].Items.First(x => x.Q.Id == "clean2").Zone == 1, "Hedef alt sol");
                Assert(half[0].Items.First(x => x.Q.Id == "clean3").Zone == 2, "Hedef alt sağ");
                notebook.Settings.Rules.Add(new PageRule { Subject = "Geometri", Page = 2, Mode = 3, Split = 40 });
                // The question image is written into the store before Save, so the reloaded store
                // has both the notebook and its image.
                Store store = new Store(Path.Combine(path, "clean-data")); store.Book = notebook; q.Save(store.ImagePath(temiz), ImageFormat.Png); store.Save();
                // A second Store on the same root must read back the block count, the page rule's
                // split of 40 and clean2's target zone.
                Store reloaded = new Store(store.Root);
                Assert(reloaded.Book.Questions[0].Blocks.Count == 3 && reloaded.Book.Settings.Rules[0].Split == 40 && reloaded.Book.Questions[1].TargetZone == 1, "Kalıcı kayıt");
                // Editing the copy must leave temiz unchanged, which requires Copy to duplicate
                // the block objects and not only the list.
                Question cancelled = CleanContent.Copy(temiz); cancelled.Blocks[0].Text = "Değişiklik";
                Assert(temiz.Blocks[0].Text != "Değişiklik", "İptal özgün soruyu değiştiriyor");
                Store legacyStore = new Store(Path.Combine(path, "test-legacy"));
                // The legacy XML omits Clean, FontPoints, TargetZone and Settings. The following
                // check expects them to load as false, 11, -1 and a gap of 12.
                File.WriteAllText(Path.Combine(legacyStore.Root, "defter.xml"), "<Notebook><Subjects><string>Geometri</string></Subjects><Questions><Question><Id>old</Id><Subject>Geometri</Subject><Title>Eski soru</Title><File>old.png</File><Width>100</Width><Height>80</Height><Text>Metin</Text></Question></Questions></Notebook>");
                Store legacy = new Store(legacyStore.Root);
                Assert(!legacy.Book.Questions[0].Clean && legacy.Book.Questions[0].FontPoints == 11 && legacy.Book.Questions[0].TargetZone == -1 && legacy.Book.Settings.Gap == 12, "Eski resim sorusu uyumluluğu");
                log.Add("PASS: Metin/şekil ayrımı, şekil önerisi, 4 sayfa şablonu × 3 oran, çakışmasız yerleşim, hedef bölge, kalıcılık, iptal yalıtımı");

                using (CleanEditor editor = new CleanEditor(temiz, q, notebook.Subjects))
                {
                    editor.Show(); Application.DoEvents(); Capture(editor, Path.Combine(path, "temiz-soru-editoru.png"));
                    // The first multiline TextBox is taken to be the question-text editor, and the
                    // assertion then expects the edit in block 0.
                    TextBox question = Children(editor).OfType<TextBox>().First(t => t.Multiline);
                    question.Text = "Düzeltilmiş soru metni: x² + 3x = 10";
                    Children(editor).OfType<Button>().First(b => b.Text == "Temiz soruyu kaydet").PerformClick();
                    Assert(editor.Result != null && editor.Result.Blocks[0].Text.Contains("x²"), "Metin düzenleme kaydedilmedi");
                }
                using (CleanEditor fresh = new CleanEditor(new Question { Id = "new", Title = "OCR ile temiz soru", Subject = "Geometri", Width = 1200, Height = 900 }, q, notebook.Subjects))
                {
                    fresh.Show(); Application.DoEvents(); Stopwatch wait = Stopwatch.StartNew();
                    // Polls for up to 50 seconds, pumping messages every 25 ms, until the fresh
                    // editor reports Ready after converting the image to text.
                    while (!fresh.Ready && wait.ElapsedMilliseconds < 50000) { Application.DoEvents(); System.Threading.Thread.Sleep(25); }
                    Assert(fresh.Ready, "Yeni soru otomatik düzenlenmedi");
                    Children(fresh).OfType<Button>().First(b => b.Text == "Temiz soruyu kaydet").PerformClick();
                    Assert(fresh.Result != null && fresh.Result.Clean && fresh.Result.Blocks.Any(b => b.Kind == "text"), "İçe aktarılan soru metne çevrilmedi");
                }
                // The image lambda returns the same bitmap for every question, so the editor draws
                // without reading files.
                using (PageEditor editor = new PageEditor(notebook, "Geometri", 1, x => q))
                {
                    editor.Show(); Application.DoEvents(); Capture(editor, Path.Combine(path, "sayfa-editoru.png"));
                    // The mode selector is found as the only ComboBox with four items, one per
                    // layout mode 0 to 3.
                    ComboBox mode = Children(editor).OfType<ComboBox>().First(c => c.Items.Count == 4); mode.SelectedIndex = 3;
                    Children(editor).OfType<Button>().First(b => b.Text == "Sayfaya uygula").PerformClick();
                    ListBox list = Children(editor).OfType<ListBox>().First(); list.SelectedIndex = 1;
                    // The NumericUpDown with Maximum 100 is treated as the target-page field.
                    Children(editor).OfType<NumericUpDown>().First(n => n.Maximum == 100).Value = 3;
                    // Index 2 is expected to mean zone 1, as asserted below, because index 0 is
                    // the automatic entry (-1) and index 1 is zone 0.
                    ComboBox zone = Children(editor).OfType<ComboBox>().First(c => c.Items.Count > 0 && c.Items[0].ToString() == "Otomatik bölge"); zone.SelectedIndex = 2;
                    Children(editor).OfType<Button>().First(b => b.Text == "Soruyu taşı").PerformClick();
                    Children(editor).OfType<Button>().First(b => b.Text == "Düzeni kaydet").PerformClick();
                    Assert(editor.Result.Settings.Rule("Geometri", 1).Mode == 3, "Sayfa düzeni kaydedilmedi");
                    Assert(editor.Result.Questions[1].TargetPage == 3 && editor.Result.Questions[1].TargetZone == 1, "Sayfa ve bölge taşıma kaydedilmedi");
                    // The editor must work on a copy: the original notebook keeps mode 2 for
                    // Geometri page 1, and clean2 stays on page 1.
                    Assert(notebook.Settings.Rule("Geometri", 1).Mode == 2 && notebook.Questions[1].TargetPage == 1, "Sayfa editörü özgün defteri değiştirdi");
                }
                using (Bitmap pageBitmap = new Bitmap(1191, 1684))
                using (Graphics g = Graphics.FromImage(pageBitmap)) { g.Clear(Color.White); g.ScaleTransform(1191 / 210f, 1684 / 297f); PageLayout.Draw(g, half[0], 0, half.Count, x => q, 2); pageBitmap.Save(Path.Combine(path, "karma-a4.png")); }
                log.Add("PASS: Yeni soru akışı, metin düzenleyici kaydı, sayfa editörü kaydı ve A4 render");
            }
        }
    }
}
