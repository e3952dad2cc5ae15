using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace ParcPilot360 {
 /// <summary>
 /// A contract of one asset (rental, maintenance, insurance, warranty...). Its dates and conditions
 /// are entered by the operator; end is the expiry date that the anticipation follows.
 /// </summary>
 public class FleetContract { public string id="", asset="", kind="", reference="", start="", end="", conditions=""; }
 public static class FleetContracts {
  public static FleetContract Read(SiteService s,Dictionary<string,object> data){return s.Json.ConvertToType<FleetContract>(data);}
  /// <summary>
  /// A stored contract stays with its asset, since its imported documents are checked against it.
  /// </summary>
  public static FleetContract Save(SiteService s,SiteUser u,FleetContract c){
   s.RequireAsset(u,c.asset);var existing=s.Db.data.contracts.FirstOrDefault(x=>x.id==c.id);
   if(existing!=null){s.RequireAsset(u,existing.asset);if(existing.asset!=c.asset)throw new Exception("Un contrat reste associé à son matériel.");}
   if(string.IsNullOrWhiteSpace(c.kind))throw new Exception("Précisez la nature du contrat.");
   if(Dates.P(c.end)==null)throw new Exception("Renseignez la date d’échéance du contrat.");
   if(c.start!=""&&(Dates.P(c.start)==null||Dates.P(c.start)>Dates.P(c.end)))throw new Exception("Date de début invalide ou postérieure à l’échéance.");
   if(existing==null)c.id=Dates.Id();
   SiteService.Replace(s.Db.data.contracts,c,x=>x.id);return c;}
  /// <summary>
  /// Expiry dates from today on, earliest first; days counts the days left.
  /// </summary>
  public static List<object> Events(State s,DateTime today){return s.contracts.Where(c=>Dates.P(c.end)>=today.Date).OrderBy(c=>c.end).Select(c=>(object)new{contract=c.id,asset=c.asset,kind=c.kind,reference=c.reference,date=Dates.P(c.end).Value,days=(int)(Dates.P(c.end).Value-today.Date).TotalDays}).ToList();}
  /// <summary>
  /// A contract past its expiry is late; one that expires within the company's lead is to anticipate.
  /// Contracts of missing or retired assets raise nothing, as for the rules.
  /// </summary>
  public static void AddAlerts(State s,AnticipationReport report,DateTime today){
   foreach(var c in s.contracts){var end=Dates.P(c.end);var a=s.assets.FirstOrDefault(x=>x.id==c.asset);if(end==null||a==null||a.status=="Retiré"||end>today.Date.AddDays(s.company.lead))continue;
    report.alerts.Add(new AnticipationAlert{contract=c.id,key="contract:"+c.id+":"+c.end,asset=a.id,title=a.name+" · contrat "+c.kind,level=end<today.Date?"En retard":"À anticiper",reason=(end<today.Date?"Contrat échu le ":"Contrat à échéance le ")+Dates.Display(c.end),deadline=end,prepareBy=end.Value.AddDays(-Math.Max(0,s.company.lead)),action="Renouveler ou clore le contrat"});}}
 }
 /// <summary>
 /// A problem reported on an asset. photos holds the ids of the documents uploaded for it.
 /// </summary>
 public class FleetIssue { public string id="", asset="", title="", description="", date=Dates.S(DateTime.Today), status="Signalé", reporter=""; public List<string> photos=new List<string>(); }
 public static class FleetIssues {
  public static readonly string[] Statuses={"Signalé","En cours","Résolu"};
  /// <summary>
  /// Photos only come through the upload, so a stored issue keeps its own and a new one starts empty.
  /// </summary>
  public static void Save(SiteService s,SiteUser u,FleetIssue issue){
   s.RequireAsset(u,issue.asset);var existing=s.Db.data.issues.FirstOrDefault(x=>x.id==issue.id);if(existing!=null)s.RequireAsset(u,existing.asset);
   if(string.IsNullOrWhiteSpace(issue.title))throw new Exception("Décrivez le problème en quelques mots.");
   if(Dates.P(issue.date)==null||Dates.P(issue.date)>DateTime.Today)throw new Exception("Date du constat invalide ou future.");
   if(!Statuses.Contains(issue.status))throw new Exception("État du signalement incorrect.");
   if(existing==null){issue.id=Dates.Id();issue.photos=new List<string>();issue.reporter=u.name;}else{issue.photos=existing.photos;issue.reporter=existing.reporter;}
   SiteService.Replace(s.Db.data.issues,issue,x=>x.id);}
 }
 public static class BulkReadings {
  /// <summary>
  /// One reading a line: asset identifier;date;km;hours, with an empty counter left out. Each line is
  /// checked as the "reading" action checks one; a bad line throws with its number, so the action
  /// rolls the whole import back.
  /// </summary>
  public static List<Reading> Apply(SiteService s,SiteUser u,string csv,bool historical){
   var added=new List<Reading>();int n=0;
   foreach(string raw in (csv??"").Replace("\r","").Split('\n')){n++;if(raw.Trim()=="")continue;
    try{string[] p=raw.Split(';');if(p.Length<4)throw new Exception("attendu : identifiant;date;km;heures.");
     var m=FollowupRepair.Matching(s.Db.data,p[0]);if(m.Count!=1)throw new Exception("matériel « "+p[0].Trim()+" » introuvable.");
     s.RequireAsset(u,m[0].id);var r=new Reading{asset=m[0].id,date=p[1].Trim(),km=Number(p[2]),hours=Number(p[3])};
     if(s.Db.data.readings.Any(x=>x.asset==r.asset&&x.date==r.date))throw new Exception("Un relevé existe déjà à cette date.");
     Engine.ValidateReading(s.Db.data,r,"","",historical);s.Db.data.readings.Add(r);added.Add(r);}
    catch(Exception e) when(!(e is AccessDenied)){throw new Exception("Ligne "+n+" : "+e.Message);}}
   return added;}
  static double? Number(string x){x=x.Trim();double v;if(x=="")return null;if(!double.TryParse(x.Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out v))throw new Exception("compteur « "+x+" » illisible.");return v;}
 }
 public static class ReadingUpdates {
  /// <summary>
  /// A reading on the date of a stored one updates it, keeping the counter that the new one leaves
  /// empty, as Engine.ApplyJob does.
  /// </summary>
  public static string Record(State s,Reading x){
   var prev=s.readings.FirstOrDefault(y=>y.asset==x.asset&&y.date==x.date);
   if(prev!=null){x.id=prev.id;x.km=x.km??prev.km;x.hours=x.hours??prev.hours;}else x.id=Dates.Id();
   Engine.ValidateReading(s,x,prev==null?"":prev.id,"",false);
   if(prev!=null){prev.km=x.km;prev.hours=x.hours;}else s.readings.Add(x);
   return (prev==null?"relevé du ":"relevé mis à jour du ")+Dates.Display(x.date)+" : "+(x.km==null?"":x.km.Value.ToString(CultureInfo.InvariantCulture)+" km ")+(x.hours==null?"":x.hours.Value.ToString(CultureInfo.InvariantCulture)+" h");}
 }
 public static class FollowupRepair {
  /// <summary>
  /// Points rules, readings and jobs whose asset field holds an asset's identifier at the id of the
  /// one asset whose refCode matches it. Saves only when something changed; returns the count.
  /// </summary>
  public static int Ensure(SiteService s,string actor="Démarrage du serveur"){lock(s.Gate){
   int n=0;
   Func<string,string> fix=value=>{if(s.Db.data.assets.Any(a=>a.id==value))return value;var m=Matching(s.Db.data,value);if(m.Count!=1)return value;n++;return m[0].id;};
   foreach(var r in s.Db.data.rules)r.asset=fix(r.asset);foreach(var r in s.Db.data.readings)r.asset=fix(r.asset);foreach(var j in s.Db.data.jobs)j.asset=fix(j.asset);
   if(n>0)s.Persist("Suivis rattachés à l’identifiant interne de leur matériel : "+n,actor);return n;}}
  /// <summary>
  /// The assets whose refCode reads as the given identifier once normalized; none for an empty one.
  /// </summary>
  public static List<Asset> Matching(State s,string identifier){string id=Evidence.Identifier(identifier);return s.assets.Where(a=>id!=""&&Evidence.Identifier(a.refCode)==id).ToList();}
  public static int Record(string root){
   // Same rule as UsageSetup.Record: the server holds this name, so this only runs while it is stopped.
   using(var mutex=new Mutex(false,"Local\\ParcPilot360SiteServer")){bool owned=false;
    try{try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
     if(!owned)throw new Exception("Le serveur doit être arrêté avant de réparer les suivis.");
     var s=new SiteService(root);if(s.Db.users.Count==0||string.IsNullOrWhiteSpace(s.Db.site))throw new Exception("Le site doit déjà être configuré.");
     Console.WriteLine("OK : "+Ensure(s,Environment.UserName)+" enregistrement(s) de suivi rattaché(s) à leur matériel.");return 0;
    }finally{if(owned)mutex.ReleaseMutex();}}}
 }
}
