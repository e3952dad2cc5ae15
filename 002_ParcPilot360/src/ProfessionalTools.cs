using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace ParcPilot360 {
 /// <summary>
 /// Full archives of a site, as RecoveryArchive restores them: site.json, documents/NAME for each
 /// stored document file, and manifest.json with the SHA-256 of every other entry.
 /// </summary>
 public static class ProfessionalTools {
  static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=100000000,RecursionLimit=100};
  static string Sha(byte[] data){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();}
  static byte[] Bytes(ZipArchiveEntry e){using(var ms=new MemoryStream()){using(var input=e.Open())input.CopyTo(ms);return ms.ToArray();}}
  /// <summary>
  /// An automatic archive carries the revision in its name, so the minute timer writes nothing new
  /// while the data are those of the last one. The archive is written under a temporary name first.
  /// </summary>
  public static string Backup(SiteService s,bool automatic){lock(s.Gate){
   string folder=Path.Combine(s.Root,"sauvegardes"),prefix=automatic?"site-auto-r"+s.Db.revision+"-":"site-";Directory.CreateDirectory(folder);
   if(automatic){string last=Directory.GetFiles(folder,prefix+"*.zip").OrderBy(f=>f).LastOrDefault();if(last!=null)return last;}
   string file=Path.Combine(folder,prefix+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+".zip"),temp=file+".tmp";var hashes=new Dictionary<string,string>();
   using(var zip=new ZipArchive(File.Create(temp),ZipArchiveMode.Create)){
    Action<string,byte[]> add=(name,data)=>{using(var output=zip.CreateEntry(name).Open())output.Write(data,0,data.Length);hashes[name]=Sha(data);};
    add("site.json",new UTF8Encoding(false).GetBytes(s.Json.Serialize(s.Db)));
    foreach(string name in s.Db.data.Attachments().Where(a=>!string.IsNullOrEmpty(a.path)).Select(a=>Path.GetFileName(a.path)).Distinct()){string path=s.Files.SafeDocument(name);if(File.Exists(path))add("documents/"+name,File.ReadAllBytes(path));}
    byte[] manifest=new UTF8Encoding(false).GetBytes(Json.Serialize(hashes));using(var output=zip.CreateEntry("manifest.json").Open())output.Write(manifest,0,manifest.Length);}
   File.Move(temp,file);return file;}}
  public static void Verify(string archive){
   using(var zip=ZipFile.OpenRead(archive)){
    var manifest=zip.GetEntry("manifest.json");var site=zip.GetEntry("site.json");if(manifest==null||site==null)throw new Exception("Archive incomplète : manifeste ou données du site absents.");
    var hashes=Json.Deserialize<Dictionary<string,string>>(Encoding.UTF8.GetString(Bytes(manifest)));string hash;
    foreach(var e in zip.Entries.Where(e=>e.FullName!="manifest.json"))if(!hashes.TryGetValue(e.FullName,out hash)||hash!=Sha(Bytes(e)))throw new Exception("Archive altérée : empreinte absente ou différente pour "+e.FullName+".");
    if(hashes.Count!=zip.Entries.Count-1)throw new Exception("Archive incomplète : un fichier du manifeste manque.");
    var db=Json.Deserialize<SiteDatabase>(Encoding.UTF8.GetString(Bytes(site)));if(db==null||db.data==null)throw new Exception("Données du site illisibles.");}}
 }
 /// <summary>
 /// Text of an imported document. No OCR engine ships with the product, so images and PDFs without
 /// a text layer are refused whatever ocr says, and the operator completes them from the original.
 /// </summary>
 public static class DocumentReader {
  public static Extraction Read(string path,bool ocr){
   string ext=Path.GetExtension(path).ToLowerInvariant(),text;int pages=1;string method;
   if(ext==".pdf"){var b=new StringBuilder();pages=0;bool found=false;using(var pdf=PdfDocument.Open(path))foreach(var page in pdf.GetPages()){pages++;string t=ContentOrderTextExtractor.GetText(page);found|=t.Trim()!="";b.Append("[Page "+page.Number+"]\n"+t+"\n");}
    if(!found)throw new Exception("PDF sans texte lisible (document scanné) : renseignez les informations depuis l’original.");text=b.ToString();method="Texte PDF";}
   else if(new[]{".txt",".csv",".md",".xml"}.Contains(ext)){text=File.ReadAllText(path,Encoding.UTF8);method="Fichier texte";}
   else if(ext==".docx"||ext==".xlsx"){using(var zip=ZipFile.OpenRead(path))text=ext==".docx"?Word(zip):Sheets(zip);method=ext==".docx"?"Document Word":"Classeur Excel";}
   else throw new Exception("Image : aucune lecture automatique (OCR) n’est disponible ; renseignez les informations depuis l’original.");
   return new Extraction{text=text,method=method,status=pages+" page(s) lue(s), à vérifier sur l’original",pages=pages};}
  static XDocument Part(ZipArchive zip,string name){var e=zip.GetEntry(name);if(e==null)return null;using(var input=e.Open())return XDocument.Load(input);}
  static IEnumerable<XElement> All(XContainer x,string name)=>x.Descendants().Where(e=>e.Name.LocalName==name);
  /// <summary>
  /// One line a paragraph.
  /// </summary>
  static string Word(ZipArchive zip){var doc=Part(zip,"word/document.xml");if(doc==null)throw new Exception("Document Word illisible.");return string.Join("\n",All(doc,"p").Select(p=>string.Concat(All(p,"t").Select(t=>t.Value))));}
  /// <summary>
  /// One line a row, its cells separated by ';' as the rows that Evidence.Suggest reads.
  /// </summary>
  static string Sheets(ZipArchive zip){
   var sharedPart=Part(zip,"xl/sharedStrings.xml");var shared=sharedPart==null?new List<string>():All(sharedPart,"si").Select(si=>string.Concat(All(si,"t").Select(t=>t.Value))).ToList();
   var rows=new List<string>();
   foreach(var e in zip.Entries.Where(e=>e.FullName.StartsWith("xl/worksheets/")&&e.FullName.EndsWith(".xml")).OrderBy(e=>e.FullName)){XDocument sheet;using(var input=e.Open())sheet=XDocument.Load(input);
    foreach(var row in All(sheet,"row"))rows.Add(string.Join(";",All(row,"c").Select(c=>{var v=All(c,"v").FirstOrDefault();string t=(string)c.Attribute("t");return t=="s"&&v!=null?shared[int.Parse(v.Value)]:t=="inlineStr"?string.Concat(All(c,"t").Select(x=>x.Value)):v==null?"":v.Value;})));}
   return string.Join("\n",rows);}
 }
}
