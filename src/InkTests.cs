using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
namespace YanlisDefteri {
public static class InkTests{
 static void Check(bool b,string message){if(!b)throw new Exception(message);}
 static IEnumerable<Control> Children(Control p){foreach(Control c in p.Controls){yield return c;foreach(Control n in Children(c))yield return n;}}
 static void Press(Control c,string text){Children(c).OfType<Button>().Single(b=>b.Text==text).PerformClick();}
 /// <summary>
 /// Black print on the left half and red pen on the right half of the same row band.
 /// </summary>
 static Bitmap Page(){Bitmap b=new Bitmap(200,100);using(Graphics g=Graphics.FromImage(b)){g.Clear(Color.White);g.FillRectangle(Brushes.Black,0,40,100,20);g.FillRectangle(Brushes.Red,100,40,100,20);}return b;}
 public static void Run(string path,List<string> log){
 Check(InkEraser.Colored(200,60,60) && InkEraser.Colored(40,60,200) && !InkEraser.Colored(90,90,90) && !InkEraser.Colored(0,0,0) && !InkEraser.Colored(60,20,20),"Coloured ink rule");
 using(Bitmap page=Page()){
  InkEraser.Stroke(page,new PointF(20,50),new PointF(180,50),24,true);
  Check(page.GetPixel(150,50).ToArgb()==Color.White.ToArgb() && page.GetPixel(50,50).ToArgb()==Color.Black.ToArgb() && page.GetPixel(50,10).ToArgb()==Color.White.ToArgb(),"Colour-only stroke keeps black print and changes nothing outside its box");
  // The brush ends in a half disc around the end point: 11 px to the right of 180 is inside,
  // 13 px is past the 12 px radius, and so is a point 10 px to the side and 10 px down.
  Check(page.GetPixel(191,50).ToArgb()==Color.White.ToArgb() && page.GetPixel(193,50).ToArgb()==Color.Red.ToArgb() && page.GetPixel(190,59).ToArgb()==Color.Red.ToArgb(),"Round brush edge");
  InkEraser.Stroke(page,new PointF(50,50),new PointF(50,50),10,false);Check(page.GetPixel(50,50).ToArgb()==Color.White.ToArgb() && page.GetPixel(50,57).ToArgb()==Color.Black.ToArgb(),"Full brush erases print");
 }
 // Photo enhancement copies the protected red half back and leaves the white top rows white.
 using(Bitmap page=Page())using(Bitmap enhanced=PhotoEnhanceCore.ApplyProtected(page,true,false,new[]{new Rectangle(100,40,100,20)}))
  Check(enhanced.GetPixel(150,50).ToArgb()==Color.Red.ToArgb() && enhanced.GetPixel(50,10).ToArgb()==Color.White.ToArgb(),"Protected area is copied back only where it was");
 using(Bitmap source=Page()){
  using(InkEraserDialog dialog=new InkEraserDialog(source)){dialog.Show();Application.DoEvents();EraserSurface surface=Children(dialog).OfType<EraserSurface>().Single();
   InkEraser.Stroke(surface.Picture,new PointF(150,50),new PointF(150,50),20,true);Press(dialog,"Vazgeç");
   Check(dialog.Result==null && source.GetPixel(150,50).ToArgb()==Color.Red.ToArgb(),"Cancel leaves no result");}
  using(InkEraserDialog dialog=new InkEraserDialog(source)){dialog.Show();Application.DoEvents();EraserSurface surface=Children(dialog).OfType<EraserSurface>().Single();
   // A press through the surface's own mouse handler runs BeforeStroke, so undo can restore it.
   // The centre of the view is (100,50) of the picture; the widest brush reaches 150.
   Children(dialog).OfType<NumericUpDown>().Single().Value=120;MethodInfo down=typeof(EraserSurface).GetMethod("OnMouseDown",BindingFlags.Instance|BindingFlags.NonPublic);Point centre=new Point(surface.Width/2,surface.Height/2);down.Invoke(surface,new object[]{new MouseEventArgs(MouseButtons.Left,1,centre.X,centre.Y,0)});
   Check(surface.Picture.GetPixel(150,50).ToArgb()==Color.White.ToArgb(),"Mouse stroke erases");Press(dialog,"Son izi geri al");Check(surface.Picture.GetPixel(150,50).ToArgb()==Color.Red.ToArgb(),"Undo last stroke");
   InkEraser.Stroke(surface.Picture,new PointF(150,50),new PointF(150,50),20,true);Press(dialog,"Uygula");
   Check(dialog.DialogResult==DialogResult.OK && dialog.Result!=null && dialog.Result.GetPixel(150,50).ToArgb()==Color.White.ToArgb() && source.GetPixel(150,50).ToArgb()==Color.Red.ToArgb(),"Apply returns a separate erased bitmap");
   dialog.Result.Dispose();}
 }
 log.Add("PASS: Kalem silgisi: renkli mürekkep kuralı, siyah baskının korunması, fotoğraf iyileştirmede korunan alan, yuvarlak fırça ucu, geri alma ve uygula/vazgeç yalıtımı");
 }
}
}
