/*
 * Manages subject groups in a Notebook and the dialogs that act on them. Add, Rename, Delete and
 * Move in SubjectManagement validate first, then change the notebook built by Copy and return it,
 * so callers must keep the returned value. Failures surface as InvalidOperationException, and the
 * dialogs show its message. Normalize instead edits the given book in place. MoveQuestionsDialog
 * keeps its own draft notebook, so subjects created in the dialog build up there and reach the
 * caller only through Result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace YanlisDefteri {
/// <summary>
/// Decorative banner drawn entirely in OnPaint at fixed pixel positions; only the translucent
/// panel's width follows the control's Width.
/// </summary>
public class StudioBadge : Control {
    public StudioBadge() {
        DoubleBuffered = true;
        // Transparent support must be enabled before BackColor is set to Transparent, because
        // WinForms rejects a transparent back color on a control without this style.
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // An alpha of 32 out of 255 lets the parent show through the rounded panel, which spans y
        // 24 to 91.
        using (SolidBrush glass = new SolidBrush(Color.FromArgb(32, 255, 255, 255)))
        using (GraphicsPath path = ModernUI.Round(
            new RectangleF(12, 24, Width - 35, 67), 16))
            g.FillPath(glass, path);

        // The rectangle and three strokes form a small icon placed inside the panel's area.
        using (Pen pen = new Pen(Color.FromArgb(222, 214, 255), 2f)) {
            g.DrawRectangle(pen, 32, 39, 25, 33);
            g.DrawLine(pen, 39, 40, 39, 71);
            g.DrawLine(pen, 44, 48, 51, 48);
            g.DrawLine(pen, 44, 55, 51, 55);
        }

        using (Font title = new Font("Segoe UI", 11, FontStyle.Bold))
            g.DrawString("Senin soruların. Senin kitabın.", title,
                Brushes.White, 72, 37);
        using (Font sub = new Font("Segoe UI", 9))
        using (SolidBrush text = new SolidBrush(Color.FromArgb(213, 210, 251)))
            g.DrawString("A4 önizleme  •  Esnek yerleşim", sub,
                text, 72, 61);
    }
}

public static class SubjectManagement {
    public const string Unassigned = "Atanmamış sorular";
    /// <summary>
    /// Turkish culture with case ignored, so casing follows Turkish dotted and dotless i rules.
    /// Only Validate and Normalize use it; membership checks elsewhere use exact, case-sensitive
    /// string equality.
    /// </summary>
    private static readonly StringComparer Names =
        StringComparer.Create(new CultureInfo("tr-TR"), true);

    /// <summary>
    /// Every public edit goes through this, so the subject list it returns is a new list, separate
    /// from the caller's.
    /// </summary>
    private static Notebook Copy(Notebook book) {
        return new Notebook {
            Subjects = new List<string>(book.Subjects),
            Questions = book.Questions.Select(CleanContent.Copy).ToList(),
            Settings = book.Settings.Copy()
        };
    }

    /// <summary>
    /// Returns the trimmed name, so callers must store the return value and not their input. The 1
    /// to 50 limit applies after trimming, and char.IsControl also rejects tabs and line breaks.
    /// Passing oldName skips that entry in the duplicate check, so renaming "fizik" to "Fizik"
    /// passes while another subject named "FİZİK" would still block it.
    /// </summary>
    public static string Validate(Notebook book, string name, string oldName = null) {
        name = (name ?? "").Trim();
        if (name.Length == 0 || name.Length > 50 || name.Any(char.IsControl))
            throw new InvalidOperationException(
                "Ders adı 1–50 karakter olmalı; satır sonu içeremez.");
        if (Names.Equals(name, "Tüm dersler") || Names.Equals(name, Unassigned))
            throw new InvalidOperationException(
                "Bu ad uygulamanın özel bölümü için ayrılmıştır.");
        if (book.Subjects.Any(s => s != oldName && Names.Equals(s, name)))
            throw new InvalidOperationException("Bu isimde bir ders grubu zaten var.");
        return name;
    }

    /// <summary>
    /// The new subject is appended at the end of the list.
    /// </summary>
    public static Notebook Add(Notebook book, string name) {
        name = Validate(book, name);
        Notebook copy = Copy(book);
        copy.Subjects.Add(name);
        return copy;
    }

    /// <summary>
    /// The existing name must match exactly. The renamed subject keeps its position, and questions
    /// and page rules that point to oldName follow it.
    /// </summary>
    public static Notebook Rename(Notebook book, string oldName, string name) {
        if (!book.Subjects.Contains(oldName))
            throw new InvalidOperationException("Önce bir ders grubu seçin.");
        name = Validate(book, name, oldName);
        Notebook copy = Copy(book);
        copy.Subjects[copy.Subjects.IndexOf(oldName)] = name;
        foreach (Question q in copy.Questions.Where(q => q.Subject == oldName))
            q.Subject = name;
        foreach (PageRule r in copy.Settings.Rules.Where(r => r.Subject == oldName))
            r.Subject = name;
        return copy;
    }

    /// <summary>
    /// Runs on the given book itself. Only the first subject that matches the reserved label
    /// ignoring case is handled. It gets " (ders)" appended, and if that is taken, " (ders 2)", "
    /// (ders 3)" and so on. Its questions and rules move with it before the orphan pass below, so
    /// they are not treated as unassigned.
    /// </summary>
    public static void Normalize(Notebook book) {
        string reserved = book.Subjects.FirstOrDefault(
            s => Names.Equals(s, Unassigned));
        if (reserved != null) {
            string name = reserved + " (ders)";
            for (int suffix = 2; book.Subjects.Any(s => Names.Equals(s, name)); suffix++)
                name = reserved + " (ders " + suffix + ")";
            int index = book.Subjects.IndexOf(reserved);
            book.Subjects[index] = name;
            foreach (Question q in book.Questions.Where(q => q.Subject == reserved))
                q.Subject = name;
            foreach (PageRule rule in book.Settings.Rules.Where(r => r.Subject == reserved))
                rule.Subject = name;
        }
        // A question whose subject is blank, or not in the list and not exactly the reserved
        // label, falls back to Unassigned.
        foreach (Question q in book.Questions)
            if (string.IsNullOrWhiteSpace(q.Subject) ||
                (!book.Subjects.Contains(q.Subject) && q.Subject != Unassigned))
                q.Subject = Unassigned;
    }

    /// <summary>
    /// Questions are kept but lose their subject. TargetPage and TargetZone are reset to the same
    /// values Move uses, and the subject's page rules are dropped.
    /// </summary>
    public static Notebook Delete(Notebook book, string name) {
        if (!book.Subjects.Contains(name))
            throw new InvalidOperationException("Önce bir ders grubu seçin.");
        Notebook copy = Copy(book);
        copy.Subjects.Remove(name);
        copy.Settings.Rules.RemoveAll(r => r.Subject == name);
        foreach (Question q in copy.Questions.Where(q => q.Subject == name)) {
            q.Subject = Unassigned;
            q.TargetPage = 0;
            q.TargetZone = -1;
        }
        return copy;
    }

    /// <summary>
    /// The destination may be Unassigned or an exact existing subject. Ids pass through a HashSet,
    /// so {a, a, b} becomes {a, b}. An empty set or any unknown id throws before anything is
    /// copied, so a move is all or nothing.
    /// </summary>
    public static Notebook Move(Notebook book, IEnumerable<string> ids, string destination) {
        if (destination != Unassigned && !book.Subjects.Contains(destination))
            throw new InvalidOperationException("Aktarılacak dersi seçin.");
        HashSet<string> keys = new HashSet<string>(ids);
        if (keys.Count == 0 || keys.Any(id => !book.Questions.Any(q => q.Id == id)))
            throw new InvalidOperationException("Taşınacak soruları seçin.");
        Notebook copy = Copy(book);
        foreach (Question q in copy.Questions.Where(q => keys.Contains(q.Id))) {
            // Questions already in the destination keep their page and zone.
            if (q.Subject == destination) continue;
            q.Subject = destination;
            q.TargetPage = 0;
            q.TargetZone = -1;
        }
        return copy;
    }
}

/// <summary>
/// Only asks for confirmation and returns OK; the caller still has to run SubjectManagement.Delete.
/// The question count uses the same exact subject match that Delete uses.
/// </summary>
public class DeleteSubjectDialog : Form {
    public DeleteSubjectDialog(Notebook book, string name) {
        Text = "Dersi sil";
        ClientSize = new Size(490, 210);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10);
        BackColor = Color.White;
        FlowLayoutPanel content = new FlowLayoutPanel {
            Dock = DockStyle.Fill, Padding = new Padding(20),
            FlowDirection = FlowDirection.TopDown, WrapContents = false
        };
        content.Controls.Add(new Label {
            Text = "“" + name + "” dersi silinsin mi?\n\nİçindeki " +
                book.Questions.Count(q => q.Subject == name) +
                " soru silinmez; Atanmamış sorular bölümünde kalır. " +
                "Bu dersin sayfa düzeni kaldırılır.",
            Width = 440, Height = 112
        });
        FlowLayoutPanel buttons = new FlowLayoutPanel { Width = 450, Height = 58 };
        buttons.Controls.Add(UI.Button("Dersi sil", (s, e) => {
            DialogResult = DialogResult.OK; Close();
        }));
        buttons.Controls.Add(UI.Button("Vazgeç", (s, e) => Close()));
        content.Controls.Add(buttons);
        Controls.Add(content);
    }
}

public class MoveQuestionsDialog : Form {
    /// <summary>
    /// Stays null unless a move succeeded.
    /// </summary>
    public Notebook Result;
    /// <summary>
    /// Set before Move runs, so it holds the chosen item even when Move throws.
    /// </summary>
    public string Destination;
    private Notebook draft;
    private CheckedListBox list;
    private ComboBox target;
    private Label status;

    public MoveQuestionsDialog(Notebook book, IEnumerable<Question> questions,
            IEnumerable<string> preselected) {
        // A working notebook built the same way as SubjectManagement's Copy. Subjects added in the
        // dialog go here, not into book.
        draft = new Notebook {
            Subjects = new List<string>(book.Subjects),
            Questions = book.Questions.Select(CleanContent.Copy).ToList(),
            Settings = book.Settings.Copy()
        };
        // Only these questions are listed, but Move checks the ticked ids against every question
        // in draft.
        List<Question> pool = questions.ToList();
        HashSet<string> selected = new HashSet<string>(
            preselected ?? Enumerable.Empty<string>());
        Text = "Soruları taşı • ders seç";
        Size = new Size(680, 650);
        MinimumSize = new Size(680, 500);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10);
        BackColor = UI.Bg;
        FlowLayoutPanel head = new FlowLayoutPanel {
            Dock = DockStyle.Top, Height = 120, Padding = new Padding(12)
        };
        head.Controls.Add(new Label {
            Text = "Soruları işaretleyin; yükleme bittikten sonra istediğiniz derse aktarın.",
            Width = 620, Height = 32
        });
        target = new ComboBox { Width = 285, DropDownStyle = ComboBoxStyle.DropDownList };
        head.Controls.Add(target);
        head.Controls.Add(UI.Button("+ Yeni ders", (s, e) => {
            string name = UI.Ask(this, "Yeni ders", "");
            // A null answer means the prompt was cancelled.
            if (name == null) return;
            try {
                draft = SubjectManagement.Add(draft, name);
                ReloadTargets();
                // ReloadTargets clears the selection, so the new subject is selected again under
                // its trimmed name, the form Validate stored.
                target.SelectedItem = name.Trim();
            } catch (InvalidOperationException ex) {
                MessageBox.Show(this, ex.Message);
            }
        }));
        head.Controls.Add(UI.Button("Tümünü seç", (s, e) => {
            for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true);
        }));
        list = new CheckedListBox {
            Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false,
            DisplayMember = "Title", BorderStyle = BorderStyle.None
        };
        // An item starts ticked when its Id is in preselected.
        foreach (Question q in pool)
            list.Items.Add(q, selected.Contains(q.Id));
        FlowLayoutPanel foot = new FlowLayoutPanel {
            Dock = DockStyle.Bottom, Height = 110, Padding = new Padding(10)
        };
        status = new Label {
            Width = 620, Height = 32,
            Text = "Dersler silinmez. Soru boyutları ve düzenlenen içerik korunur.",
            ForeColor = ModernUI.Muted
        };
        foot.Controls.Add(status);
        foot.Controls.Add(UI.Button("Derse aktar", (s, e) => {
            try {
                Destination = target.SelectedItem as string;
                // An error is shown in the status label and the dialog stays open, so the user can
                // fix the choice and try again.
                Result = SubjectManagement.Move(draft,
                    list.CheckedItems.Cast<Question>().Select(q => q.Id), Destination);
                DialogResult = DialogResult.OK;
                Close();
            } catch (InvalidOperationException ex) {
                status.Text = ex.Message;
            }
        }));
        foot.Controls.Add(UI.Button("Daha sonra", (s, e) => Close()));
        // WinForms docks in reverse order of addition, so head and foot take their edges first and
        // the Fill list gets the space between them.
        Controls.Add(list);
        Controls.Add(head);
        Controls.Add(foot);
        ReloadTargets();
    }

    /// <summary>
    /// Lists the draft's subjects with the Unassigned label last. The selection is cleared so the
    /// user has to pick a destination explicitly.
    /// </summary>
    private void ReloadTargets() {
        target.Items.Clear();
        target.Items.AddRange(draft.Subjects.Cast<object>().ToArray());
        target.Items.Add(SubjectManagement.Unassigned);
        target.SelectedIndex = -1;
    }
}
}
