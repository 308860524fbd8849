/*
 * Keeps up to five student profiles in an XML catalog under one root folder, with dialogs to size
 * a question, edit a student's details and pick a student, plus a self-test. StudentProfiles loads
 * the catalog or creates it with a single "legacy" student whose notebook is the root folder
 * itself. Every change works on a copy of the catalog, which is validated and written to disk
 * before it replaces the in-memory one. StudentsDialog drives Add, Edit and Reload and hands the
 * chosen id back through SelectedId. StudentTests runs the whole flow against a fresh folder and
 * also drives MainForm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace YanlisDefteri
{
    public class QuestionSizeDialog : Form
    {
        public QuestionSizeDialog(Question q)
        {
            Text = "Soru boyutu • yatay ve dikey";
            var factor = Sizing.Factor(q.WidthPercent);
            ClientSize = new Size(420, 310);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox=false; MinimizeBox=false; StartPosition=FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10F);
            var p=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),FlowDirection=FlowDirection.TopDown,WrapContents=false};
            p.Controls.Add(new Label{Text="Yatay genişlik (%)",AutoSize=true});
            // The spinner shows the stored width factor as a percentage, within 10–200, so a
            // factor of 1.0 displays as 100.
            var w=new NumericUpDown{Minimum=10,Maximum=200,Value=(decimal)(factor*100),Width=220};
            p.Controls.Add(w);
            p.Controls.Add(new Label{Text="Dikey yükseklik (%)",AutoSize=true});
            var h=new NumericUpDown{Minimum=10,Maximum=200,Value=(decimal)(Sizing.Factor(q.HeightPercent)*100),Width=220};
            p.Controls.Add(h);
            p.Controls.Add(new Label{Width=375,Height=76,Text="100%: sütunun normal boyutu. Yatay ve dikey değerler bağımsızdır; farklı oranlar şekli esnetir. A4 alanına sığmayan sorular ayrıca küçültülür. Sonucu sayfa önizlemesinde görün."});
            var b=new FlowLayoutPanel{Width=380,Height=55};
            // Reset puts both spinners back to 100 through a chained assignment but leaves the
            // question unchanged until Apply is pressed.
            b.Controls.Add(UI.Button("Sıfırla",delegate{ w.Value=h.Value=100;}));
            // Only Apply writes into the question, and it changes the caller's object directly;
            // closing any other way leaves DialogResult unset, so ShowDialog reports Cancel.
            b.Controls.Add(UI.Button("Uygula",delegate{ q.WidthPercent=(float)w.Value;q.HeightPercent=(float)h.Value;DialogResult=DialogResult.OK;Close();}));
            b.Controls.Add(UI.Button("Vazgeç",delegate{Close();}));
            p.Controls.Add(b);Controls.Add(p);
        }
    }

    public class Student
    {
        public string Id, Name, School;
        public override string ToString()
        {
            // The ListBox in StudentsDialog displays students through this text, and an empty
            // school shows a prompt instead.
            return Name + "  ·  " + (String.IsNullOrWhiteSpace(School)?"Okul bilgisi ekleyin":School);
        }
    }
    public class StudentCatalog
    {
        /// <summary>
        /// "legacy" is the id of the profile whose notebook lives directly in the root folder.
        /// </summary>
        public string Active="legacy";
        public List<Student> Students=new List<Student>();
    }
    public class StudentProfiles
    {
        public readonly string Root;
        public StudentCatalog Catalog;
        [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool MoveFileEx(string src,string dest,int flags);

        public StudentProfiles(string root)
        {
            // The full path is kept so that DataPath("legacy") returns exactly the same string as
            // Path.GetFullPath(root).
            Root=Path.GetFullPath(root); Directory.CreateDirectory(Root);
            string cat=Path.Combine(Root,"ogrenciler.xml");
            if(File.Exists(cat))
            {
                using(var stream=File.OpenRead(cat))
                    Catalog=(StudentCatalog)new System.Xml.Serialization.XmlSerializer(typeof(StudentCatalog)).Deserialize(stream);
                // A catalog that fails validation throws InvalidDataException here, before
                // anything is written, so the files on disk stay as they were.
                ValidateCatalog(Catalog);
            }
            else
            {
                // The first run creates the single legacy student with an empty school;
                // ValidateCatalog does not check names or schools, so this passes, and the school
                // can be filled in later through Edit.
                Catalog=new StudentCatalog{Students=new List<Student>{new Student{Id="legacy",Name="Öğrenci 1",School=""}}};
                Write(Catalog);
            }
        }
        /// <summary>
        /// Single needs exactly one match, which ValidateCatalog guarantees for every loaded or
        /// written catalog through unique ids and an Active id that exists.
        /// </summary>
        public Student Active{get{ return Catalog.Students.Single(delegate(Student s){return s.Id==Catalog.Active;}); }}
        public string DataPath(string id)
        {
            // Membership is checked first, so an unknown id fails even if it is well formed.
            if(!Catalog.Students.Any(delegate(Student s){return s.Id==id;}))
                throw new InvalidOperationException("Öğrenci bulunamadı.");
            if(id=="legacy") return Root;
            // The "N" format accepts only 32 hex digits with no hyphens, so a non-legacy id always
            // forms one plain folder name under Ogrenciler.
            Guid g; if(!Guid.TryParseExact(id,"N",out g))
                throw new InvalidOperationException("Öğrenci kimliği geçersiz.");
            return Path.Combine(Root,"Ogrenciler",id);
        }
        /// <summary>
        /// Students are copied one by one so that changes made to the copy cannot touch the live
        /// Catalog if Write later fails.
        /// </summary>
        private static StudentCatalog Copy(StudentCatalog c)
        {
            return new StudentCatalog{Active=c.Active,Students=c.Students.Select(
                delegate(Student s){return new Student{Id=s.Id,Name=s.Name,School=s.School};}).ToList()};
        }
        private static void ValidateCatalog(StudentCatalog c)
        {
            // The catalog must have 1–5 students, no null entries, no duplicate ids, and an Active
            // id that matches one of them.
            if(c==null||c.Students==null||c.Students.Count<1||c.Students.Count>5
                ||c.Students.Any(delegate(Student s){return s==null;})
                ||c.Students.Select(delegate(Student s){return s.Id;}).Distinct().Count()!=c.Students.Count
                ||!c.Students.Any(delegate(Student s){return s.Id==c.Active;}))
                throw new InvalidDataException("Öğrenci listesi geçersiz. Mevcut dosyalar korunmuştur.");
            // Each id must be "legacy" or a 32-hex-digit GUID; a null id fails TryParseExact and
            // throws as well.
            foreach(var s in c.Students) { Guid ignored; if(s.Id!="legacy"&&!Guid.TryParseExact(s.Id,"N",out ignored)) throw new InvalidDataException("Öğrenci kimliği geçersiz."); }
        }
        public static void ValidateInfo(string name,string school)
        {
            // Lengths are measured after trimming, so "  Ali  " counts as 3 characters, while a
            // control character anywhere, including a tab or newline, is rejected.
            if(String.IsNullOrWhiteSpace(name)||name.Trim().Length>80||name.Any(Char.IsControl))
                throw new InvalidOperationException("Öğrenci adı 1–80 karakter olmalı.");
            if(String.IsNullOrWhiteSpace(school)||school.Trim().Length>120||school.Any(Char.IsControl))
                throw new InvalidOperationException("Okul adı 1–120 karakter olmalı.");
        }
        private void Write(StudentCatalog next)
        {
            // Validating first keeps a bad catalog from ever reaching the disk or the Catalog
            // field.
            ValidateCatalog(next);
            string dest=Path.Combine(Root,"ogrenciler.xml"),tmp=dest+".tmp";
            // File.Create overwrites any .tmp file left behind by an earlier failed write.
            using(var stream=File.Create(tmp)) new System.Xml.Serialization.XmlSerializer(typeof(StudentCatalog)).Serialize(stream,next);
            // The previous catalog is copied to .bak, replacing any older backup, before it is
            // overwritten.
            if(File.Exists(dest)) File.Copy(dest,dest+".bak",true);
            // Flags 1 and 8 are MOVEFILE_REPLACE_EXISTING and MOVEFILE_WRITE_THROUGH, which
            // replace the catalog with the temp file in a single move; on failure the Win32 error
            // is thrown and Catalog keeps its old value.
            if(!MoveFileEx(tmp,dest,1|8)) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            // The in-memory catalog changes only after the file has been replaced.
            Catalog=next;
        }
        public Student Add(string name,string school)
        {
            // The limit is checked before the name and school, so a sixth add fails with the limit
            // message whatever it was given.
            if(Catalog.Students.Count>=5) throw new InvalidOperationException("En fazla 5 öğrenci kullanılabilir.");
            ValidateInfo(name,school);
            // A new id is a fresh GUID in "N" form, which DataPath turns into
            // Root\Ogrenciler\<id>.
            var next=Copy(Catalog); var s=new Student{Id=Guid.NewGuid().ToString("N"),Name=name.Trim(),School=school.Trim()}; next.Students.Add(s); Write(next); return s;
        }
        public void Edit(string id,string name,string school)
        {
            ValidateInfo(name,school);
            // An unknown id makes Single throw InvalidOperationException before anything is
            // written.
            var next=Copy(Catalog); var s=next.Students.Single(delegate(Student x){return x.Id==id;}); s.Name=name.Trim(); s.School=school.Trim(); Write(next);
        }
        public void Select(string id)
        {
            // DataPath is called only to reject unknown or malformed ids, and its result is
            // discarded.
            DataPath(id); var next=Copy(Catalog); next.Active=id; Write(next);
        }
    }
    public class StudentInfoDialog : Form
    {
        /// <summary>
        /// Both fields stay null unless Save passes validation, so callers read them only after an
        /// OK result.
        /// </summary>
        public string StudentName, School;
        public StudentInfoDialog(Student s)
        {
            Text=s==null?"Yeni öğrenci":"Öğrenci bilgilerini düzenle"; ClientSize=new Size(460,280);
            StartPosition=FormStartPosition.CenterParent; FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false; Font=new Font("Segoe UI",10F);
            var p=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),FlowDirection=FlowDirection.TopDown,WrapContents=false};
            p.Controls.Add(new Label{Text="Öğrenci adı",AutoSize=true});
            // MaxLength matches the 80- and 120-character limits in ValidateInfo, though
            // ValidateInfo still checks the trimmed text.
            var name=new TextBox{Width=405,MaxLength=80,Text=s==null?"":s.Name}; p.Controls.Add(name);
            p.Controls.Add(new Label{Text="Okulu",AutoSize=true,Margin=new Padding(3,15,3,3)});
            var school=new TextBox{Width=405,MaxLength=120,Text=s==null?"":s.School}; p.Controls.Add(school);
            var error=new Label{Width=405,Height=42,ForeColor=Color.Firebrick}; p.Controls.Add(error);
            var b=new FlowLayoutPanel{Width=410,Height=55}; p.Controls.Add(b);
            // A failed validation shows its message in the red label and keeps the dialog open.
            b.Controls.Add(UI.Button("Kaydet",delegate{try{StudentProfiles.ValidateInfo(name.Text,school.Text);StudentName=name.Text.Trim();School=school.Text.Trim();DialogResult=DialogResult.OK;Close();}catch(InvalidOperationException ex){error.Text=ex.Message;}}));
            b.Controls.Add(UI.Button("Vazgeç",delegate{Close();})); Controls.Add(p);
        }
    }
    public class StudentsDialog : Form
    {
        /// <summary>
        /// This is set only when "Defteri aç" is pressed with a student selected, together with an
        /// OK result.
        /// </summary>
        public string SelectedId;
        StudentProfiles profiles; ListBox list; Button add; Label info;
        public StudentsDialog(StudentProfiles p)
        {
            profiles=p; Text="Öğrenciler • en fazla 5 profil"; Size=new Size(680,460);MinimumSize=new Size(620,420); StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",11F);BackColor=UI.Bg;
            info=new Label{Dock=DockStyle.Top,Height=72,Padding=new Padding(18),ForeColor=UI.Navy};list=new ListBox{Dock=DockStyle.Fill,IntegralHeight=false,ItemHeight=32,BorderStyle=BorderStyle.None};
            var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=125,Padding=new Padding(10)};
            // Every exception from Add, including file errors from Write, is shown in a message
            // box instead of closing the dialog.
            add=UI.Button("+ Öğrenci ekle",delegate{using(var d=new StudentInfoDialog(null)) if(d.ShowDialog(this)==DialogResult.OK) try{ var s=profiles.Add(d.StudentName,d.School); Reload(s.Id);}catch(Exception ex){MessageBox.Show(this,ex.Message);} });actions.Controls.Add(add);
            actions.Controls.Add(UI.Button("Bilgileri düzenle",delegate{Student s=list.SelectedItem as Student;if(s==null)return;using(var d=new StudentInfoDialog(s)) if(d.ShowDialog(this)==DialogResult.OK) try{profiles.Edit(s.Id,d.StudentName,d.School);Reload(s.Id);}catch(Exception ex){MessageBox.Show(this,ex.Message);}}));
            actions.Controls.Add(UI.Button("Defteri aç",delegate{Student s=list.SelectedItem as Student; if(s!=null){SelectedId=s.Id;DialogResult=DialogResult.OK;Close();}}));
            // The list is added before the top and bottom panels so that docking gives it whatever
            // space they leave.
            actions.Controls.Add(UI.Button("Kapat",delegate{Close();}));Controls.Add(list);Controls.Add(info);Controls.Add(actions);Reload(p.Catalog.Active);
        }
        private void Reload(string id)
        {
            // Each Write replaces the catalog with new Student objects, so the selection is found
            // again by id, not by the old reference.
            list.Items.Clear(); foreach(var s in profiles.Catalog.Students) list.Items.Add(s); list.SelectedItem=profiles.Catalog.Students.FirstOrDefault(delegate(Student s){return s.Id==id;});
            // Adding is disabled at five, which matches the limit Add enforces.
            add.Enabled=profiles.Catalog.Students.Count<5; info.Text=profiles.Catalog.Students.Count+" / 5 öğrenci\nHer öğrencinin soruları, dersleri ve sayfa ayarları ayrıdır.";
        }
    }
    public static class StudentTests
    {
        static void Check(bool ok,string why) { if(!ok) throw new Exception(why); }
        /// <summary>
        /// Yields controls depth-first, so buttons and labels nested inside panels are found too.
        /// </summary>
        static IEnumerable<Control> Children(Control c) { foreach(Control child in c.Controls){ yield return child; foreach(var nested in Children(child)) yield return nested; } }
        /// <summary>
        /// Every sample shares the same Id and File, so two notebooks can hold different images
        /// under one name.
        /// </summary>
        static Question Sample(string title,string subject) { return new Question{Id="same-id",File="same.png",Title=title,Subject=subject,Width=80,Height=60}; }
        static void Shot(Form f,string path)
        {
            using(var bmp=new Bitmap(f.Width,f.Height)) { f.DrawToBitmap(bmp,new Rectangle(Point.Empty,bmp.Size)); bmp.Save(path); }
        }
        public static void Run(string path,List<string> log)
        {
            // A fresh GUID-named folder keeps each run apart from earlier ones.
            string root=Path.Combine(path,"students-"+Guid.NewGuid().ToString("N"));
            // A notebook is saved before any catalog exists, standing in for data from before
            // profiles.
            var legacy=new Store(root); legacy.Book.Questions.Add(Sample("Eski defter sorusu","Matematik")); legacy.Save();
            // The raw bytes are kept to prove later that creating the catalog leaves defter.xml
            // untouched.
            byte[] legacyXml=File.ReadAllBytes(Path.Combine(root,"defter.xml"));
            using(var img=new Bitmap(80,60)) { using(var g=Graphics.FromImage(img))g.Clear(Color.Red); img.Save(legacy.ImagePath(legacy.Book.Questions[0]),System.Drawing.Imaging.ImageFormat.Png); }
            var p=new StudentProfiles(root); Check(p.Catalog.Students.Count==1&&p.Active.Id=="legacy"&&p.DataPath("legacy")==Path.GetFullPath(root),"Existing notebook assigned to first student");
            Check(legacyXml.SequenceEqual(File.ReadAllBytes(Path.Combine(root,"defter.xml"))),"Migration does not rewrite legacy notebook");
            // The legacy student is given a school here because its created profile has none.
            p.Edit("legacy","Ali Yılmaz","Atatürk Ortaokulu"); var ayse=p.Add("Ayşe Demir","Cumhuriyet Ortaokulu");
            var ayseNotebook=new Store(p.DataPath(ayse.Id)); Check(ayseNotebook.Book.Questions.Count==0,"New student starts empty");
            // Mode 1 and the extra course mark this notebook's settings as different from the
            // legacy notebook's.
            ayseNotebook.Book.Questions.Add(Sample("Ayşe'nin sorusu","Geometri")); ayseNotebook.Book.Subjects.Add("Özel ders");ayseNotebook.Book.Settings.Mode=1;ayseNotebook.Save();
            using(var img=new Bitmap(80,60)) { using(var g=Graphics.FromImage(img))g.Clear(Color.Blue); img.Save(ayseNotebook.ImagePath(ayseNotebook.Book.Questions[0]),System.Drawing.Imaging.ImageFormat.Png); }
            // Students 3 to 5 bring the count to the limit of five.
            for(int i=3;i<=5;i++) p.Add("Öğrenci "+i,"Okul "+i);
            bool rejected=false; try{p.Add("Altıncı","Yeni okul");}catch(InvalidOperationException){rejected=true;}
            // A new instance rereads the file, showing that the rejected add wrote nothing.
            Check(rejected&&new StudentProfiles(root).Catalog.Students.Count==5,"Sixth student rejected persistently");
            bool blank=false; try{p.Edit(ayse.Id,"Ayşe","");}catch(InvalidOperationException){blank=true;} Check(blank,"School is required");
            // Select writes the choice to disk, and the new instance checks that it was saved.
            p.Select(ayse.Id); var reloaded=new StudentProfiles(root);
            Check(reloaded.Active.Name=="Ayşe Demir"&&reloaded.Active.School=="Cumhuriyet Ortaokulu","Student details and active choice persist");
            // The legacy notebook in the root must still have only its own question and must not
            // contain Ayşe's course.
            Check(new Store(root).Book.Questions.Single().Title=="Eski defter sorusu"&&!new Store(root).Book.Subjects.Contains("Özel ders"),"Student questions and courses isolated");
            using(var main=new MainForm(root,true))
            {
                main.Show(); Application.DoEvents();
                // The private store field is read through reflection to see which notebook the
                // form has loaded.
                var storeField=typeof(MainForm).GetField("store",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
                Check(((Store)storeField.GetValue(main)).Book.Questions.Single().Title=="Ayşe'nin sorusu","Open active student's notebook");
                // Prove the preview cache is student-specific: Ayşe's notebook has a blue image with the
                // same id, while the legacy notebook's file at that location is red.
                var getImage=typeof(MainForm).GetMethod("GetImage",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
                var ayseImageQ=((Store)storeField.GetValue(main)).Book.Questions[0];
                var ayseColor=((Bitmap)getImage.Invoke(main,new object[]{ayseImageQ})).GetPixel(10,10); Check(ayseColor.ToArgb()==Color.Blue.ToArgb(),"Student image cache");
                // Switching to the legacy student through the private LoadStudent reuses the same
                // form, so anything cached from Ayşe's notebook would show up in the next checks.
                typeof(MainForm).GetMethod("LoadStudent",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(main,new object[]{"legacy"}); Application.DoEvents();
                var legacyLoaded=(Store)storeField.GetValue(main); Check(legacyLoaded.Book.Settings.Mode==0&&legacyLoaded.Book.Questions.Single().Title=="Eski defter sorusu","Switch restores independent settings and questions");
                var cached=((Bitmap)getImage.Invoke(main,new object[]{legacyLoaded.Book.Questions[0]})).GetPixel(10,10); Check(cached.ToArgb()==Color.Red.ToArgb(),"Same image id cannot leak previous student's cached image");
                // After the switch, the header labels must show the legacy student's edited name
                // and school.
                Check(Children(main).OfType<Label>().Any(delegate(Label l){return l.Text.Contains("Ali Yılmaz")&&l.Text.Contains("Atatürk");}),"Active name and school visible");
                Shot(main,Path.Combine(path,"ogrenci-defteri.png"));
                // The second screenshot captures the layout at the smallest window size.
                main.Size=main.MinimumSize; Application.DoEvents();
                Shot(main,Path.Combine(path,"ogrenci-kucuk-pencere.png"));
                main.Close();
            }
            using(var dialog=new StudentsDialog(new StudentProfiles(root)))
            {
                // A new dialog over a reloaded catalog at five students must start with its add
                // button disabled.
                dialog.Show(); Application.DoEvents(); Check(!Children(dialog).OfType<Button>().Single(delegate(Button b){return b.Text=="+ Öğrenci ekle";}).Enabled,"Add disabled at five");
                Shot(dialog,Path.Combine(path,"ogrenciler.png")); dialog.Close();
            }
            // Filling both text boxes and clicking Save must move the trimmed values into
            // StudentName and School.
            using(var info=new StudentInfoDialog(null)) { info.Show(); Application.DoEvents(); var tb=Children(info).OfType<TextBox>().ToArray(); tb[0].Text="Deniz Kaya"; tb[1].Text="Fen Lisesi"; Shot(info,Path.Combine(path,"ogrenci-bilgileri.png")); Children(info).OfType<Button>().Single(delegate(Button b){return b.Text=="Kaydet";}).PerformClick(); Check(info.StudentName=="Deniz Kaya"&&info.School=="Fen Lisesi","Name and school editor"); }

            // This line is logged only after every Check has passed, since any failure throws
            // first.
            log.Add("PASS: Beş öğrenci sınırı, ad/okul doğrulama, eski defteri koruma, boş yeni defter, ayrı ders/soru/ayar/resim, kalıcı aktif öğrenci, önizleme önbelleği yalıtımı ve öğrenci arayüzleri");
        }
    }
}
