/*
 * Serves the site through an HttpListener: a background thread accepts requests and queues each to
 * the thread pool, where Answer routes it by path. The root path returns the interface file, and
 * the login and logout paths set or clear the pp360 cookie. Every other path first turns the
 * cookie's token into a user through the service, then writes the matching service result as JSON
 * or as a download. Exceptions become JSON error bodies with status 409, 403 or 400 by type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace ParcPilot360 {
 /// <summary>
 /// The site's web interface: GET / gives the interface file, /api/... answers in JSON through the
 /// service. local is true for the plain-HTTP loopback preview and demo; on the HTTPS site the
 /// session cookie is also Secure.
 /// </summary>
 public class SiteHttp {
  readonly SiteService service;readonly string page;readonly bool local;readonly HttpListener listener=new HttpListener();
  public SiteHttp(SiteService service,string prefix,string interfaceFile,bool local){this.service=service;page=interfaceFile;this.local=local;listener.Prefixes.Add(prefix);}
  /// <summary>
  /// Once Stop closes the listener, a pending GetContext throws and the catch ends the accept
  /// thread. Answering on pool threads lets a slow request run while others are still accepted.
  /// </summary>
  public void Start(){listener.Start();new Thread(()=>{while(listener.IsListening){HttpListenerContext c;try{c=listener.GetContext();}catch{return;}ThreadPool.QueueUserWorkItem(_=>Answer(c));}}){IsBackground=true}.Start();}
  public void Stop(){listener.Close();}
  void Answer(HttpListenerContext c){
   var q=c.Request;var r=c.Response;
   try{
    string path=q.Url.AbsolutePath,body=q.HasEntityBody?new StreamReader(q.InputStream,Encoding.UTF8).ReadToEnd():"";
    if(path=="/"){Send(r,200,"text/html; charset=utf-8",File.ReadAllBytes(page),null);return;}
    var cookie=q.Cookies["pp360"];string token=cookie==null?null:Uri.UnescapeDataString(cookie.Value);
    // The token is URL-escaped into the cookie, matching the unescape used when the cookie is
    // read. Secure is added only when local is false.
    if(path=="/api/login"){var d=Body(body);token=service.Login(Text(d,"login"),Text(d,"password"),q.RemoteEndPoint.Address.ToString());r.AppendHeader("Set-Cookie","pp360="+Uri.EscapeDataString(token)+"; Path=/; HttpOnly; SameSite=Strict"+(local?"":"; Secure"));Json(r,new{ok=true});return;}
    // Logout gets whatever the cookie held, which may be null, and the reply cookie with Max-Age=0
    // tells the browser to drop it.
    if(path=="/api/logout"){service.Logout(token);r.AppendHeader("Set-Cookie","pp360=; Path=/; Max-Age=0");Json(r,new{ok=true});return;}
    SiteUser u=service.Authenticate(token);
    if(path=="/api/state")Json(r,service.Snapshot(u));
    else if(path=="/api/action")Json(r,service.Action(u,service.Json.Deserialize<SiteRequest>(body)));
    else if(path=="/api/administration")Json(r,service.Administration(u));
    else if(path=="/api/road-preview"){var d=Body(body);Json(r,service.RoadPreview(u,Text(d,"asset"),service.Json.ConvertToType<RoadHistory>(d["history"])));}
    else if(path=="/api/archives")Json(r,service.View(u,true));
    else if(path=="/api/backup")Send(r,200,"application/zip",service.Backup(u),"ParcPilot360-sauvegarde-"+Dates.S(DateTime.Today)+".zip");
    else if(path=="/api/recovery-test")Json(r,RecoveryArchive.Test(service,u));
    else if(path=="/api/document"){
     // The original is only given to a user who may see the document, and only while its hash is the recorded one.
     DocumentRecord doc;lock(service.Gate)doc=service.Db.data.documents.FirstOrDefault(x=>x.id==q.QueryString["id"]);
     if(doc==null||!service.CanDocument(u,doc))throw new AccessDenied("Document hors de votre domaine.");
     // A null path from SafeDocument, a missing file or a changed hash all end as status 400
     // through the generic catch, not 404.
     string file=doc.file==null?null:service.Files.SafeDocument(doc.file.path);if(file==null||!File.Exists(file)||Evidence.Hash(file)!=doc.sha256)throw new Exception("Original absent ou modifié.");
     Send(r,200,"application/octet-stream",File.ReadAllBytes(file),doc.file.name);}
    else Error(r,404,"Adresse inconnue.");
   }
   catch(Conflict e){Error(r,409,e.Message);}catch(AccessDenied e){Error(r,403,e.Message);}catch(Exception e){Error(r,400,e.Message);}
  }
  /// <summary>
  /// A null deserialization result becomes an empty dictionary, so Text then reads every key as an
  /// empty string.
  /// </summary>
  Dictionary<string,object> Body(string body){return service.Json.Deserialize<Dictionary<string,object>>(body)??new Dictionary<string,object>();}
  static string Text(Dictionary<string,object> d,string key){object v;return d.TryGetValue(key,out v)?Convert.ToString(v):"";}
  void Json(HttpListenerResponse r,object value){Send(r,200,"application/json; charset=utf-8",Encoding.UTF8.GetBytes(service.Json.Serialize(value)),null);}
  /// <summary>
  /// A failure while sending the error itself, such as a closed connection, is swallowed so it does
  /// not escape the pool thread.
  /// </summary>
  void Error(HttpListenerResponse r,int status,string message){try{Send(r,status,"application/json; charset=utf-8",Encoding.UTF8.GetBytes(service.Json.Serialize(new{error=message})),null);}catch{}}
  static void Send(HttpListenerResponse r,int status,string type,byte[] data,string download){
   // The download name is percent-encoded in the filename* form, so accented names survive the
   // header.
   r.StatusCode=status;r.ContentType=type;r.AppendHeader("Cache-Control","no-store");if(download!=null)r.AppendHeader("Content-Disposition","attachment; filename*=UTF-8''"+Uri.EscapeDataString(download));
   r.ContentLength64=data.Length;r.OutputStream.Write(data,0,data.Length);r.OutputStream.Close();}
 }
}
