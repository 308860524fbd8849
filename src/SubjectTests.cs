/*
 * Self-checks subject management end to end and throws at the first expectation that fails; if
 * every check passes, it appends one PASS line to the log. The SubjectManagement calls each return
 * a notebook that later steps build on: book leads to deleted, then moved, then empty. The saved
 * store and the dialogs reuse those results, so the steps depend on their order. Screenshots and
 * the saved store are written under the given path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace YanlisDefteri {
 public static class SubjectTests {
  /// <summary>
  /// Throws a plain Exception whose message is the reason, which stops Run at that check.
  /// </summary>
  static void Check(bool b, string why) { if (!b) throw new Exception(why); }
  /// <summary>
  /// Passes only when the action throws InvalidOperationException. If the action returns normally,
  /// the check fails; any other exception type propagates out of Run.
  /// </summary>
  static void Reject(Action a, string why) { bool rejected = false; try { a(); } catch (InvalidOperationException) { rejected = true; } Check(rejected, why); }
  /// <summary>
  /// Depth-first recursion yields controls nested inside panels or other containers, so later
  /// lookups can find buttons at any depth.
  /// </summary>
  static IEnumerable<Control> Children(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (var y in Children(x)) yield return y; } }
  static void Shot(Form f, string path) { using (var b = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(b, new Rectangle(Point.Empty, b.Size)); b.Save(path); } }

  public static void Run(string path, List<string> log) {
   // Question "a" carries a width and a content block, so the test can see that deleting its
   // subject keeps that content. The unchanged book is reused later to prove the earlier calls did
   // not mutate it.
   var book = new Notebook { Subjects = new List<string> { "Matematik", "Geometri" } };
   book.Questions.Add(new Question { Id = "a", Title = "Birinci soru", Subject = "Matematik", File = "a.png", TargetPage = 2, TargetZone = 1, WidthPercent = 70, Blocks = new List<ContentBlock> { new ContentBlock { Text = "Düzenlenen metin" } } });
   book.Questions.Add(new Question { Id = "b", Title = "İkinci soru", Subject = "Geometri", File = "b.png", TargetPage = 3, TargetZone = 0 });
   book.Settings.Rules.Add(new PageRule { Subject = "Matematik", Page = 2 });
   book.Settings.Rules.Add(new PageRule { Subject = "Geometri", Page = 3, Mode = 2 });
   var renamed = SubjectManagement.Rename(book, "Matematik", "TYT Matematik");
   Check(renamed.Questions[0].Subject == "TYT Matematik" && renamed.Questions[0].TargetPage == 2 && renamed.Settings.Rules[0].Subject == "TYT Matematik", "Rename preserves references");
   // Deletes from the original book, not from the renamed copy. The questions move to "Atanmamış
   // sorular" and their placement is reset to page 0, zone -1.
   var deleted = SubjectManagement.Delete(book, "Matematik");
   Check(deleted.Subjects.SequenceEqual(new[] { "Geometri" }) && deleted.Questions.Count == 2 && deleted.Questions[0].Subject == "Atanmamış sorular", "Delete detaches, preserves questions");
   Check(deleted.Questions[0].TargetPage == 0 && deleted.Questions[0].TargetZone == -1 && deleted.Questions[0].WidthPercent == 70 && deleted.Questions[0].Blocks[0].Text == "Düzenlenen metin", "Preserve content, reset placement");
   Check(deleted.Settings.Rules.Count == 1 && deleted.Settings.Rules[0].Subject == "Geometri", "Other lesson layout preserved");
   // Confirms that Rename and Delete returned new notebooks and left book as it was.
   Check(book.Subjects.Count == 2 && book.Questions[0].Subject == "Matematik", "No mutation before save");
   // Moves only "a". Question "b" is already in "Geometri", so afterwards every question is in
   // that subject.
   var moved = SubjectManagement.Move(deleted, new[] { "a" }, "Geometri");
   Check(moved.Subjects.SequenceEqual(deleted.Subjects) && moved.Questions.All(q => q.Subject == "Geometri"), "Move does not delete lesson");
   Check(moved.Questions[1].TargetPage == 3 && moved.Questions[1].TargetZone == 0, "Unselected question placement preserved");
   // Deleting the last subject leaves zero subjects, with all questions in the inbox name.
   var empty = SubjectManagement.Delete(moved, "Geometri");
   Check(empty.Subjects.Count == 0 && empty.Questions.All(q => q.Subject == "Atanmamış sorular"), "Delete final lesson");
   var reassigned = SubjectManagement.Move(SubjectManagement.Add(empty, "Fizik"), new[] { "a", "b" }, "Fizik");
   Check(reassigned.Questions.All(q => q.Subject == "Fizik"), "Deferred bulk assignment after all lessons deleted");
   // Each call below must be rejected with InvalidOperationException: an empty selection, an
   // unknown id, a null destination, either reserved name, a name differing only in case, or a
   // blank name.
   Reject(() => SubjectManagement.Move(book, new string[0], "Geometri"), "Empty selection");
   Reject(() => SubjectManagement.Move(book, new[] { "missing" }, "Geometri"), "Missing question");
   Reject(() => SubjectManagement.Move(book, new[] { "a" }, null), "No destination");
   Reject(() => SubjectManagement.Add(book, "Atanmamış sorular"), "Reserved inbox name");
   Reject(() => SubjectManagement.Add(book, "Tüm dersler"), "Reserved all name");
   Reject(() => SubjectManagement.Add(book, "geometri"), "Turkish duplicate");
   Reject(() => SubjectManagement.Add(book, " "), "Blank name");

   // Saving and then opening a second Store on the same root checks that the zero-subject state
   // survives a reload. MainForm later opens this root.
   var store = new Store(Path.Combine(path, "subject-data")); store.Book = empty; store.Save();
   var loaded = new Store(store.Root);
   Check(loaded.Book.Subjects.Count == 0 && loaded.Book.Questions.Count == 2 && loaded.Book.Questions.All(q => q.Subject == "Atanmamış sorular"), "Zero lessons and inbox persist");
   var collided = new Notebook { Subjects = new List<string> { "Atanmamış sorular" }, Questions = new List<Question> { new Question { Subject = "Atanmamış sorular" } } };
   // Normalize changes the notebook in place. A subject that uses the inbox name gets a different
   // name, and its question follows that new name.
   SubjectManagement.Normalize(collided);
   Check(collided.Subjects[0] != "Atanmamış sorular" && collided.Questions[0].Subject == collided.Subjects[0], "Legacy name collision preserved");

   // The dialog gets the original book, which still lists "Matematik". Show plus DoEvents creates
   // the controls before they are inspected or captured.
   using (var deleteForm = new DeleteSubjectDialog(book, "Matematik")) {
    deleteForm.Show(); Application.DoEvents();
    Check(!Children(deleteForm).OfType<ComboBox>().Any() && !Children(deleteForm).OfType<RadioButton>().Any(), "Delete dialog has no transfer choice");
    Shot(deleteForm, Path.Combine(path, "ders-silme.png"));
    Children(deleteForm).OfType<Button>().Single(b => b.Text == "Dersi sil").PerformClick();
    Check(deleteForm.DialogResult == DialogResult.OK, "Direct delete confirmation");
   }

   // In deleted only "Geometri" remains, and "a" is preselected. The destination starts
   // unselected, so it must be set before the transfer button is clicked.
   using (var transferForm = new MoveQuestionsDialog(deleted, deleted.Questions, new[] { "a" })) {
    transferForm.Show(); Application.DoEvents();
    Check(Children(transferForm).OfType<ComboBox>().Single().SelectedIndex == -1, "Destination not auto assigned");
    Check(Children(transferForm).OfType<CheckedListBox>().Single().CheckedItems.Count == 1, "Batch preselection");
    Children(transferForm).OfType<ComboBox>().Single().SelectedItem = "Geometri";
    Shot(transferForm, Path.Combine(path, "sorulari-tasi.png"));
    Children(transferForm).OfType<Button>().Single(b => b.Text == "Derse aktar").PerformClick();
    // Result is the transferred notebook; the subject list still holds exactly one entry.
    Check(transferForm.Result != null && transferForm.Result.Questions[0].Subject == "Geometri" && transferForm.Result.Subjects.Count == 1, "Independent transfer UI");
   }
   using (var later = new MoveQuestionsDialog(empty, empty.Questions, new[] { "a", "b" })) {
    later.Show(); Application.DoEvents();
    // Deferring must leave Result null and the questions in empty unchanged.
    Children(later).OfType<Button>().Single(b => b.Text == "Daha sonra").PerformClick();
    Check(later.Result == null && empty.Questions.All(q => q.Subject == "Atanmamış sorular"), "Later leaves inbox intact");
   }

   using (var form = new MainForm(store.Root, false)) { form.Show(); Application.DoEvents();
    // Finds the subject list by the inbox entry it contains. Selecting that entry must disable the
    // subject delete button.
    var lesson = Children(form).OfType<ListBox>().First(l => l.Items.Cast<object>().Any(i => (i as string) == "Atanmamış sorular"));
    lesson.SelectedItem = "Atanmamış sorular"; Application.DoEvents();
    Check(!Children(form).OfType<Button>().First(b => b.Text == "Dersi sil").Enabled, "Inbox is not a lesson");
    Check(Children(form).OfType<Button>().Any(b => b.Text == "Soruları taşı" && b.Visible), "Standalone transfer visible");
    Shot(form, Path.Combine(path, "atanmamis-sorular.png"));
    // A second screenshot at the minimum size records the layout at its smallest.
    form.Size = form.MinimumSize; Application.DoEvents(); Shot(form, Path.Combine(path, "atanmamis-kucuk.png"));
    form.Close(); }
   log.Add("PASS: Bağımsız ders silme/taşıma, son dersi silme, soruları atanmamışta koruma, seçili/toplu aktarım, hedef seçmeme ve erteleme, XML kalıcılığı, eski ad çakışması ve arayüzler");
  }
 }
}
