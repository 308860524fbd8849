/*
 * Lets a phone and this computer exchange questions over a local TCP connection, with each request
 * and reply sent as one encrypted, authenticated JSON frame. DeviceServer accepts one connection
 * at a time on a background thread, reads one sealed request with DeviceWire.Read, dispatches it
 * in Handle and writes one sealed reply. Both directions are keyed by the pairing code the server
 * generates, so a phone must hold the same code. Uploaded questions are validated by Decode and
 * stored as JSON files in an inbox folder rather than added to the book. DeviceLinkDialog starts
 * or replaces servers and shows their status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;

namespace YanlisDefteri {
/// <summary>
/// JavaScriptSerializer maps these public field names directly to JSON keys, so renaming one
/// changes the wire format; the initial values apply whenever the sender omits a field.
/// </summary>
public class WireBlock{public string kind;public string text;public int x,y,w,h;public bool positioned;public float left,top;public float percent=75;public float boxWidth=100;public float heightPercent=100;}
public class WireQuestion{public string id,subject,title,text,image;public bool clean;public float widthPercent=100;public float heightPercent=100;public List<WireBlock> blocks=new List<WireBlock>();}public class WireRequest{public string action,rid;public string id;public WireQuestion question;}
/// <summary>
/// MaxFrame caps both the encrypted frame body and the JSON length the serializer accepts.
/// </summary>
public static class DeviceWire{public const int MaxFrame=24*1024*1024;public static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=MaxFrame,RecursionLimit=30};}
public static byte[] Hash(byte[] b){using(var s=SHA256.Create())return s.ComputeHash(b);}
/// <summary>
/// Prefixing a purpose gives distinct 32-byte keys for AES and HMAC from one code; a 32-byte key
/// makes Aes use AES-256.
/// </summary>
public static byte[] Key(string code,string purpose){return Hash(Encoding.UTF8.GetBytes(purpose+":"+code));}
/// <summary>
/// Sixteen random bytes become 32 lowercase hex characters, since BitConverter's dashes are
/// removed.
/// </summary>
public static string NewCode(){var b=new byte[16];using(var r=RandomNumberGenerator.Create())r.GetBytes(b);return BitConverter.ToString(b).Replace("-","").ToLowerInvariant();}
/// <summary>
/// The sealed layout is a 16-byte IV, then the CBC ciphertext, then a 32-byte HMAC over the IV and
/// ciphertext; a new IV is generated on every call.
/// </summary>
public static byte[] Seal(string json,string code){using(var a=Aes.Create()){a.Key=Key(code,"enc");a.GenerateIV();var clear=Encoding.UTF8.GetBytes(json);var enc=a.CreateEncryptor().TransformFinalBlock(clear,0,clear.Length);var body=a.IV.Concat(enc).ToArray();using(var mac=new HMACSHA256(Key(code,"mac"))) return body.Concat(mac.ComputeHash(body)).ToArray();}}
/// <summary>
/// The minimum of 64 is a 16-byte IV plus one 16-byte padded block plus a 32-byte MAC. All 32 MAC
/// bytes are compared without an early exit, and decryption runs only after the MAC matches. The
/// strict UTF8Encoding throws on invalid byte sequences.
/// </summary>
public static string Open(byte[] body,string code){if(body.Length<64||body.Length>MaxFrame)throw new InvalidDataException("Paket boyutu geçersiz.");int n=body.Length-32;byte[] check;using(var mac=new HMACSHA256(Key(code,"mac")))check=mac.ComputeHash(body,0,n);int d=0;for(int i=0;i<32;i++)d|=check[i]^body[n+i];if(d!=0)throw new InvalidDataException("Eşleştirme kodu uyuşmuyor.");using(var a=Aes.Create()){a.Key=Key(code,"enc");a.IV=body.Take(16).ToArray();return new UTF8Encoding(false,true).GetString(a.CreateDecryptor().TransformFinalBlock(body,16,n-16));}}
/// <summary>
/// Stream.Read may return fewer bytes than requested, so it loops; a zero return means the peer
/// closed before the count was reached.
/// </summary>
public static byte[] Exact(Stream stream,int count){var b=new byte[count];int got=0;while(got<count){int r=stream.Read(b,got,count-got);if(r==0)throw new EndOfStreamException();got+=r;}return b;}
/// <summary>
/// The 8-byte header is a 4-byte ASCII tag followed by a big-endian Int32 body length, which is
/// bounds-checked before Exact allocates that many bytes.
/// </summary>
public static string Read(Stream stream,string code){var head=Exact(stream,8);if(Encoding.ASCII.GetString(head,0,4)!="YD04")throw new InvalidDataException();int n=IPAddress.NetworkToHostOrder(BitConverter.ToInt32(head,4));if(n<64||n>MaxFrame)throw new InvalidDataException();return Open(Exact(stream,n),code);}
/// <summary>
/// The size check comes after sealing because the IV, padding and MAC add up to 64 bytes to the
/// JSON's UTF-8 length.
/// </summary>
public static void Write(Stream stream,string json,string code){var data=Seal(json,code);if(data.Length>MaxFrame)throw new InvalidDataException("Aktarım çok büyük.");var head=Encoding.ASCII.GetBytes("YD04").Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data.Length))).ToArray();stream.Write(head,0,head.Length);stream.Write(data,0,data.Length);stream.Flush();}
/// <summary>
/// The whole image file is read into base64; a missing file throws, which Handle's caller turns
/// into a generic error reply.
/// </summary>
public static WireQuestion Export(Question q,Store store){return new WireQuestion{id=q.Id,subject=q.Subject,title=q.Title,text=q.Text,clean=q.Clean,widthPercent=q.WidthPercent,heightPercent=q.HeightPercent,image=Convert.ToBase64String(File.ReadAllBytes(store.ImagePath(q))),blocks=q.Blocks.Select(b=>new WireBlock{kind=b.Kind,text=b.Text,x=b.X,y=b.Y,w=b.Width,h=b.Height,percent=b.Percent,positioned=b.Positioned,left=b.Left,top=b.Top,boxWidth=b.BoxWidth,heightPercent=b.HeightPercent}).ToList()};}
/// <summary>
/// All limits are checked before anything is trusted: a parseable GUID id, bounded title, subject,
/// text and block count, and a subject that differs from the reserved name under Turkish
/// case-insensitive comparison. The image must decode and stay within 24 megapixels. Each image
/// block's crop rectangle must fit inside it, using long sums to avoid int overflow. A copied
/// Bitmap is returned so it does not depend on the disposed stream.
/// </summary>
public static Bitmap Decode(WireQuestion q){Guid g;if(q==null||!Guid.TryParse(q.id,out g)||q.title==null||q.title.Length>200||string.IsNullOrWhiteSpace(q.subject)||q.subject.Length>50||q.subject.Any(char.IsControl)||StringComparer.Create(new System.Globalization.CultureInfo("tr-TR"),true).Equals(q.subject.Trim(),"Tüm dersler")||(q.text??"").Length>100000||q.image==null||q.image.Length>16*1024*1024||q.blocks==null||q.blocks.Count>200)throw new InvalidDataException("Soru verisi geçersiz.");if(!Sizing.Valid(q.widthPercent)||!Sizing.Valid(q.heightPercent)||q.blocks.Any(b=>b!=null&&!Sizing.Valid(b.heightPercent)))throw new InvalidDataException("Boyut yüzdesi geçersiz.");var raw=Convert.FromBase64String(q.image);using(var ms=new MemoryStream(raw))using(var img=Image.FromStream(ms,true,true)){if(img.Width<1||img.Height<1||(long)img.Width*img.Height>24000000)throw new InvalidDataException("Fotoğraf en fazla 24 megapiksel olabilir.");foreach(var b in q.blocks){if(b!=null&&b.positioned&&(float.IsNaN(b.left)||float.IsNaN(b.top)||float.IsNaN(b.boxWidth)||float.IsInfinity(b.left)||float.IsInfinity(b.top)||float.IsInfinity(b.boxWidth)||b.boxWidth<10||b.boxWidth>100||b.left<0||b.left+b.boxWidth>100.01f||b.top<0||b.top>400))throw new InvalidDataException("Blok konumu geçersiz.");if(b==null||(b.kind!="text"&&b.kind!="image")||(b.text??"").Length>100000||float.IsNaN(b.percent)||float.IsInfinity(b.percent)||b.percent<10||b.percent>100)throw new InvalidDataException("Soru bloğu geçersiz.");if(b.kind=="image"&&(b.x<0||b.y<0||b.w<=0||b.h<=0||(long)b.x+b.w>img.Width||(long)b.y+b.h>img.Height))throw new InvalidDataException("Şekil alanı geçersiz.");}return new Bitmap(img);}}
/// <summary>
/// A new Id is always generated instead of reusing w.id, and the image file name derives from it,
/// so importing the same packet twice yields two separate questions.
/// </summary>
public static Question ToQuestion(WireQuestion w,Bitmap image){var q=new Question{Id=Guid.NewGuid().ToString("N"),Subject=w.subject,Title=w.title,Text=w.text??"",Clean=w.clean,WidthPercent=w.widthPercent,HeightPercent=w.heightPercent,Width=image.Width,Height=image.Height,RecognitionSource="Android aktarımı"};q.File=q.Id+".png";q.Blocks=w.blocks.Select(b=>new ContentBlock{Kind=b.kind,Text=b.text??"",X=b.x,Y=b.y,Width=b.w,Height=b.h,Percent=b.percent,Positioned=b.positioned,Left=b.left,Top=b.top,BoxWidth=b.boxWidth,HeightPercent=b.heightPercent}).ToList();return q;}
}

public sealed class DeviceServer:IDisposable{
 /// <summary>
 /// seen holds every request id accepted by this instance; active lets Dispose close a connection
 /// that is blocked in a read.
 /// </summary>
 TcpListener listener;Thread thread;volatile bool running;TcpClient active;readonly Store store;readonly string inbox;readonly HashSet<string> seen=new HashSet<string>();public string Code{get;private set;}public int Port{get;private set;}public string Status="Bağlantı bekleniyor.";
 /// <summary>
 /// Port is read back from the bound endpoint so it is correct even when the system picks the port.
 /// The listener starts before the thread, so Loop can accept immediately.
 /// </summary>
 public DeviceServer(Store data,IPAddress address,int port=47283){store=data;inbox=Path.Combine(store.Root,"TelefondanGelenler");Directory.CreateDirectory(inbox);Code=DeviceWire.NewCode();listener=new TcpListener(address,port);listener.Start(4);Port=((IPEndPoint)listener.LocalEndpoint).Port;running=true;thread=new Thread(Loop){IsBackground=true};thread.Start();}
 /// <summary>
 /// Each connection carries exactly one request and one reply. A request id that is missing, longer
 /// than 80 characters or already seen is rejected before Handle runs, and after 10000 ids the
 /// server refuses further requests until restarted. Errors thrown in Handle still get a sealed
 /// reply, exposing the message only for InvalidDataException. Failures outside it only update
 /// Status, and only while running, so shutdown exceptions stay silent.
 /// </summary>
 void Loop(){while(running){try{using(var c=listener.AcceptTcpClient()){active=c;c.ReceiveTimeout=12000;c.SendTimeout=20000;using(var s=c.GetStream()){var r=DeviceWire.Json().Deserialize<WireRequest>(DeviceWire.Read(s,Code));if(r==null||string.IsNullOrEmpty(r.rid)||r.rid.Length>80||seen.Contains(r.rid))throw new InvalidDataException();if(seen.Count>10000)throw new InvalidDataException("Oturumu yeniden açın.");seen.Add(r.rid);object resp;try{resp=Handle(r);}catch(Exception ex){resp=new{ok=false,rid=r.rid,error=ex is InvalidDataException?ex.Message:"İşlem tamamlanamadı. Windows'ta dosya erişimini kontrol edin."};}DeviceWire.Write(s,DeviceWire.Json().Serialize(resp),Code); }}}catch(Exception){if(running)Status="Bağlantı kesildi veya eşleştirme doğrulanamadı.";}finally{active=null;}}}
 object Handle(WireRequest r){Status="Telefon bağlı · "+DateTime.Now.ToString("HH:mm:ss");
 if(r.action=="ping")return new{ok=true,rid=r.rid,name="NetDefteri Windows 4"};
 if(r.action=="list")return new{ok=true,rid=r.rid,items=store.Book.Questions.Select(q=>new{id=q.Id,title=q.Title,subject=q.Subject}).ToArray()};
 if(r.action=="get"){var q=store.Book.Questions.FirstOrDefault(x=>x.Id==r.id);if(q==null)throw new InvalidDataException("Soru bulunamadı.");return new{ok=true,rid=r.rid,question=DeviceWire.Export(q,store)};}
 // Decode is called just to validate, and its bitmap is disposed at once. The file name combines
 // the question id with 20 hex characters of a hash of the re-serialized question, so an identical
 // resend maps to the same file. An existing ".eklendi" marker means it was already accepted.
 // Writing to a .tmp file and then moving it keeps a partial JSON file from appearing under the
 // final name.
 if(r.action=="put"){using(DeviceWire.Decode(r.question)){}string canonical=DeviceWire.Json().Serialize(r.question);string packetHash=BitConverter.ToString(DeviceWire.Hash(Encoding.UTF8.GetBytes(canonical))).Replace("-","").Substring(0,20);string marker=Guid.Parse(r.question.id).ToString("N")+"-"+packetHash+".json";string p=Path.Combine(inbox,marker);if(File.Exists(p+".eklendi"))return new{ok=true,rid=r.rid,message="Bu soru daha önce Windows defterine eklendi. Yeni kopya oluşturulmadı."};if(!File.Exists(p)){string tmp=p+".tmp";File.WriteAllText(tmp,DeviceWire.Json().Serialize(r.question),Encoding.UTF8);File.Move(tmp,p);}Status="Fotoğraf alındı. Gelen sorularda onay bekliyor.";return new{ok=true,rid=r.rid,message="Windows gelen kutusuna alındı. Bilgisayarda Gelen sorular düğmesiyle deftere ekleyin."};}
 throw new InvalidDataException("Bilinmeyen işlem.");
 }
 /// <summary>
 /// Clearing running first keeps Loop from reporting the exceptions that Stop and Close cause in
 /// the blocked accept or read; Join waits at most 1.5 seconds.
 /// </summary>
 public void Dispose(){running=false;listener.Stop();try{if(active!=null)active.Close();}catch{}if(thread!=null)thread.Join(1500);}
}
public sealed class DeviceLinkDialog:Form{
 DeviceServer server;Label status;System.Windows.Forms.Timer timer;
 /// <summary>
 /// Only IPv4 addresses of active, non-loopback interfaces are offered, excluding 169.254
 /// link-local ones. Starting again disposes the previous server, giving a new code. Status is
 /// written on the server thread, so the one-second timer copies it into the label on the UI
 /// thread. Closing the form stops the timer and disposes the server.
 /// </summary>
 public DeviceLinkDialog(Store store){Text="Telefon bağlantısı · aynı Wi-Fi / erişim noktası";Width=690;Height=440;StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10);var p=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(18),AutoScroll=true};Controls.Add(p);p.Controls.Add(new Label{Text="Telefon ve bilgisayarı aynı Wi-Fi ağına bağlayın. Android uygulamasında Bağlan ekranına aşağıdaki bilgileri girin. Bu pencere açıkken aktarım yapılabilir.",Width=625,Height=58});var addresses=NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up&&n.NetworkInterfaceType!=NetworkInterfaceType.Loopback).SelectMany(n=>n.GetIPProperties().UnicastAddresses).Select(a=>a.Address).Where(a=>a.AddressFamily==AddressFamily.InterNetwork&&!a.ToString().StartsWith("169.254.")).Distinct().ToArray();var ip=new ComboBox{Width=400,DropDownStyle=ComboBoxStyle.DropDownList};ip.Items.AddRange(addresses.Cast<object>().ToArray());if(ip.Items.Count>0)ip.SelectedIndex=0;p.Controls.Add(ip);var code=new TextBox{Width=625,ReadOnly=true};p.Controls.Add(code);status=new Label{Width=625,Height=58,Text="Ağ adresini seçip bağlantıyı başlatın."};p.Controls.Add(status);var start=UI.Button("Bağlantıyı başlat / yeni kod",(s,e)=>{try{if(server!=null)server.Dispose();server=null;if(ip.SelectedItem==null)throw new Exception("Wi-Fi bağlantısı bulunamadı.");server=new DeviceServer(store,(IPAddress)ip.SelectedItem,47283);code.Text=ip.SelectedItem+":"+server.Port+" / "+server.Code;status.Text="Android: adres "+ip.SelectedItem+", port "+server.Port+". Kod her açılışta değişir.";}catch(Exception ex){status.Text=ex.Message;}});p.Controls.Add(start);p.Controls.Add(UI.Button("Bilgileri kopyala",(s,e)=>{if(code.Text.Length>0)Clipboard.SetText(code.Text);}));p.Controls.Add(new Label{Text="Windows Güvenlik Duvarı sorarsa yalnızca özel ağ erişimine izin verin. Sorular şifreli aktarılır. API anahtarınız paylaşılmaz. Bağlantı için internet gerekmez. Gelen sorular onayınızla deftere eklenir.",Width=625,Height=65});timer=new System.Windows.Forms.Timer{Interval=1000};timer.Tick+=(s,e)=>{if(server!=null)status.Text=server.Status;};timer.Start();FormClosed+=(s,e)=>{timer.Dispose();if(server!=null)server.Dispose();};}
}
}
