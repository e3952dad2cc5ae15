/*
 * Runs a single-site equipment service: it loads and saves the whole database as one JSON file,
 * handles accounts and sessions, and decides which assets, documents and figures each user may see
 * or change. Every public entry point takes the shared Gate lock, so reads and writes are
 * serialised. Action is the one write path: it checks the session stamp and the client's revision,
 * applies a single named operation, and then appends an audit entry, builds the reply snapshot and
 * writes the file. If any step fails, it restores the in-memory copy from a JSON backup taken at
 * the start.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using Microsoft.Win32;
using System.Drawing;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web.Script.Serialization;
namespace ParcPilot360
{
 /// <summary>
 /// Db holds the whole loaded database. Files is given Db.data again after every load, write or
 /// rollback, so both always point at the same data. The serializer limits are raised so that large
 /// databases and deeply nested records still round-trip.
 /// </summary>
 public class SiteService{ public SiteDatabase Db; public Store Files; public string Root;public readonly object Gate=new object();public JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=100000000,RecursionLimit=100};
 /// <summary>
 /// Both maps live only in memory: sessions are keyed by token, and attempts are keyed by client IP
 /// and list the times of recent failed logins. A restart therefore ends every session and clears
 /// every throttle.
 /// </summary>
 Dictionary<string,Session> sessions=new Dictionary<string,Session>();Dictionary<string,List<DateTime>> attempts=new Dictionary<string,List<DateTime>>();
 /// <summary>
 /// Loads site.json if it exists, and otherwise starts from an empty database. The custom types are
 /// then merged into the catalogue families.
 /// </summary>
 public SiteService(string root){Root=root;Files=new Store(root);string f=System.IO.Path.Combine(root,"site.json");Db=System.IO.File.Exists(f)?Json.Deserialize<SiteDatabase>(System.IO.File.ReadAllText(f,Encoding.UTF8)):new SiteDatabase();Files.Data=Db.data;ConfigureFamilies();}
 /// <summary>
 /// Builds one enabled-by-default profile for each catalogue type. Road vehicles get an extra "km"
 /// field, handling equipment gets "park" and "hours", and all other families get only the five
 /// common fields.
 /// </summary>
 public static List<TypeProfile> Defaults(){return Catalog.Families.SelectMany(f=>f.Value.Select(t=>new TypeProfile{name=t,family=f.Key,fields=f.Key=="Véhicules routiers"?new List<string>{"model","serial","location","responsible","notes","km"}:f.Key=="Engins et manutention"?new List<string>{"model","serial","park","location","responsible","notes","hours"}:new List<string>{"model","serial","location","responsible","notes"}})).ToList();}
 /// <summary>
 /// Adds each stored type name to its family's list in the catalogue, removing duplicates. Types
 /// whose family is not in the catalogue are skipped.
 /// </summary>
 public void ConfigureFamilies(){foreach(var t in Db.types){if(!Catalog.Families.ContainsKey(t.family))continue;Catalog.Families[t.family]=Catalog.Families[t.family].Concat(new[]{t.name}).Distinct().ToArray();}}
 /// <summary>
 /// Makes a deep copy through a JSON round-trip, so only what the serializer writes survives in the
 /// copy.
 /// </summary>
 public T Clone<T>(T value){return Json.Deserialize<T>(Json.Serialize(value));}
 /// <summary>
 /// Returns 32 bytes from a cryptographic random generator, Base64-encoded. It is used for salts,
 /// password stamps and session tokens.
 /// </summary>
 public static string Random(){byte[]b=new byte[32];using(var r=RandomNumberGenerator.Create())r.GetBytes(b);return Convert.ToBase64String(b);}
 /// <summary>
 /// Rejects null passwords and lengths outside 12–256. It then derives a 32-byte PBKDF2-SHA256 hash
 /// (210000 iterations) with a fresh salt, and replaces the stamp, which ends every session issued
 /// under the old stamp.
 /// </summary>
 public static void Password(SiteUser u,string password){if(password==null||password.Length<12||password.Length>256)throw new Exception("Choisissez un mot de passe de 12 à 256 caractères.");u.salt=Random();using(var d=new Rfc2898DeriveBytes(password,Convert.FromBase64String(u.salt),210000,HashAlgorithmName.SHA256))u.hash=Convert.ToBase64String(d.GetBytes(32));u.stamp=Random();}
 /// <summary>
 /// Compares every byte up to the shorter length, ORing the XOR differences together with the XOR
 /// of the two lengths. The result is zero only for identical byte strings, and the loop never
 /// exits early. For example, "abc" against "abd" gives d = 'c'^'d' = 7, so the result is false.
 /// </summary>
 static bool Equal(string a,string b){var x=Encoding.UTF8.GetBytes(a??"");var y=Encoding.UTF8.GetBytes(b??"");int d=x.Length^y.Length;for(int i=0;i<Math.Min(x.Length,y.Length);i++)d|=x[i]^y[i];return d==0;}
 /// <summary>
 /// Removes every account and session and writes the file straight away, leaving the site with no
 /// users.
 /// </summary>
 public void BeginAccountReset(){lock(Gate){Db.users.Clear();sessions.Clear();Persist("Suppression des comptes pour recréer un administrateur","Responsable local du site");}}
 /// <summary>
 /// Replaces the user list with one enabled administrator and clears sessions. It does not write to
 /// disk; when called from Action, the final record-and-write step stores it.
 /// </summary>
 public SiteUser ResetAccounts(string name,string login,string password){lock(Gate){if(string.IsNullOrWhiteSpace(name)||string.IsNullOrWhiteSpace(login))throw new Exception("Renseignez le nom et l’identifiant du nouvel administrateur.");var u=new SiteUser{name=name.Trim(),login=login.Trim(),admin=true,enabled=true};Password(u,password);Db.users=new List<SiteUser>{u};sessions.Clear();return u;}}
 /// <summary>
 /// The caller must already hold Gate. Action takes the lock, and because the lock is re-entrant,
 /// nested calls work.
 /// </summary>
 public void ResetPassword(SiteUser actor,string id,string password){Admin(actor);var u=Db.users.FirstOrDefault(x=>x.id==id);if(u==null)throw new Exception("Utilisateur introuvable.");Password(u,password);}
 /// <summary>
 /// Returns a new session token, or throws AccessDenied for throttling or bad credentials.
 /// </summary>
 public string Login(string login,string password,string ip){lock(Gate){
 // Drops failures older than 15 minutes and refuses once 10 remain, even if the password is
 // correct. For example, ten failures between 10:00 and 10:05 block this IP until the earliest one
 // falls out of the window, just after 10:15.
 string key=ip;List<DateTime>tries;if(!attempts.TryGetValue(key,out tries))attempts[key]=tries=new List<DateTime>();tries.RemoveAll(t=>t<DateTime.UtcNow.AddMinutes(-15));if(tries.Count>=10)throw new AccessDenied("Trop de tentatives. Réessayez dans 15 minutes.");
 // Logins are matched case-insensitively among enabled users only. When no user matches, the key
 // derivation still runs with a fixed salt, so a failed lookup costs the same work as a wrong
 // password.
 var u=Db.users.FirstOrDefault(x=>x.enabled&&x.login.Equals(login??"",StringComparison.OrdinalIgnoreCase));string salt=u==null?Convert.ToBase64String(new byte[32]):u.salt;string computed;using(var d=new Rfc2898DeriveBytes(password??"",Convert.FromBase64String(salt),210000,HashAlgorithmName.SHA256))computed=Convert.ToBase64String(d.GetBytes(32));
 // Only a failure records a timestamp. A success clears this IP's list entirely.
 if(u==null||!Equal(computed,u.hash)){tries.Add(DateTime.UtcNow);throw new AccessDenied("Identifiant ou mot de passe incorrect.");}tries.Clear();
 // Expired sessions are removed only here, when someone logs in.
 foreach(var k in sessions.Where(x=>x.Value.expires<DateTime.UtcNow).Select(x=>x.Key).ToList())sessions.Remove(k);
 // The session keeps the user's current stamp and lasts 8 hours, with no sliding renewal.
 string token=Random();sessions[token]=new Session{user=u.id,stamp=u.stamp,expires=DateTime.UtcNow.AddHours(8)};return token;}}
 /// <summary>
 /// Valid only if the token exists, has not expired, and its user is still enabled with the same
 /// stamp. A password change or any account edit replaces the stamp and so ends the session.
 /// </summary>
 public SiteUser Authenticate(string token){lock(Gate){Session s;if(token==null||!sessions.TryGetValue(token,out s)||s.expires<DateTime.UtcNow)throw new AccessDenied("Connectez-vous pour continuer.");var u=Db.users.FirstOrDefault(x=>x.id==s.user&&x.enabled&&x.stamp==s.stamp);if(u==null)throw new AccessDenied("Compte désactivé ou session expirée.");return u;}}
 public void Logout(string token){lock(Gate){if(token!=null)sessions.Remove(token);}}
 /// <summary>
 /// Even administrators need the asset's category to be an enabled type. Other users also need the
 /// asset's family to be among their domains.
 /// </summary>
 public bool Can(SiteUser u,Asset a){return a!=null&&Db.types.Any(t=>t.enabled&&t.name==a.category)&&(u.admin||u.domains.Contains(Catalog.Family(a)));}
 /// <summary>
 /// Administrators bypass Can here, so they can reach assets whose type is disabled. Other users
 /// get the same denial whether the id is missing or outside their domain.
 /// </summary>
 public Asset RequireAsset(SiteUser u,string id){var a=Db.data.assets.FirstOrDefault(x=>x.id==id);if(a==null||(!u.admin&&!Can(u,a)))throw new AccessDenied("Ce matériel ne fait pas partie de votre domaine actif.");return a;}
 /// <summary>
 /// Gathers every non-empty asset id that the document refers to: its own asset, its lines, its
 /// anomalies and its candidates. A non-administrator must pass Can for all of them. A document
 /// with no asset reference at all is refused, and so is an id with no matching asset, because Can
 /// receives null.
 /// </summary>
 public bool CanDocument(SiteUser u,DocumentRecord d){if(u.admin)return true;var ids=new[]{d.asset}.Concat(d.lines.Select(l=>l.asset)).Concat(d.anomalies.Select(l=>l.asset)).Concat(d.candidates).Where(id=>id!="").Distinct().ToList();return ids.Count>0&&ids.All(id=>Can(u,Db.data.assets.FirstOrDefault(a=>a.id==id)));}
 public void Admin(SiteUser u){if(!u.admin)throw new AccessDenied("Cette opération est réservée à l’administrateur du site.");}
 /// <summary>
 /// Increments the revision that clients must echo back to Action, and appends an audit entry
 /// stamped in ISO-8601 UTC with the actor's name in front.
 /// </summary>
 public void BeginRecord(string action,string actor){Db.revision++;Db.data.version=5;Db.data.audit.Add(new Audit{date=DateTime.UtcNow.ToString("o"),action=actor+" : "+action});}
 public void Persist(string action,string actor){BeginRecord(action,actor);WriteRecord();}
 public void WriteRecord(){
 // Writes to a .tmp file first (UTF-8 without BOM), then swaps it in with File.Replace, which
 // keeps the previous file as .bak. On the first save it moves the file into place instead. After
 // that it re-links Files and re-merges the type families.
 string f=System.IO.Path.Combine(Root,"site.json");string t=f+".tmp";System.IO.File.WriteAllText(t,Json.Serialize(Db),new UTF8Encoding(false));if(System.IO.File.Exists(f))System.IO.File.Replace(t,f,f+".bak");else System.IO.File.Move(t,f);Files.Data=Db.data;ConfigureFamilies();
 }
 /// <summary>
 /// Allowed only while no account exists. At least one enabled type is required, and the site name
 /// also becomes the company name.
 /// </summary>
 public void Initialize(string site,string login,string name,string password,List<TypeProfile> types){lock(Gate){if(Db.users.Count>0)throw new Exception("Le site est déjà configuré.");if(string.IsNullOrWhiteSpace(site)||string.IsNullOrWhiteSpace(name)||string.IsNullOrWhiteSpace(login)||!types.Any(t=>t.enabled))throw new Exception("Renseignez le site, le compte et au moins un type de matériel.");var u=new SiteUser{login=login.Trim(),name=name.Trim(),admin=true};Password(u,password);Db.site=site.Trim();Db.data.company.name=site.Trim();Db.types=types;Db.users.Add(u);Persist("Création du site",u.name);}}
 /// <summary>
 /// Works on a deep copy, so the filtering never touches Db. With archives set, an administrator
 /// gets everything unfiltered. Otherwise each list is cut down to assets that pass Can, and models
 /// to enabled types within the user's domains. For administrators, documents whose main asset is
 /// no longer visible are dropped too. A claim is dropped when one of its documents was removed or
 /// its asset is hidden.
 /// </summary>
 public State View(SiteUser u,bool archives=false){lock(Gate){var s=Clone(Db.data);if(archives){Admin(u);return s;}var ids=new HashSet<string>(Db.data.assets.Where(a=>Can(u,a)).Select(a=>a.id));s.contracts.RemoveAll(c=>!ids.Contains(c.asset));s.issues.RemoveAll(i=>!ids.Contains(i.asset));s.models.RemoveAll(m=>!Db.types.Any(t=>t.enabled&&t.name==m.category&&(u.admin||u.domains.Contains(t.family))));s.assets.RemoveAll(a=>!ids.Contains(a.id));s.rules.RemoveAll(r=>!ids.Contains(r.asset));s.readings.RemoveAll(r=>!ids.Contains(r.asset));s.jobs.RemoveAll(r=>!ids.Contains(r.asset));s.documents.RemoveAll(d=>!CanDocument(u,d)||(u.admin&&d.asset!=""&&!ids.Contains(d.asset)));s.claims.RemoveAll(c=>c.documents.Any(id=>!s.documents.Any(d=>d.id==id))||(c.asset!=""&&!ids.Contains(c.asset)));
 // Non-administrators also lose the audit log and the annual budget, and see only the suppliers
 // referenced by their visible jobs or documents.
 if(!u.admin){s.audit.Clear();s.company.annualBudget=0;var suppliers=new HashSet<string>(s.jobs.Select(j=>j.supplier).Concat(s.documents.Select(d=>d.supplier)));s.suppliers.RemoveAll(p=>!suppliers.Contains(p.id));}return s;}}
 /// <summary>
 /// Marks a document's source unavailable when the file is missing, its SHA-256 no longer matches,
 /// or checking it throws. All planning figures are computed on the filtered view as of today. The
 /// revision returned is the one the client must send with its next Action.
 /// </summary>
 public object Snapshot(SiteUser u,bool cache=true){lock(Gate){var s=View(u);foreach(var d in s.documents)try{if(d.file==null||!System.IO.File.Exists(Files.SafeDocument(d.file.path))||Evidence.Hash(Files.SafeDocument(d.file.path))!=d.sha256)d.sourceAvailable=false;}catch{d.sourceAvailable=false;}using(new SnapshotUsage(s,cache))return new {revision=Db.revision,state=s,user=new{id=u.id,name=u.name,admin=u.admin,domains=u.domains},site=Db.site,types=Db.types.Where(t=>t.enabled&&(u.admin||u.domains.Contains(t.family))),expiries=FleetContracts.Events(s,DateTime.Today),allocation=Programme.Build(s,DateTime.Today),uses=s.assets.Select(a=>new{asset=a.id,week=Engine.Usage(s,a.id,true,DateTime.Today),month=Engine.Usage(s,a.id,false,DateTime.Today)}).ToList(),budget=Engine.Budget(s,s.company.year,DateTime.Today),due=s.rules.Select(r=>new{rule=r,due=Engine.Next(s,r,DateTime.Today)}).ToList(),anticipation=Anticipation.Evaluate(s,DateTime.Today),evidence=Evidence.Analyze(s)};}}
 /// <summary>
 /// Returns "" both for a missing key and for a null value.
 /// </summary>
 string S(Dictionary<string,object>d,string key){object v;return d.TryGetValue(key,out v)?Convert.ToString(v):"";}
 T Read<T>(Dictionary<string,object>data){return Json.ConvertToType<T>(data);}
 /// <summary>
 /// Inserts or overwrites by id. Only the first match is replaced, and an item with no match is
 /// appended.
 /// </summary>
 internal static void Replace<T>(List<T> list,T item,Func<T,string> id){int i=list.FindIndex(x=>id(x)==id(item));if(i<0)list.Add(item);else list[i]=item;}
 /// <summary>
 /// Applies one named operation and returns the new snapshot. Any failure rolls the database back
 /// to its state on entry.
 /// </summary>
 public object Action(SiteUser u,SiteRequest request){lock(Gate){
 // Refuses a stale session stamp and a revision other than the current one, so two clients cannot
 // overwrite each other's changes. The backup and newFile exist only for the rollback in the catch
 // block.
 var current=Db.users.Any(x=>x.id==u.id&&x.enabled&&x.stamp==u.stamp);if(!current)throw new AccessDenied("Session expirée : reconnectez-vous.");if(request.revision!=Db.revision)throw new Conflict();string backup=Json.Serialize(Db);string newFile=null;try{
 var data=request.data;string action=request.action;
 // For an existing asset, the usage averages and road history are taken from the stored copy, so
 // this form cannot change them. New assets start with these values empty. Reference codes are
 // compared after Evidence.Identifier normalisation to reject duplicates. A critical CT result
 // forces the status to immobilised, and a parent asset must also be accessible.
 if(action=="asset"){var a=Read<Asset>(data);var existing=Db.data.assets.FirstOrDefault(x=>x.id==a.id);if(existing!=null){RequireAsset(u,existing.id);a.avgHours=existing.avgHours;a.avgKm=existing.avgKm;a.usageDays=existing.usageDays;a.usageBy=existing.usageBy;a.usageUpdated=existing.usageUpdated;a.road=existing.road??new RoadHistory();}else{a.avgHours=null;a.avgKm=null;a.usageBy="";a.usageUpdated="";a.road=new RoadHistory();}var typ=Db.types.FirstOrDefault(x=>x.name==a.category&&x.enabled);a.categoryFamily=typ==null?"":typ.family;if(!Can(u,a))throw new AccessDenied("Type non activé ou hors de votre domaine.");if(string.IsNullOrWhiteSpace(a.name)||string.IsNullOrWhiteSpace(a.refCode))throw new Exception("Renseignez le nom et l’identifiant du matériel.");if(Db.data.assets.Any(x=>x.id!=a.id&&Evidence.Identifier(x.refCode)==Evidence.Identifier(a.refCode)))throw new Exception("Cet identifiant est déjà enregistré.");if(existing==null)a.id=Dates.Id();a.site=Db.site;if(a.road.ctResult=="Critique")a.status="Immobilisé";if(a.parentId!="")RequireAsset(u,a.parentId);
 // The road-control rules are synced only after the asset has been stored.
 Replace(Db.data.assets,a,x=>x.id);RoadControls.Sync(Db.data,a);}else if(action=="material_update"){
 // The Can check is repeated because RequireAsset lets administrators through even when the type
 // is disabled.
 var asset=RequireAsset(u,S(data,"asset"));if(!Can(u,asset))throw new AccessDenied("Matériel non actif ou hors de votre domaine.");
 if(data.ContainsKey("usage")){
 // Days must be a whole number, for example 5, while 5.5 is refused. Empty hours or km become
 // null. Usage is rewritten only when a value actually differs, so an unchanged form leaves the
 // stored usage untouched.
 var usage=Json.ConvertToType<Dictionary<string,object>>(data["usage"]);double days=Convert.ToDouble(usage["days"]);if(days!=Math.Truncate(days))throw new Exception("Le nombre de jours doit être entier.");double? hours=S(usage,"hours")==""?null:new double?(Convert.ToDouble(usage["hours"]));double? km=S(usage,"km")==""?null:new double?(Convert.ToDouble(usage["km"]));if(asset.avgHours!=hours||asset.avgKm!=km||asset.usageDays!=days)UsagePlanning.Set(asset,hours,km,Convert.ToInt32(days),u.name);
 }
 // Road history is accepted only for assets in the road-vehicle family.
 if(data.ContainsKey("history")){if(Catalog.Family(asset)!="Véhicules routiers")throw new Exception("Contrôles routiers hors domaine.");RoadControls.Set(Db.data,asset,Json.ConvertToType<RoadHistory>(data["history"]),u.name);}
 // The outcome of the recorded reading is appended to the audit action text.
 if(data.ContainsKey("reading")){var reading=Json.ConvertToType<Reading>(data["reading"]);reading.asset=asset.id;action=action+" — "+ReadingUpdates.Record(Db.data,reading);}if(data.ContainsKey("maintenance"))MaintenancePlanning.Save(Db.data,asset,Json.ConvertToType<List<Rule>>(data["maintenance"]),u.name);
 // A status from the five allowed values is required on every update, so omitting it fails. A
 // critical CT result still overrides the chosen status. The contract branch puts the JSON of the
 // contract before and after the change into the audit text.
 string status=S(data,"status");if(!new[]{"Disponible","Immobilisé","En intervention","Retiré","Hors service"}.Contains(status))throw new Exception("État incorrect.");asset.status=asset.road.ctResult=="Critique"?"Immobilisé":status;asset.responsible=S(data,"responsible");action=action+" — fiche unique / "+asset.refCode;}else if(action=="contract"){var value=FleetContracts.Read(this,data);var existingContract=Db.data.contracts.FirstOrDefault(c=>c.id==value.id);string before=Json.Serialize(existingContract);var saved=FleetContracts.Save(this,u,value);action=action+" — contrat précédent : "+before+" — contrat enregistré : "+Json.Serialize(saved);}
 else if(action=="issue"){FleetIssues.Save(this,u,Read<FleetIssue>(data));}
 else if(action=="bulk_readings"){var imported=BulkReadings.Apply(this,u,S(data,"csv"),false);action=action+" — "+imported.Count+" relevé(s) importé(s)";}
 else if(action=="maintenance_model"){MaintenanceModels.Save(this,u,Read<MaintenanceModel>(data));}else if(action=="usage"){var a=RequireAsset(u,S(data,"asset"));double? hours=S(data,"hours")==""?null:new double?(Convert.ToDouble(data["hours"]));double? km=S(data,"km")==""?null:new double?(Convert.ToDouble(data["km"]));double dayWeek=Convert.ToDouble(data["days"]);if(dayWeek!=Math.Truncate(dayWeek))throw new Exception("Le nombre de jours par semaine doit être entier.");UsagePlanning.Set(a,hours,km,Convert.ToInt32(dayWeek),u.name);action=action+" — "+a.refCode+" / moyenne saisie h/j "+hours+", km/j "+km+", jours/semaine "+a.usageDays;}
 else if(action=="road_controls"){var a=RequireAsset(u,S(data,"asset"));if(Catalog.Family(a)!="Véhicules routiers")throw new Exception("Ce matériel n’appartient pas au domaine routier.");var h=Json.ConvertToType<RoadHistory>(data["history"]);RoadControls.Set(Db.data,a,h,u.name);action=action+" — "+a.refCode+" / références routières : "+Json.Serialize(h);}else if(action=="rule"){var r=Read<Rule>(data);RequireAsset(u,r.asset);var existing=Db.data.rules.FirstOrDefault(x=>x.id==r.id);if(r.roadControl!=""||(existing!=null&&existing.roadControl!=""))throw new Exception("Modifiez les dates de CT et d’antipollution depuis la fiche Contrôles routiers.");if(existing!=null)RequireAsset(u,existing.asset);if(existing==null)r.id=Dates.Id();var baseD=Dates.P(r.baseDate);if(r.active&&!(baseD.HasValue&&baseD.Value<=DateTime.Today))throw new Exception("Enregistrez la dernière réalisation connue, à une date passée ou aujourd’hui. Si elle est inconnue, gardez le suivi à compléter.");if(r.active&&string.IsNullOrWhiteSpace(r.baselineBy))throw new Exception("Indiquez qui a renseigné la dernière réalisation connue.");if(r.active)Engine.ValidateRule(Db.data,r);else if(string.IsNullOrWhiteSpace(r.name))throw new Exception("Donnez un nom au suivi à compléter.");
 // Turning a regulatory obligation into a non-obligation is reserved for administrators and needs
 // a written scope as justification.
 if(existing!=null&&Regulation.Required(existing)&&!Regulation.Required(r)){Admin(u);if(string.IsNullOrWhiteSpace(r.scope))throw new Exception("Justifiez pourquoi cette obligation ne s’applique plus dans les conditions particulières.");}
 Regulation.ValidateRule(Db.data,r);
 // When the baseline carries counter values, they are checked as a reading dated at the base date,
 // so they must fit the asset's existing readings.
 if(r.active&&(baseD.HasValue&&(r.baseHours.HasValue||r.baseKm.HasValue)))Engine.ValidateReading(Db.data,new Reading{asset=r.asset,date=r.baseDate,km=r.baseKm,hours=r.baseHours},"",r.id,true);
 // The audit text keeps the full rule before and after the change, plus its regulatory details.
 Replace(Db.data.rules,r,x=>x.id);action=action+" — précédent : "+Json.Serialize(existing)+" — enregistré : "+Json.Serialize(r)+" — "+r.name+" / pays "+r.country+" / obligation "+Regulation.Required(r)+" / vérification "+r.validated+" par "+r.checkedBy+" le "+r.checkedDate+" / source "+r.source+" / conditions "+r.scope;
 }else if(action=="reading"){var r=Read<Reading>(data);RequireAsset(u,r.asset);r.id=Dates.Id();if(Db.data.readings.Any(x=>x.asset==r.asset&&x.date==r.date))throw new Exception("Un relevé existe déjà à cette date.");Engine.ValidateReading(Db.data,r,"","",false);Db.data.readings.Add(r);}
 else if(action=="job"){var j=Read<Job>(data);if(j.regularization)Admin(u);RequireAsset(u,j.asset);var existing=Db.data.jobs.FirstOrDefault(x=>x.id==j.id);if(existing!=null)RequireAsset(u,existing.asset);if(j.rule!=""&&!Db.data.rules.Any(r=>r.id==j.rule&&r.asset==j.asset))throw new Exception("Suivi associé incorrect.");if(existing==null)j.id=Dates.Id();Engine.ApplyJob(Db.data,j);}
 else if(action=="supplier"){var p=Read<SupplierCatalog>(data);if(!u.admin&&Db.data.suppliers.Any(x=>x.id==p.id))throw new AccessDenied("La modification d’un prestataire partagé est réservée à l’administrateur.");if(p.name.Trim()=="")throw new Exception("Nom requis.");if(!Db.data.suppliers.Any(x=>x.id==p.id))p.id=Dates.Id();Replace(Db.data.suppliers,p,x=>x.id);}
 else if(action=="upload"){string aid=S(data,"asset");RequireAsset(u,aid);string contractId=S(data,"contract");FleetContract contract=null;
 // The contract is saved first and then checked against the uploaded asset and any contract id
 // sent. On a mismatch, the exception rolls back that save as well.
 if(data.ContainsKey("contractUpdate")){var cu=Json.ConvertToType<Dictionary<string,object>>(data["contractUpdate"]);var value=FleetContracts.Read(this,cu);var before=Json.Serialize(Db.data.contracts.FirstOrDefault(c=>c.id==value.id));contract=FleetContracts.Save(this,u,value);action=action+" — contrat précédent : "+before+" — contrat enregistré : "+Json.Serialize(contract);if(contract.asset!=aid||(contractId!=""&&contract.id!=contractId))throw new Exception("Contrat associé incorrect.");contractId=contract.id;}
 else if(contractId!=""){contract=Db.data.contracts.FirstOrDefault(c=>c.id==contractId&&c.asset==aid);if(contract==null)throw new Exception("Contrat associé incorrect.");}
 // A document may be linked to a contract or to an issue, not both. When the issue is updated in
 // the same request, it is fetched again so the photo is attached to the saved record.
 string issueId=S(data,"issue");var existingIssue=issueId==""?null:Db.data.issues.FirstOrDefault(i=>i.id==issueId&&i.asset==aid);if(contract!=null&&issueId!="")throw new Exception("Choisissez un contrat ou un signalement pour ce document.");if(issueId!=""&&existingIssue==null)throw new Exception("Problème associé incorrect.");if(existingIssue!=null&&data.ContainsKey("issueUpdate")){var issue=Json.ConvertToType<FleetIssue>(data["issueUpdate"]);if(issue.id!=existingIssue.id||issue.asset!=aid)throw new Exception("Problème associé incorrect.");FleetIssues.Save(this,u,issue);existingIssue=Db.data.issues.First(i=>i.id==issueId);}
 // The extension is taken from the file name only, after GetFileName has stripped any path. Issue
 // photos must be PNG, JPG or BMP images of between 8 bytes and 20 MiB.
 string name=Path.GetFileName(S(data,"name"));string ext=Path.GetExtension(name).ToLowerInvariant();if(!new[]{".pdf",".png",".jpg",".jpeg",".bmp",".tif",".tiff",".docx",".xlsx",".txt",".csv",".md",".xml"}.Contains(ext))throw new Exception("Format de document non pris en charge.");if(existingIssue!=null&&!new[]{".png",".jpg",".jpeg",".bmp"}.Contains(ext))throw new Exception("Photo PNG, JPG ou BMP attendue.");var bytes=Convert.FromBase64String(S(data,"data"));if(existingIssue!=null&&(bytes.Length<8||bytes.Length>20971520))throw new Exception("Photo vide ou supérieure à 20 Mo.");
 // Decodes the photo with validation to enforce at most 10000 px per side and 40 million pixels.
 // Every failure, including these limits, is reported with one generic message.
 if(existingIssue!=null){try{using(var input=new MemoryStream(bytes))using(var img=Image.FromStream(input,false,true)){if(img.Width>10000||img.Height>10000||(long)img.Width*img.Height>40000000)throw new Exception("Dimensions de photo trop grandes.");}}catch{throw new Exception("Photo illisible ou dimensions trop grandes. Choisissez une image PNG, JPG ou BMP valide.");}}
 // All files are capped at 50 MiB. The file is stored under a generated name, and newFile is set
 // before writing so the rollback can delete it. Duplicates are detected by SHA-256 only after the
 // bytes are on disk. Unlinked documents are typed from their normalised text in a fixed order:
 // text containing both AVOIR and FACTURE becomes "Avoir". A reading failure still keeps the
 // document, with an explanatory note. The domain check runs after automatic association, because
 // association can add candidate assets from other domains.
 if(bytes.Length==0||bytes.Length>52428800)throw new Exception("Document vide ou supérieur à 50 Mo.");string storedName=Dates.Id()+ext;string path=Files.SafeDocument(storedName);newFile=path;File.WriteAllBytes(path,bytes);string hash=Evidence.Hash(path);if(Db.data.documents.Any(x=>x.sha256==hash))throw new Exception("Ce document a déjà été importé.");var doc=new DocumentRecord{file=new Attachment{name=name,path=storedName},sha256=hash,asset=aid};if(contract!=null){doc.contract=contract.id;doc.type="Contrat "+contract.kind;doc.identity="Contrat du matériel sélectionné";doc.extraction="Original conservé ; dates et conditions renseignées par l’opérateur";}else if(existingIssue!=null){doc.type="Photo de problème";doc.identity="Photo liée au matériel sélectionné";doc.extraction="Original conservé, sans OCR requis";}else{try{var read=DocumentReader.Read(path,false);doc.text=read.text;doc.extraction=read.method+" — "+read.status;var normalizedForType=Evidence.Normalize(doc.text);doc.type=normalizedForType.Contains("AVOIR")?"Avoir":normalizedForType.Contains("FACTURE")?"Facture":normalizedForType.Contains("DEVIS")?"Devis":"Autre";Evidence.Suggest(doc);Evidence.Associate(Db.data,doc);if(doc.asset==""&&doc.candidates.Count==0){doc.asset=aid;doc.identity="Matériel choisi à vérifier sur l’original";}}catch(Exception exOcr){doc.extraction="Lecture à compléter : "+exOcr.Message;}}if(!CanDocument(u,doc))throw new AccessDenied("Ce document semble concerner plusieurs domaines. L’administrateur doit l’importer et le ventiler.");Db.data.documents.Add(doc);if(existingIssue!=null)existingIssue.photos.Add(doc.id);}
 else if(action=="document"){var doc=Read<DocumentRecord>(data);var existing=Db.data.documents.FirstOrDefault(x=>x.id==doc.id);if(existing==null||!CanDocument(u,existing)||!CanDocument(u,doc))throw new AccessDenied("Document hors de votre domaine.");doc.contract=existing.contract;if(doc.contract!=""&&!Db.data.contracts.Any(c=>c.id==doc.contract&&c.asset==doc.asset))throw new Exception("Un contrat importé doit rester associé à son matériel.");doc.file=existing.file;doc.sha256=existing.sha256;doc.text=existing.text;doc.candidates=existing.candidates;doc.extraction=existing.extraction;if(doc.file==null||Evidence.Hash(Files.SafeDocument(doc.file.path))!=doc.sha256)throw new Exception("Original absent ou modifié.");doc.reviewedBy=u.name;doc.reviewedDate=Dates.S(DateTime.Today);if(doc.job!=""&&!Db.data.jobs.Any(j=>j.id==doc.job&&(doc.asset==""||j.asset==doc.asset)))throw new Exception("Intervention associée incorrecte.");if(doc.supplier!=""&&!Db.data.suppliers.Any(p=>p.id==doc.supplier))throw new Exception("Prestataire inconnu.");
 // Non-administrators must be able to reach every asset that the edited document or its lines and
 // anomalies refer to.
 if(!u.admin){foreach(var id in new[]{doc.asset}.Concat(doc.lines.Select(l=>l.asset)).Concat(doc.anomalies.Select(a=>a.asset)).Where(x=>x!=""))RequireAsset(u,id);}
 // The finding is looked up in the user's own filtered view, so it can reference only documents
 // that user can see.
 Evidence.ValidateDocument(Db.data,doc);Replace(Db.data.documents,doc,x=>x.id);}else if(action=="claim"){var finding=Evidence.Analyze(View(u)).FirstOrDefault(x=>x.id==S(data,"finding"));if(finding==null)throw new Exception("Le constat n’est plus disponible. Actualisez l’analyse.");
 // Every supporting document must still exist on disk with an unchanged hash before a claim is
 // drafted.
 foreach(var id in finding.documents){var proof=Db.data.documents.First(d=>d.id==id);if(proof.file==null||Evidence.Hash(Files.SafeDocument(proof.file.path))!=proof.sha256)throw new Exception("Justificatif absent ou modifié.");}
 // Accepted ranges are year 2020–2100, lead 0–365 days and a non-negative budget. An empty country
 // keeps the current one. Counter margins must be finite, with km from 0 to 100000 and hours from
 // 0 to 10000.
 Db.data.claims.Add(new Claim{finding=finding.id,asset=finding.asset,documents=finding.documents,text=Evidence.Draft(View(u),finding)});}else if(action=="preferences"){Admin(u);int year=Convert.ToInt32(data["year"]),lead=Convert.ToInt32(data["lead"]);decimal annual=Convert.ToDecimal(data["annualBudget"]);if(year<2020||year>2100||lead<0||lead>365||annual<0)throw new Exception("Année, anticipation ou budget invalide.");string country=S(data,"country");if(country=="")country=Db.data.company.country;if(!Regulation.Countries.ContainsKey(country))throw new Exception("Choisissez le pays réel du site.");double leadKm=data.ContainsKey("leadKm")?Convert.ToDouble(data["leadKm"]):Db.data.company.leadKm;double leadHours=data.ContainsKey("leadHours")?Convert.ToDouble(data["leadHours"]):Db.data.company.leadHours;if(double.IsNaN(leadKm)||double.IsInfinity(leadKm)||double.IsNaN(leadHours)||double.IsInfinity(leadHours)||leadKm<0||leadHours<0||leadKm>100000||leadHours>10000)throw new Exception("Marges de compteur invalides.");Db.data.company.country=country;Db.data.company.leadKm=leadKm;Db.data.company.leadHours=leadHours;Db.data.company.year=year;Db.data.company.lead=lead;Db.data.company.annualBudget=annual;}
 else if(action=="configuration"){Admin(u);var newTypes=Json.ConvertToType<List<TypeProfile>>(data["types"]);if(!newTypes.Any(t=>t.enabled)||newTypes.Any(t=>t.name.Trim()==""||!Catalog.Families.ContainsKey(t.family))||newTypes.GroupBy(t=>t.name,StringComparer.OrdinalIgnoreCase).Any(g=>g.Count()>1)||newTypes.Any(t=>t.extra.Any(x=>string.IsNullOrWhiteSpace(x))||t.extra.Count>20))throw new Exception("Sélectionnez au moins un type ; les noms doivent être uniques, avec au plus 20 champs supplémentaires.");foreach(var old in Db.types.Where(t=>Db.data.assets.Any(a=>a.category==t.name)))if(!newTypes.Any(t=>t.name==old.name&&t.family==old.family))throw new Exception("Un type déjà utilisé doit être désactivé, puis remplacé dans les fiches ; son historique ne peut pas être supprimé ni changer de domaine.");Db.types=newTypes;Db.site=S(data,"site").Trim();if(Db.site=="")throw new Exception("Nom du site requis.");Db.data.company.name=Db.site;}
 else if(action=="reset_password"){ResetPassword(u,S(data,"id"),S(data,"password"));}
 else if(action=="reset_accounts"){Admin(u);if(S(data,"confirmation")!="REINITIALISER")throw new Exception("Confirmez la suppression des anciens comptes.");ResetAccounts(S(data,"name"),S(data,"login"),S(data,"password"));}
 else if(action=="user"){Admin(u);string id=S(data,"id");var old=Db.users.FirstOrDefault(x=>x.id==id);var user=new SiteUser{id=old==null?Dates.Id():old.id,name=S(data,"name").Trim(),login=S(data,"login").Trim(),admin=Convert.ToBoolean(data["admin"]),enabled=Convert.ToBoolean(data["enabled"]),domains=Json.ConvertToType<List<string>>(data["domains"])};if(user.name==""||user.login==""||Db.users.Any(x=>x.id!=user.id&&x.login.Equals(user.login,StringComparison.OrdinalIgnoreCase))||user.domains.Any(x=>!Catalog.Families.ContainsKey(x)))throw new Exception("Compte invalide ou identifiant déjà utilisé.");if(old!=null){user.salt=old.salt;user.hash=old.hash;}string password=S(data,"password");if(password!=""||old==null)Password(user,password);if(!user.admin&&user.domains.Count==0)throw new Exception("Choisissez au moins un domaine d’expertise.");if(old!=null&&old.admin&&(!user.admin||!user.enabled)&&Db.users.Count(x=>x.admin&&x.enabled)==1)throw new Exception("Conservez au moins un administrateur actif.");user.stamp=Random();Replace(Db.users,user,x=>x.id);}
 else throw new Exception("Opération inconnue.");
 // The revision is incremented before the snapshot, so the reply carries the new value.
 // Serialising the reply once here makes a reply that cannot be serialised fail before anything is
 // written, which the catch block then rolls back.
 BeginRecord(action,u.name);var response=Snapshot(u,true);Json.Serialize(response);WriteRecord();return response;
 }catch{Db=Json.Deserialize<SiteDatabase>(backup);Files.Data=Db.data;if(newFile!=null&&System.IO.File.Exists(newFile))System.IO.File.Delete(newFile);throw;}}}
 /// <summary>
 /// Works only on copies: nothing in this preview is saved. For French registration with a real
 /// profile that is not exempt, the copy is forced to qualified and standard, but the reply reports
 /// the qualified flag as the client sent it.
 /// </summary>
 public object RoadPreview(SiteUser u,string id,RoadHistory value){lock(Gate){var a=RequireAsset(u,id);if(!Can(u,a)||Catalog.Family(a)!="Véhicules routiers")throw new AccessDenied("Véhicule hors domaine.");var s=Clone(Db.data);var asset=s.assets.First(x=>x.id==id);var h=Clone(value);bool wasQualified=h.qualified;var country=h.registrationCountry==""?s.company.country:h.registrationCountry;if(country=="FR"&&h.profile!="OTHER"&&h.profile!=""&&!h.ctExempt){h.qualified=true;h.standard=true;}
 // Lists the generated road-control rules with their next status. A rule is marked blocking unless
 // RoadControls judges it not applicable.
 RoadControls.Set(s,asset,h,u.name);return new{qualified=wasQualified,rules=s.rules.Where(r=>r.asset==id&&r.roadControl!="").Select(r=>new{r.name,r.fixedDate,r.windowStart,r.source,status=Engine.Next(s,r,DateTime.Today).status,blocking=!RoadControls.NotApplicable(s,r)})};}}

 /// <summary>
 /// Administrator only. The user list leaves out salts, hashes and stamps.
 /// </summary>
 public object Administration(SiteUser u){lock(Gate){Admin(u);return new{site=Db.site,types=Db.types,users=Db.users.Select(x=>new{x.id,x.name,x.login,x.admin,x.enabled,x.domains}),countries=Regulation.Countries,fields=new[]{"model","serial","park","location","responsible","contract","spec","regime","first","notes","km","hours"},families=Catalog.Families.Keys};}}
 /// <summary>
 /// Administrator only. Returns the bytes of the file whose path ProfessionalTools.Backup returns.
 /// </summary>
 public byte[] Backup(SiteUser u){lock(Gate){Admin(u);return System.IO.File.ReadAllBytes(ProfessionalTools.Backup(this,false));}}
}
}
