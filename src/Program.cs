/*
 * The entry point either serves a device link test, runs a self-test suite, or opens the main
 * window once per user behind a named mutex. The self-test builds sample questions and checks page
 * layout on A4 bounds, subject guessing, saving and reopening, and OCR on a rendered image. It
 * then drives the crop dialog and main form by clicking their buttons and writes PASS or FAIL
 * lines to a result file. OriginalLayout lets a question keep its photo as one image block, and
 * BlockPositionBoard lets blocks be dragged to percent-based positions on an 88-unit-wide scene.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace YanlisDefteri{
static class Program{
 [STAThread]
 static void Main(string[] args){
  // This branch needs exactly two arguments; the second goes to DeviceTests.Serve and the process
  // ends without any window.
  if(args.Length==2&&args[0]=="--link-test-server"){DeviceTests.Serve(args[1]);return;}
  // The flag may appear at any position, and Run receives every argument and uses the second as
  // its output folder; this returns before visual styles are enabled.
  if(args.Contains("--self-test")){SelfTest.Run(args);return;}
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  // Exceptions on the UI thread are shown in a message box, so they do not end the process.
  Application.ThreadException+=(s,e)=>MessageBox.Show("İşlem tamamlanamadı: "+e.Exception.Message,"NetDefteri");
  bool fresh;
  // The name includes the user name, so one instance runs per user; fresh is false when another
  // process already owns the mutex.
  using(var mutex=new Mutex(true,@"Local\YanlisDefteri-"+Environment.UserName,out fresh)){
  if(!fresh){MessageBox.Show("NetDefteri zaten açık.");return;}
  try{Application.Run(new MainForm(null,false));}
  catch(Exception ex){MessageBox.Show("Defter açılamadı. Verileriniz silinmedi.\n"+ex.Message,"NetDefteri");}
  }
 }
}
public static class SelfTest{
 /// <summary>
 /// The first failed condition throws, which stops Run and sends it to the catch that writes FAIL
 /// and sets exit code 1.
 /// </summary>
 static void Check(bool condition,string message){if(!condition)throw new Exception(message);}
 public static void Run(string[] args){
  string folder=args.Length>1?args[1]:Path.GetTempPath();Directory.CreateDirectory(folder);var results=new List<string>();
  try{
   // There are fifteen questions: ids 0–11 are Matematik, 12–14 are Türkçe, and all are 1000×600.
   var qs=Enumerable.Range(0,15).Select(i=>new Question{Id=i.ToString(),Subject=i<12?"Matematik":"Türkçe",Width=1000,Height=600,Title="Soru "+i,File=i+".png"}).ToList();
   foreach(int columns in new[]{1,2}){var pages=PageLayout.Build(qs,columns,12);Check(pages.Sum(p=>p.Items.Count)==15,"Soru kaybı");
    // Each placed rectangle must match its page's subject, stay within 274 at the bottom and
    // 198.01 at the right, and overlap no other item on that page.
    foreach(var p in pages)foreach(var item in p.Items){Check(item.Q.Subject==p.Subject,"Dersler karıştı");Check(item.Rect.Bottom<=274&&item.Rect.Right<=198.01,"A4 taşması");foreach(var other in p.Items.Where(x=>!ReferenceEquals(x,item)))Check(!item.Rect.IntersectsWith(other.Rect),"Sorular çakıştı");}}
   var gaps=new List<Question>{new Question{Width=1000,Height=1700,Subject="A"},new Question{Width=1000,Height=1700,Subject="A"},new Question{Width=1000,Height=500,Subject="A"}};
   // The two tall questions and one short one must share a single two-column page, a 100×10000
   // question must be marked Reduced, and an empty list must give zero pages.
   Check(PageLayout.Build(gaps,2,12).Count==1,"Boşluk doldurma başarısız");Check(PageLayout.Build(new[]{new Question{Width=100,Height=10000,Subject="A"}},2,12)[0].Items[0].Reduced,"Uzun soru küçültülmedi");Check(PageLayout.Build(new List<Question>(),2,12).Count==0,"Boş defter");
   results.Add("PASS: A4, sütunlar, taşma, çakışma, boşluk doldurma, ders ayrımı, uzun sorular");
   string[] subjects={"Matematik","Geometri","Türkçe","Biyoloji","Kimya","Diğer"};Check(Recognition.Guess("Hücre mitoz bölünme",subjects)=="Biyoloji","Biyoloji tahmini");Check(Recognition.Guess("Bu üçgen için açı",subjects)=="Geometri","Geometri tahmini");Check(Recognition.Guess("Belirsiz",subjects)=="Diğer","Belirsiz tahmin");results.Add("PASS: ders tahmini");
   // A fresh Guid folder keeps earlier runs out; saving twice and then loading through a second
   // Store must give back all 15 questions.
   string data=Path.Combine(folder,"test-data-"+Guid.NewGuid().ToString("N"));var store=new Store(data);store.Book.Questions=qs;store.Save();store.Save();var reopened=new Store(data);Check(reopened.Book.Questions.Count==15,"Kayıt yüklenemedi");
   results.Add("PASS: atomik XML kaydı ve tekrar açma");
   // A known biology question on white gives OCR a fixed input; the saved PNG is reused later by
   // the crop dialog and the demo questions.
   using(var image=new Bitmap(1200,750)){using(var g=Graphics.FromImage(image))using(var font=new Font("Arial",32)){g.Clear(Color.White);g.DrawString("1. Hücre bölünmesinde mitoz ile ilgili\naşağıdakilerden hangisi doğrudur?\n\nA) DNA eşlenir.\nB) Hücre sayısı azalır.\nC) Protein bulunmaz.\nD) Enzimler görev yapmaz.\nE) Kalıtım ortadan kalkar.",font,Brushes.Black,45,40);}
    string path=Path.Combine(folder,"ornek-soru.png");image.Save(path);
    // OCR must report an empty Error, at least five lines, and text that is guessed as Biyoloji.
    var ocr=Recognition.Read(image);Check(ocr.Error=="","OCR: "+ocr.Error);Check(ocr.Lines.Count>=5,"OCR satırları eksik");Check(Recognition.Guess(ocr.Text,subjects)=="Biyoloji","OCR üzerinden ders tahmini");
    results.Add("PASS: Windows yerel Türkçe OCR, "+ocr.Lines.Count+" satır, Biyoloji tahmini");
    var crop=Recognition.Suggest(image,ocr);Check(crop.Width>500&&crop.Height>200,"Kırpma alanı");
    using(var cropped=image.Clone(crop,System.Drawing.Imaging.PixelFormat.Format24bppRgb)){
    // Every sample question takes the cropped size, and the first two-column page is drawn onto
    // 794×1123 pixels by scaling 210×297 scene units; the same cropped bitmap serves every
    // question.
    foreach(var q in qs){q.Width=cropped.Width;q.Height=cropped.Height;}var preview=PageLayout.Build(qs,2,12);using(var a4=new Bitmap(794,1123)){using(var g=Graphics.FromImage(a4)){g.Clear(Color.White);g.ScaleTransform(794f/210,1123f/297);PageLayout.Draw(g,preview[0],0,preview.Count,q=>cropped,2);a4.Save(Path.Combine(folder,"a4-onizleme.png"));}}
    }
   }
    // Main skipped these calls on the self-test path, so they are made here before any form is
    // created.
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    // CropDialog offers PhotoEnhanceDialog modally when shown; the timer answers it as a user
    // would, with "Orijinalle devam et", so the run goes on unattended.
    using(var answer=new System.Windows.Forms.Timer{Interval=200})
    using(var cropDialog=new CropDialog(Path.Combine(folder,"ornek-soru.png"),subjects.ToList(),"Diğer")){
    answer.Tick+=(s,e)=>{foreach(var enhance in Application.OpenForms.OfType<PhotoEnhanceDialog>().ToList())Descendants(enhance).OfType<Button>().First(b=>b.Text=="Orijinalle devam et").PerformClick();};answer.Start();
    // The dialog is shown modelessly so this loop can pump messages and inspect its controls while
    // it works.
    cropDialog.Show();Application.DoEvents();var sw=Stopwatch.StartNew();
    var ok=Descendants(cropDialog).OfType<Button>().First(b=>b.Text=="Metni ve şekilleri düzenle");
    // The edit button being enabled signals that the image has been read; polling every 30 ms
    // gives up after 50 seconds.
    while(!ok.Enabled&&sw.ElapsedMilliseconds<50000){Application.DoEvents();Thread.Sleep(30);}
    Check(ok.Enabled,"Kırpma penceresi hazır değil");
    // Four turns of "90° döndür" bring the photo back upright; each turn reads it again.
    var turn=Descendants(cropDialog).OfType<Button>().First(b=>b.Text=="90° döndür");for(int i=0;i<4;i++){turn.PerformClick();sw.Restart();while(!ok.Enabled&&sw.ElapsedMilliseconds<50000){Application.DoEvents();Thread.Sleep(30);}}
    Check(ok.Enabled,"Döndürülen fotoğraf incelenmedi");Application.DoEvents();
    using(var full=new Bitmap(cropDialog.Width,cropDialog.Height)){cropDialog.DrawToBitmap(full,new Rectangle(0,0,cropDialog.Width,cropDialog.Height));
    // After a screenshot, clicking the edit button must leave a Result and the subject Biyoloji;
    // the test then disposes that Result.
    full.Save(Path.Combine(folder,"kirpma.png"));}ok.PerformClick();Check(cropDialog.Result!=null&&cropDialog.Subject=="Biyoloji","Kırpma / ekle akışı");cropDialog.Result.Dispose();
    }
    results.Add("PASS: kırpma penceresi, yerel inceleme ve düzenleyiciye geçiş");
    // The folder may hold questions from an earlier run, so they are cleared before the seven demo
    // questions are added.
    var uiStore=new Store(Path.Combine(folder,"ui-test-data"));uiStore.Book.Questions.Clear();
    using(var img=new Bitmap(Path.Combine(folder,"ornek-soru.png"))){
    using(var clean=img.Clone(Recognition.InkBounds(img),System.Drawing.Imaging.PixelFormat.Format24bppRgb)){
    // Each demo question stores a copy of the ink-trimmed image at the path the store gives for
    // it.
    for(int i=0;i<7;i++){var q=new Question{Id="demo"+i,Subject="Biyoloji",Title="Mitoz bölünme · "+(i+1),File="demo"+i+".png",Width=clean.Width,Height=clean.Height};clean.Save(uiStore.ImagePath(q),ImageFormat.Png);uiStore.Book.Questions.Add(q);}}}
    // The main form opens on the demo store, is drawn once to uygulama.png, and is closed.
    uiStore.Save();using(var form=new MainForm(uiStore.Root,false)){form.Show();Application.DoEvents();
    using(var full=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(full,new Rectangle(0,0,form.Width,form.Height));full.Save(Path.Combine(folder,"uygulama.png"));}form.Close();}
    results.Add("PASS: uygulama açılışı ve görüntü oluşturma");
    // Each further suite appends to results; an exception from any of them goes to the FAIL
    // branch.
    CleanQuestionTests.Run(folder,results);
    OnlineTests.Run(folder,results);
    ZoomTests.Run(folder,results);
    SubjectTests.Run(folder,results);
    DeviceTests.Run(folder,results);
    InkTests.Run(folder,results);
    PositionTests.Run(folder,results);
    EditingTests.Run(folder,results);
    PrintTests.Run(folder,results);
    StudentTests.Run(folder,results);
   File.WriteAllLines(Path.Combine(folder,"test-sonucu.txt"),results,Encoding.UTF8);}catch(Exception ex){results.Add("FAIL: "+ex);File.WriteAllLines(Path.Combine(folder,"test-sonucu.txt"),results,Encoding.UTF8);Environment.ExitCode=1;}
 }
 /// <summary>
 /// Yields controls depth-first, each parent before its children, so nested buttons can be found by
 /// text.
 /// </summary>
 static IEnumerable<Control> Descendants(Control parent){foreach(Control c in parent.Controls){yield return c;foreach(var child in Descendants(c))yield return child;}}
}
public static class OriginalLayout
{
 /// <summary>
 /// Any existing blocks are replaced by one image block that covers the whole source at 100
 /// percent.
 /// </summary>
 public static void Preserve(Question q,Image image)
 {
  q.Clean=true;
  q.Blocks=new List<ContentBlock>{new ContentBlock{Kind="image",X=0,Y=0,Width=image.Width,Height=image.Height,Percent=100}};
  q.RecognitionSource="Orijinal görünüm korunuyor";
  q.ReviewNotes="Soru, yazılar ve şekiller birlikte kaynak görüntü olarak korunur. Ayrı ayrı taşımak için Yerel OCR ile metin/şekil bloklarına dönüştürün.";
 }
 public static bool Choose(IWin32Window owner,Question q,Image image)
 {
  // Yes preserves the original layout, No returns true and leaves the question as it is, and
  // Cancel returns false so the caller drops it.
  var choice=MessageBox.Show(owner,"Sorunun orijinal yapısı korunsun mu?\n\nEvet: Yazı, şık ve resimlerin yerleri fotoğraftaki gibi korunur.\nHayır: Metin ve resimler ayrı, düzenlenebilir bloklara dönüştürülür.\nİptal: Bu soruyu ekleme.","Soru görünümü",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1);
  if(choice==DialogResult.Cancel)return false;
  if(choice==DialogResult.Yes)Preserve(q,image);
  return true;
 }
}
public class BlockPositionBoard:ZoomSurface
{
 /// <summary>
 /// Selected indexes Question.Blocks, with -1 meaning none; height is the scene height in the same
 /// units as the 88-wide page.
 /// </summary>
 public Question Question;public Image Source;public Action Changed;public int Selected=-1;private float height=150;private bool dragging;private PointF grab;
 protected override SizeF SceneSize=>new SizeF(88,height);
 /// <summary>
 /// The height stays fixed while dragging so the scale does not change under the pointer; otherwise
 /// it is the rendered height plus 15, and never under 150.
 /// </summary>
 public void RefreshBoard(){if(!dragging)height=Math.Max(150,CleanRender.Height(Question,88)+15);Invalidate();}
 protected override void OnPaint(PaintEventArgs e)
 {
  // s maps the 88 scene units onto the control's scene width, so every later drawing call uses
  // scene units.
  e.Graphics.Clear(Color.FromArgb(239,243,245));var b=SceneBounds;float s=b.Width/88;var state=e.Graphics.Save();e.Graphics.TranslateTransform(b.X,b.Y);e.Graphics.ScaleTransform(s,s);
  e.Graphics.FillRectangle(Brushes.White,0,0,88,height);CleanRender.Draw(e.Graphics,Question,Source,88);
  // Outlines every flowed block, and highlights the selected one thicker in the accent colour.
  foreach(var p in CleanRender.Flow(Question,88)){int index=Question.Blocks.IndexOf(p.Block);using(var pen=new Pen(index==Selected?UI.Accent:Color.LightGray,index==Selected?.7f:.25f)){e.Graphics.DrawRectangle(pen,p.Rect.X,p.Rect.Y,p.Rect.Width,p.Rect.Height);}}
  e.Graphics.Restore(state);
 }
 protected override void OnMouseDown(MouseEventArgs e)
 {
  // When flowed parts overlap, the last one that contains the point is taken.
  base.OnMouseDown(e);if(e.Button!=MouseButtons.Left)return;var p=ScenePoint(e.Location);var part=CleanRender.Flow(Question,88).LastOrDefault(x=>x.Rect.Contains(p));if(part==null)return;
  // The flowed rectangle is pinned as percentages of the 88 width, Top included; for example X=22
  // gives Left=25.
  Selected=Question.Blocks.IndexOf(part.Block);var b=part.Block;b.Positioned=true;b.Left=part.Rect.X/88*100;b.Top=part.Rect.Y/88*100;b.BoxWidth=part.Rect.Width/88*100;
  if(b.Kind=="image")b.Percent=100;
  // Keeping the grab offset stops the block's corner from jumping to the pointer.
  grab=new PointF(p.X-part.Rect.X,p.Y-part.Rect.Y);dragging=true;Capture=true;Changed?.Invoke();Invalidate();
 }
 protected override void OnMouseMove(MouseEventArgs e)
 {
  // Left is clamped so the box stays within the width, and Top to 0–400; for example, with
  // BoxWidth 40 a computed 70 becomes Left 60.
  base.OnMouseMove(e);if(!dragging||Selected<0)return;var p=ScenePoint(e.Location);var b=Question.Blocks[Selected];b.Left=Math.Max(0,Math.Min(100-b.BoxWidth,(p.X-grab.X)/88*100));b.Top=Math.Max(0,Math.Min(400,(p.Y-grab.Y)/88*100));Changed?.Invoke();Invalidate();
 }
 /// <summary>
 /// Releasing the button ends the drag and lets RefreshBoard recompute the height.
 /// </summary>
 protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);dragging=false;Capture=false;RefreshBoard();}
 /// <summary>
 /// If capture is lost without a mouse-up, the drag ends but the height is not refreshed here.
 /// </summary>
 protected override void OnMouseCaptureChanged(EventArgs e){base.OnMouseCaptureChanged(e);if(!Capture)dragging=false;}
}
}
