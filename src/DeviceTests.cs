/*
 * Checks the phone transfer path end to end. Run first tests DeviceWire in memory: sealing,
 * rejection of tampered packets and wrong codes, and the frame length limit. It then runs a
 * loopback DeviceServer over a one-question Fixture store, sends requests through Call, and
 * renders DeviceLinkDialog to a PNG. Serve keeps such a server running for another process until a
 * stop file appears.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace YanlisDefteri {
public static class DeviceTests{
 /// <summary>
 /// A failed check throws with its name, so Run stops before it reaches its PASS log lines.
 /// </summary>
 static void Check(bool ok,string text){if(!ok)throw new Exception(text);}
 /// <summary>
 /// Every call opens a new connection, sends one request and reads one reply, both sealed with
 /// server.Code; the 5 second receive timeout turns a silent server into a failure instead of a
 /// hang.
 /// </summary>
 static Dictionary<string,object> Call(DeviceServer server,WireRequest request){using(TcpClient c=new TcpClient()){c.Connect(IPAddress.Loopback,server.Port);c.ReceiveTimeout=5000;using(NetworkStream s=c.GetStream()){DeviceWire.Write(s,DeviceWire.Json().Serialize(request),server.Code);return DeviceWire.Json().Deserialize<Dictionary<string,object>>(DeviceWire.Read(s,server.Code));}}}
 /// <summary>
 /// Each of these must raise InvalidDataException: a bit flipped at offset 18 of a sealed packet, a
 /// freshly generated code, and a stream holding only "V7" plus a length of 33554432+1 written as
 /// eight hex digits.
 /// </summary>
 public static void Run(string root,List<string> log){string code=DeviceWire.NewCode();string text="Türkçe soru: Şekil A — 2² + 3 = ?";byte[] packet=DeviceWire.Seal(text,code);Check(DeviceWire.Open(packet,code)==text,"Crypto roundtrip");packet[18]^=1;bool bad=false;try{DeviceWire.Open(packet,code);}catch(InvalidDataException){bad=true;}Check(bad,"Tamper detection");bad=false;try{DeviceWire.Open(DeviceWire.Seal(text,code),DeviceWire.NewCode());}catch(InvalidDataException){bad=true;}Check(bad,"Wrong code");using(MemoryStream oversized=new MemoryStream(Encoding.ASCII.GetBytes("V7"+(33554432+1).ToString("X8")))){bad=false;try{DeviceWire.Read(oversized,code);}catch(InvalidDataException){bad=true;}Check(bad,"Frame limit");}log.Add("PASS: aktarım şifreleme, yanlış kod, bozuk imza ve paket boyutu sınırı");
 {Store store=Fixture(Path.Combine(root,"device-store-"+Guid.NewGuid().ToString("N")));using(DeviceServer server=new DeviceServer(store,IPAddress.Loopback,0)){
 // The server was created with port 0, so Call connects to the port the server reports.
 Dictionary<string,object> r=Call(server,new WireRequest{action="ping",rid=Guid.NewGuid().ToString()});Check((bool)r["ok"],"Ping");
 Dictionary<string,object> l=Call(server,new WireRequest{action="list",rid=Guid.NewGuid().ToString()});Check((bool)l["ok"],"List");
 // Two puts of the same question must leave one .json in TelefondanGelenler. Once that file is
 // renamed with .eklendi, a third put still succeeds but writes no new .json, so imports already
 // handled also count as duplicates.
 WireQuestion w=DeviceWire.Export(store.Book.Questions[0],store);Dictionary<string,object> p=Call(server,new WireRequest{action="put",rid=Guid.NewGuid().ToString(),question=w});Check((bool)p["ok"],"Put");Call(server,new WireRequest{action="put",rid=Guid.NewGuid().ToString(),question=w});Check(Directory.GetFiles(Path.Combine(store.Root,"TelefondanGelenler"),"*.json").Length==1,"Duplicate import");string arrived=Directory.GetFiles(Path.Combine(store.Root,"TelefondanGelenler"),"*.json")[0];File.Move(arrived,arrived+".eklendi");p=Call(server,new WireRequest{action="put",rid=Guid.NewGuid().ToString(),question=w});Check((bool)p["ok"] && Directory.GetFiles(Path.Combine(store.Root,"TelefondanGelenler"),"*.json").Length==0,"Processed duplicate");
 // w is changed in place. A path-like id must be refused, and so must an image block 999999 wide
 // on the 320 pixel fixture image.
 Dictionary<string,object> g=Call(server,new WireRequest{action="get",rid=Guid.NewGuid().ToString(),id=w.id});Check((bool)g["ok"],"Get");w.id="../../escape";p=Call(server,new WireRequest{action="put",rid=Guid.NewGuid().ToString(),question=w});Check(!(bool)p["ok"],"Unsafe id");w.id=Guid.NewGuid().ToString("N");w.blocks.Add(new WireBlock{kind="image",w=999999,h=500});p=Call(server,new WireRequest{action="put",rid=Guid.NewGuid().ToString(),question=w});Check(!(bool)p["ok"],"Unsafe crop");
 }
 // DoEvents lets the shown dialog lay out and paint before DrawToBitmap captures it.
 using(DeviceLinkDialog dialog=new DeviceLinkDialog(store)){dialog.Show();Application.DoEvents();using(Bitmap image=new Bitmap(dialog.Width,dialog.Height)){dialog.DrawToBitmap(image,new Rectangle(0,0,dialog.Width,dialog.Height));image.Save(Path.Combine(root,"telefon-baglantisi.png"),System.Drawing.Imaging.ImageFormat.Png);}dialog.Close();}log.Add("PASS: yerel TCP bağlantısı, listeleme, iki yönlü soru aktarımı, tekrar gönderim ve giriş doğrulama");
 }
 }
 /// <summary>
 /// Builds one question whose image block (5,5,50,50) matches the ellipse drawn on a white 320x240
 /// bitmap; the PNG is written to ImagePath before the book is saved.
 /// </summary>
 static Store Fixture(string root){Store s=new Store(root);s.Book.Questions.Clear();Question q=new Question{Id=Guid.NewGuid().ToString("N"),Title="Şekilli test sorusu",Subject="Matematik",Text="2 + 3 = ?\nA) 4\nB) 5",Width=320,Height=240,Clean=true};q.File=q.Id+".png";q.Blocks.Add(new ContentBlock{Kind="text",Text=q.Text});q.Blocks.Add(new ContentBlock{Kind="image",X=5,Y=5,Width=50,Height=50,Percent=65});using(Bitmap b=new Bitmap(320,240)){using(Graphics g=Graphics.FromImage(b)){g.Clear(Color.White);g.DrawEllipse(Pens.Black,5,5,50,50);}b.Save(s.ImagePath(q),System.Drawing.Imaging.ImageFormat.Png);}s.Book.Questions.Add(q);s.Save();return s;}
 /// <summary>
 /// ready.json gives the other process the port, code and question id. The server runs until a stop
 /// file appears under root or three minutes pass, checked every 200 ms.
 /// </summary>
 public static void Serve(string root){Directory.CreateDirectory(root);Store s=Fixture(Path.Combine(root,"store"));using(DeviceServer server=new DeviceServer(s,IPAddress.Loopback,0)){File.WriteAllText(Path.Combine(root,"ready.json"),DeviceWire.Json().Serialize(new{port=server.Port,code=server.Code,id=s.Book.Questions[0].Id}),Encoding.UTF8);DateTime until=DateTime.UtcNow.AddMinutes(3);while(!File.Exists(Path.Combine(root,"stop")) && DateTime.UtcNow<until)Thread.Sleep(200);}}
}
}
