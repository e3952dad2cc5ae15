/*
 * Persists the State as parc.json inside a root folder, with a documents folder for stored files
 * and a sauvegardes folder for backups. The constructor loads the file or starts an empty state,
 * and it zips a backup first when the loaded version is below 4. Save records an audit entry,
 * writes to a temporary file and swaps it in, then copies the result to a dated file. Export zips
 * the JSON together with the referenced files. Import reads either a JSON file with embedded
 * base64 files or a ZIP, and validates everything in memory before backing up the current store
 * and writing anything to disk.
 */
using System; using System.Collections.Generic; using System.Linq; using System.IO; using System.IO.Compression; using System.Text; using System.Windows.Forms; using System.Web.Script.Serialization; using Microsoft.Web.WebView2.WinForms; using UglyToad.PdfPig; using ParcPilot360;
namespace ParcPilot360 {
  #region Stockage et sauvegardes
  public class Store {
    /// <summary>
    /// The large length limit lets whole states through, including embedded base64 file data and
    /// extracted document text.
    /// </summary>
    public string Root; public State Data; public JavaScriptSerializer Json = new JavaScriptSerializer{MaxJsonLength=200000000, RecursionLimit=100};
    public Store(string root) {
      // The three folders are created up front so that later copies and exports find them; the
      // call does nothing for folders that already exist.
      Root=root; Directory.CreateDirectory(root); Directory.CreateDirectory(Path.Combine(root,"documents")); Directory.CreateDirectory(Path.Combine(root,"sauvegardes"));
      string file=Path.Combine(root,"parc.json"); Data=File.Exists(file)?Parse(File.ReadAllText(file,Encoding.UTF8)):new State();
      // The backup is taken before any Save can rewrite the file as version 4, and it is named
      // with a yyyyMMdd-HHmmss timestamp.
      if(Data.version<4) { string backup=Path.Combine(root,"sauvegardes","avant-V4-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".zip"); Export(backup); }
    }
    public State Parse(string text) { var s=Json.Deserialize<State>(text); if(s==null||s.company==null||s.assets==null||s.rules==null||s.jobs==null||s.readings==null||s.suppliers==null||s.audit==null||s.documents==null||s.claims==null||s.version<1||s.version>5) throw new Exception("Sauvegarde non compatible."); ValidateReferences(s); return s; }
    public static void ValidateReferences(State s) {
      // Only asset, rule and job ids are checked for duplicates.
      if(s.assets.GroupBy(a=>a.id).Any(g=>g.Count()>1)||s.rules.GroupBy(a=>a.id).Any(g=>g.Count()>1)||s.jobs.GroupBy(a=>a.id).Any(g=>g.Count()>1)) throw new Exception("Identifiants dupliqués.");
      // Each rule, job and reading must name an existing asset; every item scans the whole asset
      // list.
      if(s.rules.Any(r=>!s.assets.Any(a=>a.id==r.asset))||s.jobs.Any(j=>!s.assets.Any(a=>a.id==j.asset))||s.readings.Any(r=>!s.assets.Any(a=>a.id==r.asset))) throw new Exception("Référence équipement invalide.");
      if(s.company.window<1||s.company.lead<0||s.company.annualBudget<0||s.company.recurrenceDays<1||s.company.recurrenceCount<2||s.company.rapidDays<0||s.company.priceAlert<0) throw new Exception("Paramètres invalides."); }
    /// <summary>
    /// The audit entry is added before serialization so that it is saved too. File.Replace keeps
    /// the previous file as parc.json.bak, and the very first save moves the file into place
    /// instead. The dated copy is overwritten by each later save on the same day.
    /// </summary>
    public void Save(string action) { Data.version=4; Data.audit.Add(new Audit{date=DateTime.Now.ToString("o"),action=action}); string file=Path.Combine(Root,"parc.json"), temp=file+".tmp"; File.WriteAllText(temp,Json.Serialize(Data),new UTF8Encoding(false)); if(File.Exists(file)) File.Replace(temp,file,file+".bak"); else File.Move(temp,file); string dated=Path.Combine(Root,"sauvegardes","parc-"+Dates.S(DateTime.Today)+".json"); File.Copy(file,dated,true); }
    /// <summary>
    /// The limit is 50 × 1024 × 1024 bytes. The copy gets a fresh id plus the original extension,
    /// so the returned name is relative to the documents folder.
    /// </summary>
    public string CopyDocument(string file) { FileInfo fi=new FileInfo(file); if(fi.Length>50*1024*1024) throw new Exception("Document limité à 50 Mo."); string name=Dates.Id()+Path.GetExtension(file); File.Copy(file,Path.Combine(Root,"documents",name)); return name; }
    /// <summary>
    /// GetFullPath collapses ".." segments, so a value such as "../parc.json" resolves outside the
    /// folder and is rejected. The trailing separator stops a sibling folder whose name starts with
    /// "documents" from passing, and the comparison ignores case.
    /// </summary>
    public string SafeDocument(string relative) { string p=Path.GetFullPath(Path.Combine(Root,"documents",relative)); string root=Path.GetFullPath(Path.Combine(Root,"documents"))+Path.DirectorySeparatorChar; if(!p.StartsWith(root,StringComparison.OrdinalIgnoreCase)) throw new Exception("Chemin document interdit."); return p; }
    /// <summary>
    /// The staging folder is removed in finally, even when zipping fails. Attachments whose file is
    /// missing are skipped. Files are stored by name only under documents/, which matches the
    /// lookup in Import. An existing target is deleted first because CreateFromDirectory will not
    /// overwrite it.
    /// </summary>
    public void Export(string file) { string temp=Path.Combine(Root,"sauvegardes",Dates.Id()); Directory.CreateDirectory(temp); try { File.WriteAllText(Path.Combine(temp,"parc.json"),Json.Serialize(Data),Encoding.UTF8); Directory.CreateDirectory(Path.Combine(temp,"documents")); foreach(Attachment d in Data.Attachments()) { if(!string.IsNullOrEmpty(d.path)) { string source=SafeDocument(d.path); if(File.Exists(source)) File.Copy(source,Path.Combine(temp,"documents",Path.GetFileName(d.path)),true); } } if(File.Exists(file)) File.Delete(file); ZipFile.CreateFromDirectory(temp,file); } finally { Directory.Delete(temp,true); } }
    /// <summary>
    /// Restored files are held in memory as pairs of new name and bytes, so a failure part way
    /// through leaves the current data and files untouched.
    /// </summary>
    public void Import(string file) { State next; List<Tuple<string,byte[]>> restoredDocuments=new List<Tuple<string,byte[]>>();
      if(Path.GetExtension(file).ToLowerInvariant()==".json") { next=Parse(File.ReadAllText(file,Encoding.UTF8)); foreach(Attachment d in next.Attachments()) {
          // data holds a data URL, and only the part after the first comma is decoded as base64.
          // Each file gets a new name, path points to it, and data is cleared so the saved JSON no
          // longer carries the bytes.
          if(!string.IsNullOrEmpty(d.data)) { int comma=d.data.IndexOf(','); if(comma<0) throw new Exception("Document V2 invalide."); byte[] data=Convert.FromBase64String(d.data.Substring(comma+1)); if(data.Length>50*1024*1024) throw new Exception("Document trop volumineux."); string name=Dates.Id()+Path.GetExtension(d.name); restoredDocuments.Add(Tuple.Create(name,data)); d.path=name; d.data=""; }
          else if(!string.IsNullOrEmpty(d.path)) throw new Exception("Pour restaurer les documents V3, utilisez la sauvegarde ZIP complète."); }
      } else { using(ZipArchive z=ZipFile.OpenRead(file)) { var entry=z.GetEntry("parc.json"); if(entry==null) throw new Exception("Sauvegarde ZIP invalide."); using(StreamReader reader=new StreamReader(entry.Open())) next=Parse(reader.ReadToEnd()); foreach(Attachment d in next.Attachments()) {
          // SafeDocument is called only to reject escaping paths. The entry is looked up with
          // either separator because ZIP tools differ, and Length is the uncompressed size.
          if(string.IsNullOrEmpty(d.path)) continue; SafeDocument(d.path); var doc=z.GetEntry("documents/"+Path.GetFileName(d.path))??z.GetEntry("documents\\"+Path.GetFileName(d.path)); if(doc==null||doc.Length>50*1024*1024) throw new Exception("Document absent ou trop volumineux : "+d.name); using(var ms=new MemoryStream()) { using(var stream=doc.Open()) stream.CopyTo(ms); string name=Dates.Id()+Path.GetExtension(d.name); restoredDocuments.Add(Tuple.Create(name,ms.ToArray())); d.path=name; } } } }
      // The current store is exported before it is replaced, but only when a saved file exists.
      if(File.Exists(Path.Combine(Root,"parc.json"))) Export(Path.Combine(Root,"sauvegardes","avant-restauration-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".zip"));
      foreach(Tuple<string,byte[]> document in restoredDocuments) File.WriteAllBytes(SafeDocument(document.Item1),document.Item2);
      // Save rewrites version as 4 and records the restore in the audit trail.
      Data=next; Save("Import / restauration complète"); }
  }
  #endregion
}
