// Stand-in for the Android phone app on the other end of "Telefon bağlantısı" and of
// --link-test-server. It frames its requests with the program's own DeviceWire, one request per
// connection, as the phone must:
//   phone ADDRESS PORT CODE ping | list | get ID | put IMAGE TITLE SUBJECT
// get writes the question's image to ID.png and prints its title and subject; put sends a photo
// question (a new id, the image as base64, clean=false, no blocks). Every other reply is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using YanlisDefteri;

static class Phone{
 static int Main(string[] args){
  if(args.Length<4){Console.Error.WriteLine("phone ADDRESS PORT CODE ping | list | get ID | put IMAGE TITLE SUBJECT");return 2;}
  var request=new WireRequest{action=args[3],rid=Guid.NewGuid().ToString("N")};
  if(request.action=="get")request.id=args[4];
  if(request.action=="put")request.question=new WireQuestion{id=Guid.NewGuid().ToString("N"),title=args[5],subject=args[6],text="",clean=false,image=Convert.ToBase64String(File.ReadAllBytes(args[4]))};
  string reply;
  // The program closes the connection without a reply when the frame does not match its code.
  try{using(var client=new TcpClient(args[0],int.Parse(args[1]))){client.ReceiveTimeout=20000;using(var stream=client.GetStream()){DeviceWire.Write(stream,DeviceWire.Json().Serialize(request),args[2]);reply=DeviceWire.Read(stream,args[2]);}}}
  catch(IOException e){Console.Error.WriteLine("Bağlantı reddedildi: "+e.Message);return 1;}
  var answer=DeviceWire.Json().Deserialize<Dictionary<string,object>>(reply);
  if(request.action=="get"&&(bool)answer["ok"]){var q=(Dictionary<string,object>)answer["question"];string file=request.id+".png";File.WriteAllBytes(file,Convert.FromBase64String((string)q["image"]));Console.WriteLine(q["title"]+"\n"+q["subject"]+"\n"+Path.GetFullPath(file));}
  else Console.WriteLine(reply);
  return (bool)answer["ok"]?0:1;
 }
}
