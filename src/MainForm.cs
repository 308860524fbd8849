/*
 * Builds the main window of a question notebook: a subject list and a filtered question list on
 * the left, and an A4 page preview laid out by PageLayout.Build on the right. Every edit goes
 * through the shared store.Book notebook. Each handler mutates or replaces it, calls store.Save,
 * and if the save throws, puts back the previous state before rethrowing. The handlers then
 * refresh along the chain RefreshSubjects → RefreshQuestions → RefreshPages, so a change of
 * subject or search text rebuilds both the list and the preview. Decoded images are cached per
 * question Id and disposed when a question changes or is removed, when the student changes, and
 * when the form closes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace YanlisDefteri {
    public class MainForm : Form {
        /// <summary>
        /// Free-text filter for the question list. RefreshQuestions matches it case-insensitively,
        /// under Turkish culture, against each question's title and text joined by a space.
        /// </summary>
        private TextBox librarySearch;

        /// <summary>
        /// Active notebook store. LoadStudent replaces the whole object, and the lambdas here read
        /// this field at call time, so they follow the switch.
        /// </summary>
        Store store;
        /// <summary>
        /// Online review settings handed to every CleanEditor and shown in the counts line. They
        /// are reloaded from the profiles root when a student is loaded.
        /// </summary>
        OnlineConfig online;
        ListBox subjectList;
        ListBox questionList;
        Button editSubject;
        Button deleteSubject;
        PaperView preview;

        Label caption;
        Label counts;
        ComboBox columns;
        NumericUpDown gap;
        /// <summary>
        /// Sheets from the last RefreshPages call. The preview, the caption, navigation, the page
        /// editor and the print studio all index into this list with preview.PageIndex.
        /// </summary>
        List<Sheet> pages = new List<Sheet>();
        /// <summary>
        /// Image cache keyed by question Id. Each entry is an independent Bitmap copy, so the
        /// source file is not held open. Every path that removes an entry must Dispose it first.
        /// </summary>
        Dictionary<string, Image> images = new Dictionary<string, Image>();
        /// <summary>
        /// Set while lists and controls are filled in code, so their change handlers neither
        /// rebuild the questions nor save settings. RefreshSubjects clears it and then refreshes
        /// once itself.
        /// </summary>
        bool refreshing;
        /// <summary>
        /// Null when the form is opened on an explicit data folder without profiles. StudentHeader,
        /// RefreshStudentLabel and Backup all account for that.
        /// </summary>
        StudentProfiles students;
        Label studentLabel;

        /// <summary>
        /// Falls back to the 'Tüm dersler' entry when nothing is selected. That entry and
        /// 'Atanmamış sorular' are placed in the list ahead of Book.Subjects by RefreshSubjects.
        /// </summary>
        string Current { get { return subjectList.SelectedItem as string ?? "Tüm dersler"; } }

        /// <summary>
        /// With no dataRoot, or when profiles are forced on, the notebook comes from the active
        /// student's data path under the root. Otherwise the given folder is the store itself.
        /// Online settings are always loaded from the root.
        /// </summary>
        public MainForm(string dataRoot = null, bool enableProfiles = false) {
            string root=dataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"YanlisDefteri");
            if (dataRoot==null || enableProfiles) {
                students=new StudentProfiles(root);
                store=new Store(students.DataPath(students.Catalog.Active));
            } else store=new Store(root);
            online=OnlineConfig.Load(root);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Text = "NetDefteri 7 • Soru ve baskı stüdyosu"; Width = 1320; Height = 900; MinimumSize = new Size(1080, 720);
            StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10f); BackColor = UI.Bg;
            var top=new BrandPanel { Dock = DockStyle.Top, Height = 116, BackColor = UI.Navy };
            top.Controls.Add(new Label { Text = "NetDefteri", ForeColor = Color.White, Font = new Font("Segoe UI", 25, FontStyle.Bold), BackColor = Color.Transparent, AutoSize = true, Location = new Point(27, 17) });
            top.Controls.Add(new Label { Text = "SORU KÜTÜPHANEN   /   Düzenle. Tekrar et. Öğren.", ForeColor = Color.FromArgb(213,210,251), BackColor = Color.Transparent, Font = new Font("Segoe UI", 9), AutoSize = true, Location = new Point(31, 69) });
            top.Controls.Add(StudentHeader());
            var header=new FlowLayoutPanel { Dock = DockStyle.Top, Height = 70, Padding = new Padding(20, 11, 8, 4), BackColor = Color.White, WrapContents = false };
            var add = UI.Button("+ Fotoğraf yükle", (s,e)=>Import()); add.BackColor = UI.Accent; add.ForeColor = Color.White;
            // Transfer and settings actions shown under the 'more' button. The menu is not a child
            // control, so it is disposed explicitly when the form closes.
            var menu=new ContextMenuStrip { Font=new Font("Segoe UI",10), ShowImageMargin=false, BackColor=Color.White, ForeColor=UI.Navy }; menu.Items.Add("Telefon bağlantısı", null, (s,e)=>PhoneLink()); menu.Items.Add("Bluetooth ile al", null, (s,e)=>BluetoothReceive()); menu.Items.Add("Gelen sorular", null, (s,e)=>ImportIncoming()); menu.Items.Add(new ToolStripSeparator()); menu.Items.Add("Bağlantı ayarları", null, (s,e)=>ConnectionSettings()); menu.Items.Add("Yedek al", null, (s,e)=>Backup()); menu.Items.Add("Kullanım", null, (s,e)=>Help());
            var more=UI.Button("Aktarım ve ayarlar  ▾",null); more.Click+=(s,e)=>menu.Show(more,new Point(0,more.Height)); FormClosed+=(s,e)=>menu.Dispose();
            header.Controls.AddRange(new Control[]{add,UI.Button("Soruları taşı",(s,e)=>MoveQuestions(null)),UI.Button("Kalem izlerini sil",(s,e)=>EraseSelectedInk()),UI.Button("Sayfa düzenini düzenle",(s,e)=>EditPages()),UI.Button("Yazdır / PDF kaydet",(s,e)=>Print()),more});
            var left=new Panel{Dock=DockStyle.Left,Width=300,Padding=new Padding(18,20,16,12),BackColor=Color.White};
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7};
            // Seven rows, in order: subject caption, subject list (40% of the leftover height),
            // subject buttons, search box, question list (60%), question buttons and the counts
            // label.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,32)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,40)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,114)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,32)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,60)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,58)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,45));
            // CountFor gives each row's count: all questions for 'Tüm dersler', otherwise the
            // questions whose Subject equals the row name. Selection changes made during a refresh
            // are ignored.
            subjectList = new ModernListBox { CountFor = name=>store.Book.Questions.Count(q=>name=="Tüm dersler" || q.Subject==name), Dock = DockStyle.Fill, BorderStyle=BorderStyle.None, IntegralHeight = false, ItemHeight=36}; subjectList.SelectedIndexChanged += (s,e)=>{ if(!refreshing) RefreshQuestions(); };
            // Selecting a question moves the preview to the page that holds it; double-clicking
            // opens the editor.
            questionList = new ModernListBox { Questions=true, Dock = DockStyle.Fill, BorderStyle=BorderStyle.None, IntegralHeight = false, DisplayMember="Title", ItemHeight=60}; questionList.DoubleClick += (s,e)=>EditQuestion(); questionList.SelectedIndexChanged += (s,e)=>ShowSelectedPage();
            var questionButtons=new FlowLayoutPanel{Dock=DockStyle.Fill}; questionButtons.Controls.AddRange(new Control[]{UI.Button("Düzenle",(s,e)=>EditQuestion()),UI.Button("Sil",(s,e)=>DeleteQuestion())});
            // The flow break keeps the new-subject button on its own row, above the edit and
            // delete buttons.
            var subjectButtons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true}; var newSubject=UI.Button("+ Yeni ders grubu",(s,e)=>NewSubject()); editSubject=UI.Button("Dersi düzenle",(s,e)=>RenameSubject()); deleteSubject=UI.Button("Dersi sil",(s,e)=>DeleteSubject()); subjectButtons.Controls.AddRange(new Control[]{newSubject,editSubject,deleteSubject}); subjectButtons.SetFlowBreak(newSubject,true);
            layout.Controls.Add(new Label{Text="DERSLER",ForeColor=UI.Accent,AutoSize=true},0,0); layout.Controls.Add(subjectList,0,1); layout.Controls.Add(subjectButtons,0,2);
            var searchPanel=new Panel{Dock=DockStyle.Fill}; searchPanel.Controls.Add(new Label{Text="ARA",Dock=DockStyle.Left,Width=40,ForeColor=UI.Accent});
            // BringToFront moves the fill-docked box in front of the left-docked label in z-order.
            // The label therefore docks first and the box takes only the remaining width.
            librarySearch=new TextBox{Dock=DockStyle.Fill}; librarySearch.TextChanged+=(s,e)=>{if(!refreshing)RefreshQuestions();}; searchPanel.Controls.Add(librarySearch); librarySearch.BringToFront();
            layout.Controls.Add(searchPanel,0,3); layout.Controls.Add(questionList,0,4); layout.Controls.Add(questionButtons,0,5); counts=new Label{Dock=DockStyle.Fill,ForeColor=ModernUI.Muted,Font=new Font("Segoe UI",8.5f)};layout.Controls.Add(counts,0,6); left.Controls.Add(layout);
            var right=new Panel{Dock=DockStyle.Fill,Padding=new Padding(26,20,26,10)};
            // Mode is clamped to 0–3 and Gap to 7–35 mm for display. A stored gap of 40, for
            // example, shows as 35, and the stored value stays 40 until the user changes it. Each
            // user change writes the setting, saves and rebuilds the pages.
            var controls=new FlowLayoutPanel{Dock=DockStyle.Top,Height=62,BackColor=Color.White,Padding=new Padding(10,8,0,0),WrapContents=false}; columns=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=218,Margin=new Padding(4,9,10,0)}; columns.Items.AddRange(PrintSettings.Names); columns.SelectedIndex=Math.Max(0,Math.Min(3,store.Book.Settings.Mode)); columns.SelectedIndexChanged+=(s,e)=>{if(refreshing)return; store.Book.Settings.Mode=columns.SelectedIndex;store.Save();RefreshPages();}; gap=new NumericUpDown{Minimum=7M,Maximum=35M,Value=(decimal)Math.Max(7,Math.Min(35,store.Book.Settings.Gap)),Width=54,Margin=new Padding(4,9,4,0)}; gap.ValueChanged+=(s,e)=>{if(refreshing)return; store.Book.Settings.Gap=(float)gap.Value;store.Save();RefreshPages();}; controls.Controls.AddRange(new Control[]{new Label{Text="A4 · Varsayılan",AutoSize=true,Margin=new Padding(5,12,10,0)},columns,new Label{Text="Soru aralığı (mm)",AutoSize=true,Margin=new Padding(4,12,2,0)},gap});
            // The preview pulls images through GetImage, so it shares the form's cache.
            preview=new PaperView{Dock=DockStyle.Fill,Images=GetImage};
            var navigator=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=52,FlowDirection=FlowDirection.LeftToRight}; caption=new Label{Width=300,Height=40,TextAlign=ContentAlignment.MiddleCenter}; navigator.Controls.AddRange(new Control[]{UI.Button("‹ Önceki",(s,e)=>Navigate(-1)),caption,UI.Button("Sonraki ›",(s,e)=>Navigate(1))});
            // Docking runs from the last-added control backwards: the top band docks first, then
            // the header and the left panel, and the right panel fills what remains. Inside it,
            // the navigator and controls dock before the zoom host fills.
            right.Controls.Add(new ZoomHost(preview)); right.Controls.Add(controls); right.Controls.Add(navigator); Controls.Add(right); Controls.Add(left); Controls.Add(header); Controls.Add(top);
            // First fill of the lists and preview; this needs every control above to exist.
            RefreshSubjects("Tüm dersler");
            FormClosed+=(s,e)=>{foreach(var i in images.Values)i.Dispose();};
        }
        /// <summary>
        /// Returns the cached image, loading it on first use. The file is opened, copied into a new
        /// Bitmap and closed at once, so later rewrites of the file do not disturb the copy. A
        /// missing file returns null and nothing is cached.
        /// </summary>
        Image GetImage(Question q){
            if(images.ContainsKey(q.Id))return images[q.Id];
            string path=store.ImagePath(q); if(!File.Exists(path))return null;
            using(Image original=Image.FromFile(path))images[q.Id]=new Bitmap(original);
            return images[q.Id];
        }
        /// <summary>
        /// Rebuilds the subject list with the two fixed entries first, then reselects by value. If
        /// the name is gone, for example after a rename, index 0 ('Tüm dersler') is chosen. The
        /// flag stops the Clear and Add calls from each triggering a rebuild.
        /// </summary>
        void RefreshSubjects(string selected){
            refreshing=true;
            subjectList.Items.Clear();subjectList.Items.Add("Tüm dersler");subjectList.Items.Add("Atanmamış sorular");subjectList.Items.AddRange(store.Book.Subjects.Cast<object>().ToArray());
            subjectList.SelectedItem=selected; if(subjectList.SelectedIndex<0)subjectList.SelectedIndex=0;
            refreshing=false; RefreshQuestions();
        }
        void RefreshQuestions(){
            // Renaming and deleting apply only to names in Book.Subjects, so both buttons are off
            // for the two fixed entries.
            editSubject.Enabled=deleteSubject.Enabled=store.Book.Subjects.Contains(Current);
            // DataSource is nulled first so the binding is rebuilt from the new filtered list.
            questionList.DataSource=null;
            // Both sides are lower-cased with Turkish rules. For example, a search for 'IŞIK'
            // becomes 'ışık' and matches text written with dotless ı.
            questionList.DataSource=store.Book.Questions.Where(q=>(Current=="Tüm dersler"||q.Subject==Current)&&(librarySearch==null||string.IsNullOrWhiteSpace(librarySearch.Text)||(q.Title+" "+q.Text).ToLower(new System.Globalization.CultureInfo("tr-TR")).Contains(librarySearch.Text.ToLower(new System.Globalization.CultureInfo("tr-TR"))))).ToList();questionList.DisplayMember="Title";
            RefreshPages();
        }
        void RefreshPages(){
            if(preview==null)return;
            // The pages use only the subject filter. The search text narrows the list but not the
            // preview or the print.
            pages=PageLayout.Build(store.Book.Questions.Where(q=>Current=="Tüm dersler"||q.Subject==Current),store.Book.Settings);
            // PageIndex is clamped to the last page, or 0 when there are none, so removing
            // questions cannot leave it past the end.
            preview.Pages=pages; preview.PageIndex=Math.Min(preview.PageIndex,Math.Max(0,pages.Count-1)); UpdateCaption(); preview.Invalidate();
            counts.Text=store.Book.Questions.Count+" soru  •  "+store.Book.Subjects.Count+" ders\n"+(online.Enabled&&online.HasKey?"İnternetle inceleme açık":"Yerel OCR · internet ayarlanabilir");
        }
        /// <summary>
        /// The dialog edits the shared online object in place. RefreshPages afterwards updates the
        /// online status in the counts line.
        /// </summary>
        void ConnectionSettings(){using(var form=new OnlineConfigDialog(online))form.ShowDialog(this);RefreshPages();}
        /// <summary>
        /// Example: PageIndex 1 of 3 pages shows the sheet's subject followed by '2 / 3 sayfa'.
        /// </summary>
        void UpdateCaption(){caption.Text=pages.Count==0?"A4 önizleme":pages[preview.PageIndex].Subject+"  ·  "+(preview.PageIndex+1)+" / "+pages.Count+" sayfa";}
        /// <summary>
        /// With no pages, Min yields -1 and Max lifts it back to 0.
        /// </summary>
        void Navigate(int delta){preview.PageIndex=Math.Max(0,Math.Min(pages.Count-1,preview.PageIndex+delta));UpdateCaption();preview.Invalidate();}
        /// <summary>
        /// Jumps to the first sheet holding the question's Id. If no sheet holds it, the page stays
        /// where it is.
        /// </summary>
        void ShowSelectedPage(){Question q=questionList.SelectedItem as Question; if(q==null)return; int found=pages.FindIndex(p=>p.Items.Any(x=>x.Q.Id==q.Id)); if(found>=0){preview.PageIndex=found;UpdateCaption();preview.Invalidate();}}
        /// <summary>
        /// For each file, the crop dialog, the layout chooser and the clean editor must all be
        /// accepted; cancelling any one skips only that file. An accepted question is saved as
        /// &lt;Id&gt;.png under 'Atanmamış sorular'. If the notebook save fails, the question and
        /// its file are removed and the error is shown for that file alone. The search is cleared
        /// first so each new question can be selected, and all imported Ids go to MoveQuestions at
        /// the end.
        /// </summary>
        void Import(){using(OpenFileDialog dialog=new OpenFileDialog{Title="Soru fotoğraflarını seç",Filter="Resimler|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff",Multiselect=true}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;librarySearch.Clear();var imported=new List<string>();foreach(string path in dialog.FileNames){try{using(var crop=new CropDialog(path,new List<string>{"Atanmamış sorular"},"Atanmamış sorular")){if(crop.ShowDialog(this)!=DialogResult.OK)continue;using(Bitmap original=crop.Result){Question q=new Question{Id=Guid.NewGuid().ToString("N"),Subject="Atanmamış sorular",Title=Path.GetFileNameWithoutExtension(path),Width=crop.Result.Width,Height=crop.Result.Height,Text=crop.Extracted};q.File=q.Id+".png"; if(!OriginalLayout.Choose(this,q,crop.Result))continue;using(CleanEditor editor=new CleanEditor(q,crop.Result,new List<string>{"Atanmamış sorular"},null,online)){if(editor.ShowDialog(this)!=DialogResult.OK)continue;q=editor.Result;q.Subject="Atanmamış sorular";}crop.Result.Save(store.ImagePath(q),ImageFormat.Png); store.Book.Questions.Add(q);try{store.Save();}catch{store.Book.Questions.Remove(q);File.Delete(store.ImagePath(q));throw;}imported.Add(q.Id);RefreshSubjects("Atanmamış sorular");questionList.SelectedItem=q;ShowSelectedPage();}}}catch(Exception ex){MessageBox.Show(this,"Fotoğraf eklenemedi: "+ex.Message,"NetDefteri",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}if(imported.Count>0)MoveQuestions(imported);}}
        /// <summary>
        /// Installs a notebook built elsewhere and restores the old one if saving throws. Cached
        /// images whose Id is missing from the new notebook are disposed and removed; ToArray
        /// snapshots the keys because the dictionary changes inside the loop.
        /// </summary>
        void CommitSubjects(Notebook next, string selected){Notebook old=store.Book;store.Book=next;try{store.Save();}catch{store.Book=old;throw;}foreach(string id in images.Keys.Where(id=>!next.Questions.Any(q=>q.Id==id)).ToArray()){images[id].Dispose();images.Remove(id);}RefreshSubjects(selected);}
        /// <summary>
        /// A null answer means cancel. SubjectManagement.Add gets the text as typed, while the
        /// trimmed name is used to reselect it. Only InvalidOperationException is caught and shown.
        /// </summary>
        void NewSubject(){string name=UI.Ask(this,"Yeni ders grubunun adı","");if(name==null)return;try{CommitSubjects(SubjectManagement.Add(store.Book,name),name.Trim());}catch(InvalidOperationException ex){MessageBox.Show(this,ex.Message);}}
        /// <summary>
        /// Works only on a real subject. The old name is captured before the dialog, so the rename
        /// targets the subject that was selected when it opened.
        /// </summary>
        void RenameSubject(){string current=Current;if(!store.Book.Subjects.Contains(current))return;string name=UI.Ask(this,"Ders adını düzenle",current);if(name==null)return;try{CommitSubjects(SubjectManagement.Rename(store.Book,current,name),name.Trim());}catch(InvalidOperationException ex){MessageBox.Show(this,ex.Message);}}
        /// <summary>
        /// After confirmation and a successful commit, 'Atanmamış sorular' becomes the selected
        /// entry.
        /// </summary>
        void DeleteSubject(){string current=Current;if(!store.Book.Subjects.Contains(current))return;using(var warning=new DeleteSubjectDialog(store.Book,current)){if(warning.ShowDialog(this)!=DialogResult.OK)return;try{CommitSubjects(SubjectManagement.Delete(store.Book,current),"Atanmamış sorular");}catch(InvalidOperationException ex){MessageBox.Show(this,ex.Message);}}}
        /// <summary>
        /// Without a batch, the questions now listed (subject and search filter applied) are
        /// offered, and the selected one's Id is passed as the initial list. With a batch, exactly
        /// those Ids are offered and passed. On OK the search is cleared and the destination
        /// subject is selected.
        /// </summary>
        void MoveQuestions(List<string> batch){var source=batch==null?questionList.Items.Cast<Question>().ToList():store.Book.Questions.Where(q=>batch.Contains(q.Id)).ToList();if(source.Count==0){MessageBox.Show(this,"Önce bir soru yükleyin veya soru listesindeki aramayı temizleyin.");return;}Question selected=questionList.SelectedItem as Question;using(var move=new MoveQuestionsDialog(store.Book,source,batch??(selected==null?new List<string>():new List<string>{selected.Id}))){if(move.ShowDialog(this)!=DialogResult.OK)return;librarySearch.Clear();CommitSubjects(move.Result,move.Destination);}}
        /// <summary>
        /// A subject change resets TargetPage to 0 and TargetZone to -1. When the editor reports an
        /// image change, the source bitmap is saved under a new random file name. The question is
        /// replaced by index so its list position is kept, and a failed save puts the original
        /// back.
        /// </summary>
        void EditQuestion(){Question q=questionList.SelectedItem as Question; if(q==null)return; using(Bitmap source=new Bitmap(store.ImagePath(q)))using(CleanEditor editor=new CleanEditor(q,source,new List<string>{q.Subject},null,online)){if(editor.ShowDialog(this)!=DialogResult.OK)return;int index=store.Book.Questions.IndexOf(q);Question updated=editor.Result;if(editor.ImageChanged){updated.File=Guid.NewGuid().ToString("N")+".png";source.Save(store.ImagePath(updated),ImageFormat.Png);}if(updated.Subject!=q.Subject){updated.TargetPage=0;updated.TargetZone=-1;}store.Book.Questions[index]=updated;try{store.Save();}catch{store.Book.Questions[index]=q;throw;}if(images.ContainsKey(q.Id)){images[q.Id].Dispose();images.Remove(q.Id);}RefreshSubjects(updated.Subject);}}
        /// <summary>
        /// Edits the layout of the sheet now in view, identified by its subject and its page number
        /// within that subject. The editor's notebook replaces the store's, with rollback if saving
        /// fails.
        /// </summary>
        void EditPages(){ if(pages.Count==0){MessageBox.Show(this,"Sayfa düzenlemek için önce bir soru ekleyin.");return;} Sheet sheet=pages[preview.PageIndex]; using(PageEditor editor=new PageEditor(store.Book,sheet.Subject,sheet.SubjectPage,GetImage)){ if(editor.ShowDialog(this)!=DialogResult.OK)return; Notebook old=store.Book;store.Book=editor.Result;try{store.Save();}catch{store.Book=old;throw;}RefreshSubjects(Current);}}
        /// <summary>
        /// The remembered index lets a failed save reinsert the question at its old position. The
        /// view then stays on the same subject.
        /// </summary>
        void DeleteQuestion(){Question q=questionList.SelectedItem as Question;if(q==null)return;if(MessageBox.Show(this,"Seçilen soru defterden silinsin mi?","Soruyu sil",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;int index=store.Book.Questions.IndexOf(q);store.Book.Questions.Remove(q);try{store.Save();}catch{store.Book.Questions.Insert(index,q);throw;}if(images.ContainsKey(q.Id)){images[q.Id].Dispose();images.Remove(q.Id);}RefreshSubjects(Current);}
        /// <summary>
        /// Refuses to print when any laid-out question's image file is missing, since GetImage
        /// would return null for it. Otherwise the studio opens at the page now shown.
        /// </summary>
        void Print(){ if(pages.Count==0){MessageBox.Show(this,"Önce bir soru ekleyin.");return;} if(pages.SelectMany(p=>p.Items).Any(p=>!File.Exists(store.ImagePath(p.Q)))){MessageBox.Show(this,"Bazı soru resimleri bulunamadı. Önce yedeğinizi geri yükleyin.");return;} using(PrintStudio studio=new PrintStudio(pages,GetImage,preview.PageIndex)) studio.ShowDialog(this); }

        /// <summary>
        /// Saves first so the copied defter.xml matches memory. The target folder carries a
        /// yyyyMMdd-HHmmss timestamp, and each image is copied into Resimler under its File name.
        /// The student's name and school are written only when profiles are in use.
        /// </summary>
        void Backup(){using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="Yedeğin kaydedileceği klasörü seçin"}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;store.Save();string target=Path.Combine(dialog.SelectedPath,"YanlisDefteri-Yedek-"+DateTime.Now.ToString("yyyyMMdd-HHmmss"));Directory.CreateDirectory(Path.Combine(target,"Resimler"));File.Copy(Path.Combine(store.Root,"defter.xml"),Path.Combine(target,"defter.xml"));foreach(Question q in store.Book.Questions)File.Copy(store.ImagePath(q),Path.Combine(target,"Resimler",q.File));if(students!=null)File.WriteAllText(Path.Combine(target,"ogrenci.txt"),students.Active.Name+"\n"+students.Active.School);MessageBox.Show(this,"Etkin defterin yedeği kaydedildi:\n"+target);}}

        /// <summary>
        /// The help text ends with the current store root, so the user can find the data folder.
        /// </summary>
        void Help(){MessageBox.Show(this,"Telefon: Bluetooth ile al, Windows dosya alma sihirbazını açar. Kaydedilen resmi seçip ekleyin. Telefon bağlantısı ile aynı Wi-Fi ağında Android uygulamasını eşleştirin. Gelen sorular onayınızla deftere eklenir. Ayrıntılar TELEFON-VE-WINDOWS-KULLANIM.md dosyasında.\n\nDers yönetimi: Soldan bir ders seçin. Dersi düzenle ile adını değiştirin; Dersi sil yalnız ders grubunu kaldırır; sorular Atanmamış sorular bölümünde korunur. Soruları taşı ayrı bir işlemdir. Yeni yüklemeler tamamlandıktan sonra hedef ders seçilir.\n\nYakınlaştırma: + / − düğmeleri veya Ctrl + fare tekerleği. Sığdır, görünümü başlangıca döndürür. Sağ tuşla sürükleyerek gezinin. Bu ayarlar baskı ölçülerini değiştirmez.\n\n1. Bağlantı ayarları ile OpenAI API anahtarınızı gizli alana ekleyin. Yeni soruları internetle incele seçeneğini açarsanız yüklenen soru alanı OpenAI ile incelenir. API kullanımı ücretlidir.\n2. Fotoğrafı yükleyip soru alanını seçin. Temiz metni, şıkları ve şekil alanlarını kontrol edin.\n3. Mevcut bir soruda İnternetle iyileştir düğmesiyle yeniden inceleme yapabilirsiniz. Kontrol notları belirsiz alanları gösterir.\n4. Yerel OCR internet kullanmaz. Bağlantı hatasında önceki içerik korunur; otomatik ücretli tekrar yapılmaz.\n5. Metin ve şekil bloklarını düzenleyin. Sayfa düzenini düzenle ile tek/iki sütun ve karma A4 düzenlerini ayarlayın.\n6. Yazdır / PDF kaydet ile çıktınızı alın.\n\nİnternet incelemesinde sadece seçilen soru fotoğrafı ve ders grubu adları gönderilir. Kaynak resimler, temiz sorular ve sayfa ayarları bilgisayarınızda saklanır. API anahtarı Windows hesabınıza bağlı şifrelenir; defter yedeğine eklenmez.\n\nVeri klasörü:\n"+store.Root,"NetDefteri 4 • Kullanım",MessageBoxButtons.OK,MessageBoxIcon.Information);}

        /// <summary>
        /// The inbox is checked as soon as the link dialog closes, so questions received meanwhile
        /// are offered right away.
        /// </summary>
        void PhoneLink(){using(var form=new DeviceLinkDialog(store))form.ShowDialog(this);ImportIncoming();}
        /// <summary>
        /// Ad-hoc dialog. Its first button starts fsquirt.exe from the system directory through the
        /// shell and reports any start failure. Its second button closes the dialog and runs the
        /// normal photo import.
        /// </summary>
        void BluetoothReceive(){using(Form form=new Form{Text="Bluetooth ile fotoğraf al",Width=630,Height=285,StartPosition=FormStartPosition.CenterParent,Font=this.Font}){FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(16),FlowDirection=FlowDirection.TopDown};form.Controls.Add(panel);panel.Controls.Add(new Label{Width=570,Height=108,Text="1. Telefonu Windows Bluetooth ayarlarında eşleştirin.\n2. Dosya alma sihirbazını açın; Dosya al seçeneğini seçin.\n3. Telefonda soruyu Paylaş → Bluetooth ile gönderin.\n4. Windows sihirbazında fotoğrafı kaydedin, sonra Alınan fotoğrafı ekle düğmesini kullanın."});panel.Controls.Add(UI.Button("Bluetooth dosya alma sihirbazı",(s,e)=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"fsquirt.exe")){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(form,"Bluetooth sihirbazı açılamadı: "+ex.Message);}}));panel.Controls.Add(UI.Button("Alınan fotoğrafı ekle",(s,e)=>{form.Close();Import();}));form.ShowDialog(this);}}
        /// <summary>
        /// Each .json file in TelefondanGelenler is read as a WireQuestion and its image decoded.
        /// It needs a Yes, then the layout chooser unless it is already Clean, then the clean
        /// editor. On success the file is renamed with '.eklendi', so later *.json scans skip it.
        /// Declined or cancelled files keep their name and are offered again, and errors are
        /// reported per file.
        /// </summary>
        void ImportIncoming(){string dir=Path.Combine(store.Root,"TelefondanGelenler");if(!Directory.Exists(dir)||Directory.GetFiles(dir,"*.json").Length==0){MessageBox.Show(this,"Gelen kutusunda yeni soru yok.");return;} var imported=new List<string>(); foreach(string file in Directory.GetFiles(dir,"*.json")){try{WireQuestion wire=DeviceWire.Json().Deserialize<WireQuestion>(File.ReadAllText(file));using(Bitmap image=DeviceWire.Decode(wire)){if(MessageBox.Show(this,wire.title+"\nBu soruyu inceleyip atanmamış sorulara eklemek ister misiniz?","Gelen soru",MessageBoxButtons.YesNo)!=DialogResult.Yes)continue;Question q=DeviceWire.ToQuestion(wire,image);q.Subject="Atanmamış sorular";if(!q.Clean && !OriginalLayout.Choose(this,q,image))continue;using(CleanEditor editor=new CleanEditor(q,image,new List<string>{"Atanmamış sorular"},null,online)){if(editor.ShowDialog(this)!=DialogResult.OK)continue;q=editor.Result;q.Subject="Atanmamış sorular";}image.Save(store.ImagePath(q),ImageFormat.Png);store.Book.Questions.Add(q);try{store.Save();}catch{store.Book.Questions.Remove(q);throw;}imported.Add(q.Id);File.Move(file,file+".eklendi");RefreshSubjects("Atanmamış sorular");}}catch(Exception ex){MessageBox.Show(this,"Gelen soru eklenemedi: "+ex.Message);}}if(imported.Count>0)MoveQuestions(imported);}
        /// <summary>
        /// The erased image goes to a new file name that the copied question points to. If saving
        /// fails, that new file is deleted and the original question is restored, so the old file
        /// is never overwritten. Afterwards the list is refreshed and the updated question
        /// reselected.
        /// </summary>
        void EraseSelectedInk(){Question q=questionList.SelectedItem as Question;if(q==null){MessageBox.Show(this,"Önce bir soru seçin. Yeni fotoğrafta da kırpma ekranındaki Kalem izlerini sil düğmesini kullanabilirsiniz.");return;}try{using(Bitmap original=new Bitmap(store.ImagePath(q)))using(InkEraserDialog dialog=new InkEraserDialog(original)){if(dialog.ShowDialog(this)!=DialogResult.OK)return;using(Bitmap erased=dialog.Result){var updated=CleanContent.Copy(q);updated.File=Guid.NewGuid().ToString("N")+".png";dialog.Result.Save(store.ImagePath(updated),ImageFormat.Png);int index=store.Book.Questions.IndexOf(q);store.Book.Questions[index]=updated;try{store.Save();}catch{store.Book.Questions[index]=q;File.Delete(store.ImagePath(updated));throw;}if(images.ContainsKey(q.Id)){images[q.Id].Dispose();images.Remove(q.Id);}RefreshQuestions();questionList.SelectedItem=updated;MessageBox.Show(this,"Fotoğraftaki değişiklik kaydedildi. Daha önce metne dönüşmüş el yazısı varsa sorunun metin bloklarını da düzenleyin.");}}}catch(Exception ex){MessageBox.Show(this,"Silgi değişikliği kaydedilemedi: "+ex.Message);}}

        /// <summary>
        /// Without profiles, a plain badge fills the right of the header band. With profiles, a
        /// panel shows the active student and a management button. The constructor calls this after
        /// students is set.
        /// </summary>
        Control StudentHeader(){ if(students==null)return new StudioBadge{Dock=DockStyle.Right,Width=335};var panel=new Panel{Dock=DockStyle.Right,Width=410,Padding=new Padding(10),BackColor=UI.Navy};studentLabel=new Label{Dock=DockStyle.Top,Height=52,ForeColor=Color.White,AutoEllipsis=true};panel.Controls.Add(studentLabel);var button=UI.Button("Öğrenciler · seç / ekle / düzenle",(s,e)=>ManageStudents());button.Location=new Point(10,64);panel.Controls.Add(button);RefreshStudentLabel();return panel;}
        /// <summary>
        /// studentLabel exists only when StudentHeader built the profile panel.
        /// </summary>
        void RefreshStudentLabel(){if(studentLabel==null)return;studentLabel.Text=students.Active.Name+"\n"+(string.IsNullOrWhiteSpace(students.Active.School)?"Okul bilgisi ekleyin":students.Active.School);}
        /// <summary>
        /// Only an OK result loads the chosen student, and load errors are shown rather than
        /// thrown. The label is refreshed either way.
        /// </summary>
        void ManageStudents(){using(var form=new StudentsDialog(students)){if(form.ShowDialog(this)==DialogResult.OK)try{LoadStudent(form.SelectedId);}catch(Exception ex){MessageBox.Show(this,"Öğrenci açılamadı: "+ex.Message);}RefreshStudentLabel();}}
        /// <summary>
        /// The new Store is built before any state changes, so a failure there leaves the current
        /// notebook in place. The column and gap controls are then set while refreshing is on, so
        /// their handlers save nothing into the new notebook. The preview returns to page 0 and the
        /// lists rebuild for 'Tüm dersler'.
        /// </summary>
        void LoadStudent(string id){var next=new Store(students.DataPath(id));students.Select(id);foreach(Image image in images.Values)image.Dispose();images.Clear();store=next;online=OnlineConfig.Load(students.Root);refreshing=true;librarySearch.Clear();columns.SelectedIndex=Math.Max(0,Math.Min(3,store.Book.Settings.Mode));gap.Value=(decimal)Math.Max(7,Math.Min(35,store.Book.Settings.Gap));refreshing=false;preview.PageIndex=0;RefreshSubjects("Tüm dersler");RefreshStudentLabel();}
    }
}
