/*
 * Checks question sizing and area erasing. Run measures and lays out a question with a 320x240
 * black image and independent width, height and block percentages. It then checks that these
 * values survive a store reload, a copy and a wire transfer. Finally it drives PageEditor,
 * CleanEditor and QuestionSizeDialog through their buttons and private methods, saving screenshots
 * under path. Children finds controls at any depth, Call invokes private handlers by name, and
 * Shot renders a form to a file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
namespace YanlisDefteri {
public static class EditingTests{
 static void Check(bool b,string message){if(!b)throw new Exception(message);}
 static IEnumerable<Control> Children(Control p){foreach(Control c in p.Controls){yield return c;foreach(Control n in Children(c))yield return n;}}
 /// <summary>
 /// Only parameterless private instance methods can be called this way; a wrong name makes
 /// GetMethod return null and the Invoke then fails.
 /// </summary>
 static void Call(object obj,string name){obj.GetType().GetMethod(name,BindingFlags.Instance|BindingFlags.NonPublic).Invoke(obj,null);}
 static void Shot(Form f,string dest){using(Bitmap b=new Bitmap(f.Width,f.Height)){f.DrawToBitmap(b,new Rectangle(Point.Empty,b.Size));b.Save(dest);}}
 public static void Run(string path,List<string> log){
 // Every pixel check below relies on this bitmap starting fully black.
 using(Bitmap bitmap=new Bitmap(320,240)){using(Graphics g=Graphics.FromImage(bitmap))g.Clear(Color.Black);
 Question q=new Question{Id=Guid.NewGuid().ToString("N"),Subject="Geometri",Title="Boyut ve silgi testi",Width=320,Height=240};q.File=q.Id+".png";OriginalLayout.Preserve(q,bitmap);q.WidthPercent=50;q.HeightPercent=150;q.Blocks[0].HeightPercent=120;
 // 79.2 is 88 scaled by the 240/320 image ratio (66) and then by the block's 120 percent; the
 // question's own 50 and 150 percent must not enter it.
 float measured=CleanRender.Height(q,88);Check(Math.Abs(measured-79.2f)<.01f,"Independent shape height");
 // The placed width 44 is half of 88, from WidthPercent 50. The height is the measured 79.2 times
 // 1.5, from HeightPercent 150.
 List<Sheet> sheets=PageLayout.Build(new[]{q},2,10);Placement p=sheets[0].Items[0];Check(Math.Abs(p.Rect.Width-44)<.01f && Math.Abs(p.Rect.Height-measured*1.5f)<.01f,"Independent question dimensions");
 Store store=new Store(Path.Combine(path,"editing-data"));store.Book.Questions.Clear();store.Book.Questions.Add(q);bitmap.Save(store.ImagePath(q),System.Drawing.Imaging.ImageFormat.Png);store.Save();
 // A second Store on the same root reads the book back from disk, so the percentages must survive
 // the save.
 Question loaded=new Store(store.Root).Book.Questions.Single();Check(loaded.WidthPercent==50 && loaded.HeightPercent==150 && loaded.Blocks[0].HeightPercent==120,"Size XML roundtrip");
 Question copy=CleanContent.Copy(q);Check(copy.WidthPercent==50 && copy.HeightPercent==150,"Copy sizes");
 WireQuestion wire=DeviceWire.Json().Deserialize<WireQuestion>(DeviceWire.Json().Serialize(DeviceWire.Export(q,store)));using(Bitmap local=DeviceWire.Decode(wire)){Question restored=DeviceWire.ToQuestion(wire,local);Check(restored.WidthPercent==50 && restored.HeightPercent==150 && restored.Blocks[0].HeightPercent==120,"Wire size roundtrip");}
 // A NaN width percent must make Decode throw InvalidDataException instead of producing an image.
 wire.widthPercent=float.NaN;bool invalid=false;try{using(Bitmap b=DeviceWire.Decode(wire)){}}catch(InvalidDataException){invalid=true;}Check(invalid,"Reject non-finite dimensions");
 // The 25 copies alternate 200 and 30 percent width, with 200 percent height and a 2400 tall
 // block, so they wrap over several sheets. Each placement must stay inside its zone's left, right
 // and bottom edges within 0.01. It must also not intersect any other placement in the same zone.
 List<Question> wrapped=new List<Question>();for(int i=0;i<25;i++){Question w=CleanContent.Copy(q);w.WidthPercent=i % 2==0?200:30;w.HeightPercent=200;w.Blocks[0].Height=2400;w.Id=i.ToString();wrapped.Add(w);}foreach(Sheet s in PageLayout.Build(wrapped,2,10))foreach(Placement item in s.Items){RectangleF zoned=s.Zones[item.Zone];Check(item.Rect.Left>=zoned.Left-.01f && item.Rect.Right<=zoned.Right+.01f && item.Rect.Bottom<=zoned.Bottom+.01f,"Resized question fits A4");foreach(Placement other in s.Items.Where(b=>!ReferenceEquals(b,item)&&b.Zone==item.Zone))Check(!item.Rect.IntersectsWith(other.Rect),"No question overlap");}
 // With an automatic target page the zone list follows the page shown, also after Soruyu taşı jumps back: page 2 has its own rule.
 using(PageEditor pages=new PageEditor(new Notebook{Subjects=new List<string>{"Geometri"},Questions=wrapped,Settings=new PrintSettings{Rules=new List<PageRule>{new PageRule{Subject="Geometri",Page=2,Mode=2,Split=50}}}},"Geometri",1,x=>bitmap)){pages.Show();Application.DoEvents();Children(pages).OfType<Button>().Single(b=>b.Text=="Sonraki ›").PerformClick();ComboBox zones=Children(pages).OfType<ComboBox>().Single(c=>c.Items.Count>0&&c.Items[0].ToString()=="Otomatik bölge");Check(zones.Items[1].ToString()=="Üst tam genişlik","Zone names of the page shown");Children(pages).OfType<ListBox>().Single().SelectedIndex=0;Children(pages).OfType<Button>().Single(b=>b.Text=="Soruyu taşı").PerformClick();Check(zones.Items[1].ToString()=="Sol sütun","Zone names of the page placed on");pages.Close();}
 // The selection at 10,15 sized 30x25 covers pixel (20,20) but not (50,50). Erasing changes only
 // the editor's picture, so the passed bitmap stays black, and closing without Accept leaves it
 // black.
 using(CleanEditor ed=new CleanEditor(q,bitmap,store.Book.Subjects,null,null)){ed.Show();Application.DoEvents();CropView crop=Children(ed).OfType<CropView>().Single();crop.Selection=new Rectangle(10,15,30,25);Call(ed,"EraseArea");Color erased=crop.Picture.GetPixel(20,20);Check(erased.ToArgb()==Color.White.ToArgb() && crop.Picture.GetPixel(50,50).ToArgb()==Color.Black.ToArgb(),"Erase only chosen rectangle");Color before=bitmap.GetPixel(20,20);Check(before.ToArgb()==Color.Black.ToArgb(),"Original unchanged before save");Call(ed,"UndoErase");Color restored=crop.Picture.GetPixel(20,20);Check(restored.ToArgb()==Color.Black.ToArgb(),"Erase undo");Call(ed,"EraseArea");Shot(ed,Path.Combine(path,"alan-silgi-duzenleyici.png"));ed.Size=ed.MinimumSize;Application.DoEvents();Shot(ed,Path.Combine(path,"alan-silgi-kucuk-pencere.png"));ed.Close();}Color stillBlack=bitmap.GetPixel(20,20);Check(stillBlack.ToArgb()==Color.Black.ToArgb(),"Cancel preserves original pixels");
 // Accept writes the erased pixels into the caller's bitmap and sets ImageChanged, so pixel
 // (20,20) of bitmap is white from here on.
 using(CleanEditor ed=new CleanEditor(q,bitmap,store.Book.Subjects,null,null)){ed.Show();Application.DoEvents();Children(ed).OfType<CropView>().Single().Selection=new Rectangle(10,15,30,25);Call(ed,"EraseArea");Call(ed,"Accept");Check(ed.ImageChanged && bitmap.GetPixel(20,20).ToArgb()==Color.White.ToArgb(),"Accepted pixels returned to save caller");}
 // The first two NumericUpDown controls found are taken as width and height; closing without
 // Uygula must keep 50 and 150.
 using(QuestionSizeDialog sized=new QuestionSizeDialog(q)){sized.Show();Application.DoEvents();NumericUpDown[] values=Children(sized).OfType<NumericUpDown>().ToArray();values[0].Value=75;values[1].Value=80;Shot(sized,Path.Combine(path,"soru-boyutu.png"));sized.Close();Check(q.WidthPercent==50 && q.HeightPercent==150,"Cancel preserves dimensions");}
 using(QuestionSizeDialog sized=new QuestionSizeDialog(q)){sized.Show();Application.DoEvents();NumericUpDown[] values=Children(sized).OfType<NumericUpDown>().ToArray();values[0].Value=75;values[1].Value=80;Children(sized).OfType<Button>().Single(b=>b.Text=="Uygula").PerformClick();Check(q.WidthPercent==75 && q.HeightPercent==80,"Apply dimension controls");}
 // store.Book holds this same q object, so the page already sees the 75 and 80 percent just
 // applied.
 using(PageEditor pages=new PageEditor(store.Book,q.Subject,1,x=>bitmap)){pages.Show();Application.DoEvents();Shot(pages,Path.Combine(path,"boyutlu-a4-duzeni.png"));Check(Children(pages).OfType<Button>().Any(b=>b.Text=="Soru boyutu" && b.Visible),"A4 sizing button visible");pages.Close();}
 }
 log.Add("PASS: Alan silme, piksel sınırı, geri alma, iptal/kaydet yalıtımı, bağımsız şekil/soru boyutu, XML/aktarım, hatalı boyut reddi, A4 sınırları, gösterilen sayfanın bölgeleri ve boyut kontrolleri");
 }
}
}
