/*
 * Restores a site backup archive into a new folder and checks the result. Every archive entry name
 * is screened before anything is written. Files are then extracted into the new folder, and each
 * restored document's hash is compared with its stored sha256. Test works while holding the
 * service gate: it makes a backup, restores it under the live root, and compares both databases
 * structurally with Equivalent. VerifyLive runs Test as the first enabled admin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ParcPilot360;
namespace ParcPilot360 {
public static class RecoveryArchive {
  public static SiteService RestoreToNewFolder(string archive, string destination){
    ProfessionalTools.Verify(archive);
    // Any existing file or folder at the destination is refused, so a restore never writes into
    // existing data.
    string full=Path.GetFullPath(destination); if(Directory.Exists(full)||File.Exists(full))throw new Exception("Choisissez un nouveau dossier vide : aucun site existant ne sera remplacé.");
    using(FileStream sourceStream=File.OpenRead(archive))using(var zip=new System.IO.Compression.ZipArchive(sourceStream,System.IO.Compression.ZipArchiveMode.Read)){
      // This first pass checks every entry before any directory is created, so a bad archive
      // leaves nothing behind. A document must sit directly under documents/: "documents/a.pdf"
      // passes because its file name equals Substring(10), but "documents/x/a.pdf" fails.
      foreach(var e in zip.Entries){bool known=e.FullName=="site.json"||e.FullName=="manifest.json"||(e.FullName.StartsWith("documents/",StringComparison.Ordinal)&&Path.GetFileName(e.FullName)==e.FullName.Substring(10)&&!string.IsNullOrWhiteSpace(Path.GetFileName(e.FullName)));if(!known||e.FullName.Contains("\\")||e.FullName.Contains(".."))throw new Exception("Archive contenant un chemin non autorisé.");}
      Directory.CreateDirectory(full);Directory.CreateDirectory(Path.Combine(full,"documents"));
      // manifest.json is only screened and is never extracted. FileMode.CreateNew makes a repeated
      // entry name throw instead of overwriting the earlier file.
      foreach(var e in zip.Entries){ if(e.FullName=="manifest.json")continue;string target=Path.Combine(full,e.FullName.Replace('/',Path.DirectorySeparatorChar));if(!Path.GetFullPath(target).StartsWith(full+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Chemin de restauration incorrect.");using(var src=e.Open())using(var dst=new FileStream(target,FileMode.CreateNew))src.CopyTo(dst);} }
    var restored=new SiteService(full);
    // SiteService loads the extracted site.json, and each listed document is then rehashed from
    // disk.
    foreach(var d in restored.Db.data.documents)if(Evidence.Hash(restored.Files.SafeDocument(d.file.path))!=d.sha256)throw new Exception("Document restauré incohérent.");
    return restored;
  }
  /// <summary>
  /// Compares deserialized JSON trees. Dictionaries match by key set and values in any order,
  /// arrays match element by element in order, and two nulls are equal.
  /// </summary>
  public static bool Equivalent(object a,object b) {
    if(a==null||b==null)return a==b;
    var da=a as Dictionary<string, object>;var db=b as Dictionary<string, object>;
    if(da!=null||db!=null)return da!=null&&db!=null&&da.Count==db.Count&&da.All(p=>db.ContainsKey(p.Key)&&Equivalent(p.Value,db[p.Key]));
    var aa=a as object[];var bb=b as object[];
    if(aa!=null||bb!=null)return aa!=null&&bb!=null&&aa.Length==bb.Length&&aa.Select((v,i)=>Equivalent(v,bb[i])).All(x=>x);
    if(a is byte||a is short||a is int||a is long||a is float||a is double||a is decimal){
      if(!(b is byte||b is short||b is int||b is long||b is float||b is double||b is decimal))return false;
      if(a.GetType()==b.GetType())return a.Equals(b);
      // Numbers of different runtime types are compared as decimals, so int 3 equals long 3 and
      // double 3.0.
      return Convert.ToDecimal(a,System.Globalization.CultureInfo.InvariantCulture)==Convert.ToDecimal(b,System.Globalization.CultureInfo.InvariantCulture);
    }
    return a.Equals(b);
  }
  public static object Test(SiteService service,SiteUser actor){
    service.Admin(actor);lock(service.Gate){
      string archive=ProfessionalTools.Backup(service,false);
      // The timestamp plus eight id characters gives each check its own new folder, which
      // RestoreToNewFolder requires.
      string target=Path.Combine(service.Root,"reprises-verification",DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Dates.Id().Substring(0,8));
      var restored=RestoreToNewFolder(archive,target);
      string expected=service.Json.Serialize(service.Db),actual=restored.Json.Serialize(restored.Db);
      // Both texts are parsed by the same service's Json, so only the data differs, not the
      // parser.
      if(!Equivalent(service.Json.DeserializeObject(expected),service.Json.DeserializeObject(actual))){
        // Mismatch dumps are written only for roots whose folder name has the demo prefix.
        if(Path.GetFileName(service.Root).StartsWith("ParcPilot360-Demo-",StringComparison.Ordinal)){File.WriteAllText(Path.Combine(service.Root,"reprise-verification-attendue.json"),expected);File.WriteAllText(Path.Combine(service.Root,"reprise-verification-relue.json"),actual);}
        throw new Exception("Les données restaurées diffèrent de la sauvegarde. Aucune donnée du site n’a été remplacée.");
      }
      string files=DateTime.Now.ToString("yyyy-MM-dd HH:mm")+" : site et documents restaurés puis relus dans une copie isolée.";File.WriteAllText(Path.Combine(service.Root,"reprise-verifiee.txt"),files);
      return new{ok=true,message=files,restoredAssets=restored.Db.data.assets.Count,restoredRules=restored.Db.data.rules.Count,restoredDocuments=restored.Db.data.documents.Count};
    }
  }
  public static int VerifyLive(string root){
    var service=new SiteService(root);
    // First throws if no user is both enabled and admin.
    var admin=service.Db.users.First(u=>u.enabled&&u.admin);
    var result=Test(service,admin);
    Console.WriteLine("OK : sauvegarde réelle restaurée et relue dans une copie isolée ; site courant conservé.");
    return 0;
  }
}
}
