/*
 * Self-test for the online recognition path that uses fake HTTP handlers, so no real key and no
 * live request is involved. Run blocks on ApiChecks, then opens the connection settings dialog on
 * an empty config root and saves a screenshot of it. ApiChecks first round-trips a test key
 * through OnlineConfig. It then drives OnlineRecognizer through FakeHandler instances that assert
 * on each outgoing request and return canned envelopes, errors, delays or canceled tasks. Finally
 * it calls the static Parse and ErrorMessage directly with broken or out-of-range input. Any
 * failed check throws, so a PASS line is logged only after every earlier check has held.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace YanlisDefteri {
public static class OnlineTests {
/// <summary>
/// Throws a plain Exception, so the first failing check aborts the whole run with the reason text.
/// </summary>
static void Check(bool v,string why){if(!v)throw new Exception(why);}
static object O(params object[] values){return OnlineRecognizer.Obj(values);}
/// <summary>
/// The length limit is raised to 32 MiB (33554432 = 32 × 1024 × 1024) so that large bodies are not
/// refused by the serializer.
/// </summary>
static string Serialize(object value){JavaScriptSerializer s=new JavaScriptSerializer();s.MaxJsonLength=33554432;return s.Serialize(value);}
static object TextBlock(){return O("kind","text","text","x² + 3x = 10 denkleminde x kaçtır?\nA) 2\nB) 3","x",0,"y",0,"width",0,"height",0,"width_percent",100);}
static object ImageBlock(int x){return O("kind","image","text","","x",x,"y",200,"width",500,"height",300,"width_percent",70);}
/// <summary>
/// The model's answer is serialized to a JSON string and nested as output[0].content[0].text, so
/// Parse must decode twice. The x, status and subject parameters let single cases produce
/// overflowing, incomplete or unknown-subject answers.
/// </summary>
static string Envelope(int x=100,string status="completed",string subject="Matematik"){
 string json=Serialize(O("title","Denklem sorusu","subject",subject,"review_notes",new[]{"Şekil sınırını kontrol edin."},"blocks",new object[]{TextBlock(),ImageBlock(x)}));
 return Serialize(O("status",status,"output",new object[]{O("type","message","content",new object[]{O("type","output_text","text",json)})}));
}
static HttpResponseMessage Response(int status,string body){return new HttpResponseMessage((HttpStatusCode)status){Content=new StringContent(body,Encoding.UTF8,"application/json")};}
/// <summary>
/// Passes only when the action throws InvalidOperationException. Other exception types propagate,
/// and returning normally fails the check.
/// </summary>
static void Reject(Action action,string reason){bool ok=false;try{action();}catch(InvalidOperationException){ok=true;}Check(ok,reason);}
/// <summary>
/// Calls counts each SendAsync, which lets cases detect retries or confirm that the request was
/// sent.
/// </summary>
sealed class FakeHandler:HttpMessageHandler{
 public Func<HttpRequestMessage,CancellationToken,Task<HttpResponseMessage>> Callback;
 public int Calls;
 protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token){Calls++;return Callback(request,token);}
}

public static void Run(string path,List<string> log){
 // GetAwaiter().GetResult() blocks the caller and rethrows the first exception unwrapped. Running
 // on the thread pool means awaited continuations do not need the blocked calling thread.
 Task.Run(()=>ApiChecks(path,log)).GetAwaiter().GetResult();
 using(OnlineConfigDialog d=new OnlineConfigDialog(new OnlineConfig{Root=Path.Combine(path,"ui-empty-connection")})){
  // DoEvents lets the newly shown form process pending messages before it is drawn to the bitmap.
  d.Show();Application.DoEvents();
  using(Bitmap bitmap=new Bitmap(d.Width,d.Height)){d.DrawToBitmap(bitmap,new Rectangle(0,0,bitmap.Width,bitmap.Height));bitmap.Save(Path.Combine(path,"baglanti-ayarlari.png"));}
  d.Close();
 }
 log.Add("PASS: Bağlantı ayarları penceresi; hiçbir gerçek API anahtarı veya canlı API isteği kullanılmadı");
}
static async Task ApiChecks(string path,List<string> log){
 // The key is saved and then reloaded from the same root, so the check below covers the full
 // write-and-read round trip.
 OnlineConfig cfg=new OnlineConfig();cfg.Root=Path.Combine(path,"encrypted-test");cfg.Enabled=true;cfg.SetKey("test-only-not-a-real-credential");cfg.Save();
 OnlineConfig loaded=OnlineConfig.Load(cfg.Root);Check(loaded.HasKey && loaded.GetKey()=="test-only-not-a-real-credential","DPAPI anahtar tekrar açma");
 // The raw settings file must not contain the key as readable text.
 Check(!File.ReadAllText(Path.Combine(cfg.Root,"baglanti.xml")).Contains("test-only-not-a-real-credential"),"Anahtar düz metin kaydedildi");

 string[] groups=new string[]{"Matematik","Geometri","Diğer"};
 // This is a blank white 1000×800 page. The Parse calls at the end pass the same 1000 and 800
 // dimensions.
 using(Bitmap bitmap=new Bitmap(1000,800)){
  using(Graphics g=Graphics.FromImage(bitmap))g.Clear(Color.White);
  FakeHandler handler=new FakeHandler();
  handler.Callback=async(request,token)=>{
   Check(request.RequestUri.AbsoluteUri=="https://api.openai.com/v1/responses" && request.Method==HttpMethod.Post,"Yanlış API uç noktası");
   Check(request.Headers.Authorization.Scheme=="Bearer" && request.Headers.Authorization.Parameter=="test-only-not-a-real-credential","Yetkilendirme başlığı");
   string body=await request.Content.ReadAsStringAsync();JavaScriptSerializer s=new JavaScriptSerializer();s.MaxJsonLength=33554432;
   Dictionary<string,object> values=(Dictionary<string,object>)s.DeserializeObject(body);
   // The request body must set store to false, carry a JSON schema and a PNG data-URL image, and
   // must not contain the key, which belongs only in the header.
   Check(!(bool)values["store"] && body.Contains("json_schema") && body.Contains("input_image") && body.Contains("data:image/png;base64,") && !body.Contains("test-only-not-a-real-credential"),"Görsel / şema / gizlilik isteği");
   return Response(200,Envelope());
  };
  using(OnlineRecognizer recognizer=new OnlineRecognizer(handler)){
   OnlineResult result=await recognizer.ReadAsync(bitmap,loaded,groups,CancellationToken.None);
   Check(result.Blocks.Count==2 && result.Blocks[0].Text.Contains("x²") && result.Subject=="Matematik","Yapılandırılmış soru metni");
   // Envelope sends the figure at x 100, y 200, 500×300. For this bitmap the result keeps x and
   // width but returns y 160 and height 240, which is 0.8 of the sent vertical values.
   ContentBlock image=result.Blocks[1];Check(image.X==100 && image.Y==160 && image.Width==500 && image.Height==240,"Şekil koordinat dönüşümü");
   // A single call confirms that a successful answer is not followed by an automatic retry.
   Check(handler.Calls==1,"Beklenmeyen otomatik tekrar");
  }

  // A config pointed at another address sends the request there instead of the default one.
  FakeHandler pointed=new FakeHandler();pointed.Callback=(request,token)=>{Check(request.RequestUri.AbsoluteUri=="http://127.0.0.1:8089/v1/responses","Ayarlı API uç noktası");return Task.FromResult(Response(200,Envelope()));};
  // Only this case passes local. Every later case passes loaded.
  OnlineConfig local=loaded.Copy();local.Endpoint="http://127.0.0.1:8089/v1/responses";
  using(OnlineRecognizer recognizer=new OnlineRecognizer(pointed)){await recognizer.ReadAsync(bitmap,local,groups,CancellationToken.None);Check(pointed.Calls==1,"Ayarlı API uç noktası çağrılmadı");}

  // The 401 body contains the test key string. The reported message must name the API key and must
  // not echo the body text.
  FakeHandler failure=new FakeHandler();failure.Callback=(request,token)=>Task.FromResult(Response(401,"secret-server-error-test-only-not-a-real-credential"));
  using(OnlineRecognizer recognizer=new OnlineRecognizer(failure)){
   bool reported=false;
   try{OnlineResult ignored=await recognizer.ReadAsync(bitmap,loaded,groups,CancellationToken.None);}
   catch(InvalidOperationException ex){reported=ex.Message.Contains("API anahtarı") && !ex.Message.Contains("test-only-not-a-real-credential");}
   Check(reported,"401 hata / sır filtreleme");
  }

  // The handler honors the token, so cancelling after 150 ms ends the 10-second wait. This must
  // surface as OperationCanceledException, not as InvalidOperationException.
  FakeHandler waits=new FakeHandler();waits.Callback=async(request,token)=>{await Task.Delay(10000,token);return Response(200,Envelope());};
  using(OnlineRecognizer recognizer=new OnlineRecognizer(waits)){
   using(CancellationTokenSource cancel=new CancellationTokenSource()){
    bool canceled=false;cancel.CancelAfter(150);
    try{OnlineResult ignored=await recognizer.ReadAsync(bitmap,loaded,groups,cancel.Token);}catch(OperationCanceledException){canceled=true;}
    Check(canceled && waits.Calls<=1,"İstek iptali");
   }
  }

  // The task is already canceled while the caller's token stays untouched. This must be reported
  // as a timeout, with "3 dakika" in the InvalidOperationException message.
  FakeHandler neverComplete=new FakeHandler();neverComplete.Callback=(request,token)=>{TaskCompletionSource<HttpResponseMessage> tcs=new TaskCompletionSource<HttpResponseMessage>();tcs.SetCanceled();return tcs.Task;};
  using(OnlineRecognizer recognizer=new OnlineRecognizer(neverComplete)){
   bool timeout=false;
   try{OnlineResult ignored=await recognizer.ReadAsync(bitmap,loaded,groups,CancellationToken.None);}
   catch(InvalidOperationException ex){timeout=ex.Message.Contains("3 dakika");}
   Check(timeout,"Zaman aşımı mesajı");
  }
 }

 // With x 900 and width 500 the figure reaches 1400, which is past the page width of 1000.
 Reject(()=>OnlineRecognizer.Parse(Envelope(900),1000,800,groups,loaded.Model),"Taşan şekil koordinatı reddedilmedi");
 Reject(()=>OnlineRecognizer.Parse(Envelope(100,"incomplete"),1000,800,groups,loaded.Model),"Yarım yanıt reddedilmedi");
 Reject(()=>OnlineRecognizer.Parse("not-json",1000,800,groups,loaded.Model),"Bozuk JSON reddedilmedi");
 // The only content item is a refusal, so there is no output_text to parse.
 Reject(()=>OnlineRecognizer.Parse(Serialize(O("status","completed","output",new object[]{O("type","message","content",new object[]{O("type","refusal","refusal","No")})})),1000,800,groups,loaded.Model),"Refusal işlenmedi");
 // "Bilinmeyen" is not among the groups, and the result must fall back to "Diğer".
 Check(OnlineRecognizer.Parse(Envelope(100,"completed","Bilinmeyen"),1000,800,groups,loaded.Model).Subject=="Diğer","Bilinmeyen ders grubu");
 // Status 429 with the insufficient_quota code must produce the balance message.
 Check(OnlineRecognizer.ErrorMessage(429,"{\"error\":{\"code\":\"insufficient_quota\"}}").Contains("bakiyesi"),"Kota hata sınıflaması");
 Check(OnlineRecognizer.ErrorMessage(404,"").Contains("model") && OnlineRecognizer.ErrorMessage(500,"").Contains("hizmeti"),"Model / servis hata sınıflaması");
 // Saving an empty key must leave HasKey false after a fresh load.
 loaded.SetKey("");loaded.Enabled=false;loaded.Save();Check(!OnlineConfig.Load(loaded.Root).HasKey,"Anahtar silme");
 log.Add("PASS: Mock HTTP: görsel istek, şema, metin/şekil dönüşümü, 401/404/429/500, iptal, zaman aşımı, bozuk/yarım yanıtlar, DPAPI kayıt ve silme");
 // Records that neither a real API connection nor recognition quality is exercised by this run.
 log.Add("NOT RUN: Gerçek OpenAI API bağlantısı ve görsel tanıma kalitesi; hesap/anahtar kurulumu tamamlanmadı.");
}
}
}
