/*
 * Self-test commands drive a throwaway configured site through SiteService actions, the HTTP front
 * end, backups and restores, road controls, anticipation, contracts and a load of several hundred
 * assets. SelfTest.Run gives each test a unique temporary folder and an ok callback that counts
 * passes and throws on the first failed check. SelfTest.Site builds the site and logs its
 * administrator in. Do sends actions through DemoScenario.Req, the same path a request takes, so
 * refusals and rollbacks behave as in use. Each of the five test classes returns Run's exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ParcPilot360 {
 /// <summary>
 /// Frame of the self-test commands, as AccountRecoveryTests: a GUID temp site removed at the end,
 /// one "OK" line a check, a final "PASS" line, 0 or 1.
 /// </summary>
 static class SelfTest {
  /// <summary>
  /// The body gets the root path and ok; ok(false, name) throws "ECHEC : name", which skips the
  /// remaining checks, writes the exception to standard error and returns 1. The folder is deleted
  /// in finally whether the run passed or failed, but only if the body created it.
  /// </summary>
  public static int Run(string label,Action<string,Action<bool,string>> body){
   // The "N" format gives 32 hex digits with no dashes, so each run gets its own folder even when
   // the same label runs twice.
   string root=Path.Combine(Path.GetTempPath(),"parc-"+label+"-test-"+Guid.NewGuid().ToString("N"));int passed=0;
   try{body(root,(ok,name)=>{if(!ok)throw new Exception("ECHEC : "+name);passed++;Console.WriteLine("OK "+name);});Console.WriteLine("PASS : "+passed+" contrôles "+label+".");return 0;}
   catch(Exception e){Console.Error.WriteLine(e);return 1;}
   finally{if(Directory.Exists(root))Directory.Delete(root,true);}}
  /// <summary>
  /// A configured site with four enabled types, and its administrator's session.
  /// </summary>
  public static SiteService Site(string root,out SiteUser admin){var s=new SiteService(root);var types=SiteService.Defaults();foreach(var t in types)t.enabled=new[]{"VL","Utilitaire","Manutention","Extincteur"}.Contains(t.name);s.Initialize("Site d’essai","admin","Administrateur","MotDePasseEssai2026!",types);admin=s.Authenticate(s.Login("admin","MotDePasseEssai2026!","test"));return s;}
  /// <summary>
  /// Wraps the action name and data into a request and runs it as the given user, returning the
  /// action's result; a refusal surfaces as an exception from here.
  /// </summary>
  public static object Do(SiteService s,SiteUser u,string action,object data){return s.Action(u,DemoScenario.Req(s,action,data));}
  /// <summary>
  /// The message of the refusal, or "" when nothing was refused.
  /// </summary>
  public static string Refusal(Action a){try{a();return "";}catch(Exception e){return e.Message;}}
  /// <summary>
  /// Relies on the asset action appending the new asset at the end of the list, so Last() is the
  /// one just created; a refused creation throws before Last() is reached.
  /// </summary>
  public static Asset Add(SiteService s,SiteUser u,string name,string refCode,string category){Do(s,u,"asset",new Asset{name=name,refCode=refCode,category=category});return s.Db.data.assets.Last();}
  /// <summary>
  /// Date string offset from today, e.g. Day(-2) for two days ago, Day(0) for today.
  /// </summary>
  public static string Day(int days){return Dates.S(DateTime.Today.AddDays(days));}
 }

 public static class SiteTests {
  public static int Run(){return SelfTest.Run("site",(root,ok)=>{
   SiteUser admin;var s=SelfTest.Site(root,out admin);
   // A second Initialize must be refused, and a fresh SiteService reading the same folder must
   // find exactly one user, which proves the first setup was saved.
   ok(SelfTest.Refusal(()=>s.Initialize("Autre","x","X","MotDePasseEssai2026!",SiteService.Defaults())).Contains("déjà configuré")&&new SiteService(root).Db.users.Count==1,"site configuré une seule fois et enregistré");
   var denied=SelfTest.Refusal(()=>s.Login("admin","mauvais mot de passe","poste-1"));
   // Nine more wrong passwords from the same workstation bring the failures to ten.
   for(int i=1;i<10;i++)SelfTest.Refusal(()=>s.Login("admin","mauvais mot de passe","poste-1"));
   ok(denied.Contains("incorrect")&&SelfTest.Refusal(()=>s.Login("admin","MotDePasseEssai2026!","poste-1")).Contains("Trop de tentatives"),"mot de passe refusé puis poste bloqué après 10 échecs, même avec le bon mot de passe");
   int revision=s.Db.revision;var vl=SelfTest.Add(s,admin,"Fourgon","AB-123-CD","VL");
   // One asset action raises the revision by exactly one; the id is 32 characters long and the
   // asset takes the site's name.
   ok(s.Db.revision==revision+1&&vl.id.Length==32&&vl.site=="Site d’essai"&&new SiteService(root).Db.data.assets.Any(a=>a.refCode=="AB-123-CD"),"matériel créé par SiteService et enregistré");
   // "ab 123 cd" normalizes to the same identifier as "AB-123-CD", so the duplicate is caught
   // despite the different spelling.
   ok(SelfTest.Refusal(()=>SelfTest.Add(s,admin,"Doublon","ab 123 cd","VL")).Contains("déjà enregistré"),"identifiant normalisé déjà enregistré refusé");
   // A refused line rolls the whole import back, including the lines before it.
   revision=s.Db.revision;string refused=SelfTest.Refusal(()=>SelfTest.Do(s,admin,"bulk_readings",new{csv="AB-123-CD;"+SelfTest.Day(-2)+";1000;\nAB-123-CD;"+SelfTest.Day(-1)+";900;"}));
   ok(refused.StartsWith("Ligne 2")&&s.Db.revision==revision&&s.Db.data.readings.Count==0&&new SiteService(root).Db.data.readings.Count==0,"action refusée annulée en entier, sans écriture");
   // "AB123CD" reaches the asset through normalization, and the blank line is skipped but still
   // counted in the line numbers.
   SelfTest.Do(s,admin,"bulk_readings",new{csv="AB123CD;"+SelfTest.Day(-2)+";1000;\n\nAB-123-CD;"+SelfTest.Day(-1)+";1200;"});
   ok(s.Db.data.readings.Count==2&&s.Db.data.readings.All(r=>r.asset==vl.id),"relevés importés par lot sur le bon matériel");
   // The web interface on a loopback port: login cookie, an action, a stale revision, no session.
   var reservation=new TcpListener(IPAddress.Loopback,0);reservation.Start();int port=((IPEndPoint)reservation.LocalEndpoint).Port;reservation.Stop();
   string url="http://127.0.0.1:"+port+"/",page=Path.Combine(root,"interface.html");File.WriteAllText(page,"<html>ParcPilot360</html>");
   // One cookie container serves every call, so the session cookie set by the login is sent with
   // the requests that follow.
   var http=new SiteHttp(s,url,page,true);http.Start();var jar=new CookieContainer();
   // GET when body is null, POST otherwise. Error statuses raise WebException, whose response is
   // read instead, so 403 and 409 come back as text. The result reads "status body", e.g. "200
   // {...}".
   Func<string,string,string> call=(path,body)=>{var q=(HttpWebRequest)WebRequest.Create(url+path);q.CookieContainer=jar;if(body!=null){q.Method="POST";var b=Encoding.UTF8.GetBytes(body);using(var o=q.GetRequestStream())o.Write(b,0,b.Length);}
    HttpWebResponse r;try{r=(HttpWebResponse)q.GetResponse();}catch(WebException e){r=(HttpWebResponse)e.Response;}using(r)return (int)r.StatusCode+" "+new StreamReader(r.GetResponseStream()).ReadToEnd();};
   try{
    ok(call("",null).Contains("ParcPilot360")&&call("api/state",null).StartsWith("403"),"page servie, état refusé sans session");
    ok(call("api/login",s.Json.Serialize(new{login="admin",password="MotDePasseEssai2026!"})).StartsWith("200"),"connexion par le navigateur");
    // Sent with the revision one behind the current one, so the server must answer 409 and store
    // nothing.
    string before=call("api/action",s.Json.Serialize(new{revision=s.Db.revision-1,action="reading",data=new{asset=vl.id,date=SelfTest.Day(0),km=1300}}));
    string done=call("api/action",s.Json.Serialize(new{revision=s.Db.revision,action="reading",data=new{asset=vl.id,date=SelfTest.Day(0),km=1300}}));
    // The accepted reading brings the count from 2 to 3, and the reply carries the revision it
    // produced.
    ok(before.StartsWith("409")&&done.StartsWith("200 {\"revision\":"+s.Db.revision)&&s.Db.data.readings.Count==3,"action par HTTP enregistrée, révision périmée refusée en conflit");
    // After logout the same cookie jar no longer gives access to the state.
    call("api/logout","{}");ok(call("api/state",null).StartsWith("403"),"déconnexion");
   }finally{http.Stop();}
   // A user of the fire domain sees only the fire equipment.
   var ext=SelfTest.Add(s,admin,"Extincteur hall","EXT-01","Extincteur");
   SelfTest.Do(s,admin,"user",new{id="",name="Technicien",login="tech",password="TechnicienSur2026!",admin=false,enabled=true,domains=new[]{"Incendie"}});
   var tech=s.Authenticate(s.Login("tech","TechnicienSur2026!","poste-2"));var view=s.View(tech);
   // The technician, limited to the Incendie domain, must see only the extinguisher, none of the
   // van's readings and no audit entries, and RequireAsset on the van must throw.
   ok(view.assets.Count==1&&view.assets[0].id==ext.id&&view.readings.Count==0&&view.audit.Count==0&&SelfTest.Refusal(()=>s.RequireAsset(tech,vl.id))!="","vue filtrée par domaine d’expertise");
   // Backup, verification and restore into a new folder.
   var pdf=new UglyToad.PdfPig.Writer.PdfDocumentBuilder();var font=pdf.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);var sheet=pdf.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
   var lines=new[]{"FACTURE F-2026-01","Immatriculation AB-123-CD","TOTAL HT : 120,00"};for(int i=0;i<lines.Length;i++)sheet.AddText(lines[i],12,new UglyToad.PdfPig.Core.PdfPoint(50,750-20*i),font);
   // Uploaded on the extinguisher, yet the later check expects the document on the van, attached
   // by the registration number found in its text.
   SelfTest.Do(s,admin,"upload",new{asset=ext.id,name="facture.pdf",data=Convert.ToBase64String(pdf.Build())});
   // The bytes begin with the PNG signature; an image has no automatic reading, so it stays to be
   // completed and keeps the asset it was uploaded on.
   SelfTest.Do(s,admin,"upload",new{asset=ext.id,name="photo.png",data=Convert.ToBase64String(new byte[]{137,80,78,71,13,10,26,10,1})});
   // A manual backup followed by Verify, which throws on any missing or mismatched entry hash.
   var doc=s.Db.data.documents[0];string archive=ProfessionalTools.Backup(s,false);ProfessionalTools.Verify(archive);
   ok(doc.text.StartsWith("[Page 1]")&&doc.type=="Facture"&&doc.number=="F-2026-01"&&doc.asset==vl.id&&doc.totalHT==120m&&s.Db.data.documents[1].extraction.StartsWith("Lecture à compléter")&&s.Db.data.documents[1].asset==ext.id,"PDF lu par page et rattaché par son immatriculation, image gardée à compléter");
   // Both automatic backups run at the same revision, so the second returns the first one's path
   // instead of writing a new archive.
   string auto=ProfessionalTools.Backup(s,true);ok(ProfessionalTools.Backup(s,true)==auto,"sauvegarde automatique sans nouvelle archive tant que rien ne change");
   // site.json is rewritten with one name changed while manifest.json keeps the old hash, so
   // verification must name site.json.
   string altered=Path.Combine(root,"alteree.zip");File.Copy(archive,altered);using(var z=ZipFile.Open(altered,ZipArchiveMode.Update)){var e=z.GetEntry("site.json");string text;using(var r=new StreamReader(e.Open()))text=r.ReadToEnd();e.Delete();using(var w=new StreamWriter(z.CreateEntry("site.json").Open()))w.Write(text.Replace("Fourgon","Camion"));}
   ok(SelfTest.Refusal(()=>ProfessionalTools.Verify(altered)).Contains("site.json"),"archive modifiée refusée");
   var restored=RecoveryArchive.RestoreToNewFolder(archive,Path.Combine(root,"reprise"));
   // The restored database must serialize exactly like the live one with both documents, and a
   // second restore into the same folder must be refused.
   ok(restored.Json.Serialize(restored.Db)==s.Json.Serialize(s.Db)&&restored.Db.data.documents.Count==2&&SelfTest.Refusal(()=>RecoveryArchive.RestoreToNewFolder(archive,Path.Combine(root,"reprise"))).Contains("nouveau dossier"),"sauvegarde vérifiée puis restaurée à l’identique dans un nouveau dossier seulement");
  });}
 }

 public static class RoadPlanningTests {
  public static int Run(){return SelfTest.Run("routiers",(root,ok)=>{
   SiteUser admin;var s=SelfTest.Site(root,out admin);DateTime today=DateTime.Today;
   // CT limits traced: M1 favourable on 2023-03-15 gives 2025-03-14 (24 months less a day); a TCP
   // report expiring on 2023-08-01 wins as the earlier limit; an unfavourable result takes the
   // counter-visit date 2023-05-15.
   ok(RoadControls.CtLimit(new RoadHistory{qualified=true,country="FR",profile="M1",lastCt="2023-03-15",ctResult="Favorable"})==new DateTime(2025,3,14)&&RoadControls.CtLimit(new RoadHistory{qualified=true,country="FR",profile="TCP",lastCt="2023-03-15",ctResult="Favorable",ctExpiry="2023-08-01"})==new DateTime(2023,8,1)&&RoadControls.CtLimit(new RoadHistory{qualified=true,country="FR",profile="M1",lastCt="2023-03-15",ctResult="Défavorable",ctExpiry="2023-05-15"})==new DateTime(2023,5,15),"limite CT : cycle du profil, limite du rapport plus courte, contre-visite");
   // A qualified light van: CT every 24 months, pollution check 12 months after a favourable CT.
   var van=SelfTest.Add(s,admin,"Fourgon","AB-123-CD","Utilitaire");DateTime lastCt=today.AddMonths(-23);
   SelfTest.Do(s,admin,"road_controls",new{asset=van.id,history=new RoadHistory{profile="N1",energy="GO",firstRegistration=Dates.S(today.AddYears(-6)),lastCt=Dates.S(lastCt),ctResult="Favorable",qualified=true,standard=true}});
   // Single throws unless the road sheet created exactly one rule for the van under that control
   // key.
   Func<string,Rule> rule=control=>s.Db.data.rules.Single(r=>r.asset==van.id&&r.roadControl==control);
   // The preview answers the qualification that was sent, before it forces it, and saves nothing.
   Func<string,bool,string> preview=(profile,qualified)=>s.Json.Serialize(s.RoadPreview(admin,van.id,new RoadHistory{profile=profile,energy="GO",firstRegistration="2020-03-01",lastCt="2024-03-10",ctResult="Favorable",qualified=qualified,standard=qualified}));
   // Both previews echo the flag that was sent, and the stored profile is still N1, so the preview
   // wrote nothing.
   ok(preview("M1",true).StartsWith("{\"qualified\":true")&&preview("",false).StartsWith("{\"qualified\":false")&&s.Db.data.assets.Single(a=>a.id==van.id).road.profile=="N1","aperçu routier : qualification envoyée rendue, rien d’enregistré");
   // CT limit is the last CT plus 24 months less a day, e.g. last CT on 15 March gives 14 March
   // two years later.
   ok(rule("ct").fixedDate==Dates.S(lastCt.AddMonths(24).AddDays(-1))&&rule("ct").active&&Engine.Next(s.Db.data,rule("ct"),today).status=="Planifié"&&Engine.Next(s.Db.data,rule("ct"),today).legalStatus=="Applicabilité vérifiée","suivi CT synchronisé, vérifié et planifié");
   // Pollution limit is last CT plus 12 months less a day, its window opening at month 10; with
   // the CT 23 months back it is late.
   ok(rule("pollution").fixedDate==Dates.S(lastCt.AddMonths(12).AddDays(-1))&&rule("pollution").windowStart==Dates.S(lastCt.AddMonths(10))&&Engine.Next(s.Db.data,rule("pollution"),today).status=="En retard","suivi antipollution synchronisé et en retard");
   // Editing a road rule through the plain rule action is refused with a message pointing to the
   // road controls sheet.
   ok(SelfTest.Refusal(()=>SelfTest.Do(s,admin,"rule",new Rule{id=rule("ct").id,asset=van.id,name="CT"})).Contains("Contrôles routiers"),"suivis routiers modifiables seulement par la fiche routière");
   // A first CT books from month 42 after the first registration.
   var car=SelfTest.Add(s,admin,"Voiture neuve","EF-456-GH","VL");DateTime first=today.AddMonths(-40);
   SelfTest.Do(s,admin,"road_controls",new{asset=car.id,history=new RoadHistory{profile="M1",energy="ES",firstRegistration=Dates.S(first),noPreviousCt=true,qualified=true,standard=true}});
   var firstCt=s.Db.data.rules.Single(r=>r.asset==car.id&&r.roadControl=="ct");
   // First registration 40 months ago, no previous CT: window from month 42 to month 48 less a
   // day, so a job today, at month 40, is refused.
   ok(firstCt.windowStart==Dates.S(first.AddMonths(42))&&firstCt.fixedDate==Dates.S(first.AddMonths(48).AddDays(-1))&&SelfTest.Refusal(()=>SelfTest.Do(s,admin,"job",new Job{asset=car.id,rule=firstCt.id,name="Premier CT",date=SelfTest.Day(0),status="Programmé"})).Contains("à partir du"),"premier CT : fenêtre de passage respectée à la programmation");
   // Month 43 falls inside the window, so this job is accepted and the programme links it to the
   // rule.
   SelfTest.Do(s,admin,"job",new Job{asset=car.id,rule=firstCt.id,name="Premier CT",date=Dates.S(first.AddMonths(43)),status="Programmé"});
   ok(s.Db.data.jobs.Count==1&&Programme.Build(s.Db.data,today).Single(p=>p.rule==firstCt.id).job==s.Db.data.jobs[0].id,"premier CT programmé dans sa fenêtre");
   // The CT done today restarts both cycles.
   SelfTest.Do(s,admin,"job",new Job{asset=van.id,rule=rule("ct").id,name="CT",date=SelfTest.Day(0),status="Réalisé",result="Favorable"});
   var next=Engine.Next(s.Db.data,rule("ct"),today);
   // A refused action restores the stored records, so the asset is read again.
   ok(s.Db.data.assets.Single(a=>a.id==van.id).road.lastCt==SelfTest.Day(0)&&next.date==today.AddMonths(24).AddDays(-1)&&next.status=="Planifié"&&rule("pollution").fixedDate==Dates.S(today.AddMonths(12).AddDays(-1)),"CT réalisé : historique routier et échéances recalculés");
   SelfTest.Do(s,admin,"job",new Job{asset=van.id,rule=rule("ct").id,name="CT",date=SelfTest.Day(0),status="Réalisé",result="Critique",visitKind="contre-visite"});
   // A critical result recorded on a counter-visit immobilises the vehicle.
   ok(s.Db.data.assets.Single(a=>a.id==van.id).status=="Immobilisé","résultat critique : véhicule immobilisé");
  });}
 }

 public static class AnticipationTests {
  public static int Run(){return SelfTest.Run("anticipation",(root,ok)=>{
   SiteUser admin;var s=SelfTest.Site(root,out admin);DateTime today=DateTime.Today;
   // Each rule recurs every 500 h from baseHours 1000, so the threshold is 1500 h: 1510 has passed
   // it, 1420 leaves 80 h and 1100 leaves 400 h.
   Action<Asset,double,double> hours=(a,baseHours,reading)=>{SelfTest.Do(s,admin,"rule",new Rule{asset=a.id,name="Entretien "+a.name,kind="Entretien constructeur",baseDate=SelfTest.Day(-20),baselineBy="Atelier",baseHours=baseHours,hours=500,active=true});SelfTest.Do(s,admin,"reading",new Reading{asset=a.id,date=SelfTest.Day(-1),hours=reading});};
   var reached=SelfTest.Add(s,admin,"Chariot A","CH-A","Manutention");hours(reached,1000,1510);
   var soon=SelfTest.Add(s,admin,"Chariot B","CH-B","Manutention");hours(soon,1000,1420);
   var later=SelfTest.Add(s,admin,"Chariot C","CH-C","Manutention");hours(later,1000,1100);
   // A 12-month rule based 13 months ago is a month past its limit.
   var late=SelfTest.Add(s,admin,"Extincteur","EXT-1","Extincteur");SelfTest.Do(s,admin,"rule",new Rule{asset=late.id,name="Vérification annuelle",baseDate=Dates.S(today.AddMonths(-13)),baselineBy="Atelier",months=12,active=true});
   // This asset gets no rule at all, which is what raises the first follow-up alert.
   var none=SelfTest.Add(s,admin,"Chariot D","CH-D","Manutention");
   // SingleOrDefault expects at most one alert per asset and returns null when there is none.
   var report=Anticipation.Evaluate(s.Db.data,today);Func<Asset,AnticipationAlert> alert=a=>report.alerts.SingleOrDefault(x=>x.asset==a.id);
   ok(alert(reached).level=="Seuil atteint"&&alert(reached).deadline==today.AddDays(-1)&&alert(late).level=="En retard"&&alert(none).level=="Premier suivi à renseigner","seuil atteint, retard calendaire et premier suivi signalés");
   // Without any average entered neither 80 h nor 400 h can be projected, so both assets ask for
   // the missing daily average.
   ok(alert(soon).level=="Informations à compléter"&&alert(soon).gaps.Any(g=>g.Contains("Moyenne journalière"))&&alert(later).level=="Informations à compléter","sans moyenne saisie, aucune projection : moyenne demandée");
   // Operator averages: 10 h on 7 days leave 80 h in 8 days (within the lead), 8 h on 5 days leave 400 h in 70 days.
   SelfTest.Do(s,admin,"usage",new{asset=soon.id,hours=10,km="",days=7});SelfTest.Do(s,admin,"usage",new{asset=later.id,hours=8,km="",days=5});
   report=Anticipation.Evaluate(s.Db.data,today);
   // The 400 h asset falls beyond the lead and raises no alert; four assets are monitored and one
   // is counted as planned.
   ok(alert(soon).level=="À anticiper"&&alert(soon).deadline==today.AddDays(7)&&alert(soon).action=="Préparer l’intervention"&&alert(later)==null&&report.monitored==4&&report.planned==1,"projection par la moyenne saisie : à anticiper ou planifié");
   var levels=report.alerts.Select(a=>a.level).ToList();
   // Late and reached-threshold alerts come before those to anticipate, first follow-ups come
   // last, and the alerts before the first to anticipate run in deadline order.
   ok(levels.IndexOf("En retard")<levels.IndexOf("À anticiper")&&levels.IndexOf("Seuil atteint")<levels.IndexOf("À anticiper")&&levels.Last()=="Premier suivi à renseigner"&&report.alerts.TakeWhile(a=>a.level!="À anticiper").First().deadline<=report.alerts.TakeWhile(a=>a.level!="À anticiper").Last().deadline,"alertes ordonnées par gravité puis échéance");
   // A job programmed in five days on the 80 h asset's rule, so its alert now asks to check that
   // job.
   SelfTest.Do(s,admin,"job",new Job{asset=soon.id,rule=s.Db.data.rules.Single(r=>r.asset==soon.id).id,name="Révision",date=SelfTest.Day(5),status="Programmé"});
   var plan=Programme.Build(s.Db.data,today);var soonPlan=plan.Single(p=>p.asset==soon.id);
   // Deadlines ascend with undated entries last; preparation is the deadline less the 14-day lead
   // the test assumes, today+7−14.
   ok(plan.Select(p=>p.deadline).SequenceEqual(plan.Select(p=>p.deadline).OrderBy(d=>d??DateTime.MaxValue))&&soonPlan.prepareBy==today.AddDays(7-14)&&soonPlan.job!=""&&soonPlan.averageHours==10&&Anticipation.Evaluate(s.Db.data,today).alerts.Single(a=>a.asset==soon.id).action=="Vérifier l’intervention existante","programme par échéance avec date de préparation et intervention liée");
   // Next year's budget: a job programmed this year on a plan leaves the plan's estimate of next year.
   var fire=SelfTest.Add(s,admin,"Extincteur atelier","EXT-2","Extincteur");SelfTest.Do(s,admin,"rule",new Rule{asset=fire.id,name="Révision",baseDate=Dates.S(new DateTime(today.Year-1,7,1)),baselineBy="Atelier",months=24,budget=100,active=true});
   SelfTest.Do(s,admin,"job",new Job{asset=fire.id,rule=s.Db.data.rules.Single(r=>r.asset==fire.id).id,name="Révision",date=Dates.S(new DateTime(today.Year,12,31)),amount=90,status="Programmé"});
   var budget=Engine.Budget(s.Db.data,today.Year+1,today).events.Where(e=>e.asset==fire.id).ToList();
   // The job of 90 on 31 December this year leaves next year's single event estimated at 100 on 1
   // July.
   ok(budget.Count==1&&budget[0].origin=="Estimé"&&budget[0].amount==100&&budget[0].date==new DateTime(today.Year+1,7,1),"budget de l’année suivante : intervention de cette année sans retrait de l’estimation");
  });}
 }

 public static class ContractTests {
  public static int Run(){return SelfTest.Run("contrats",(root,ok)=>{
   SiteUser admin;var s=SelfTest.Site(root,out admin);DateTime today=DateTime.Today;var a=SelfTest.Add(s,admin,"Chariot","CH-1","Manutention");
   // A rental ending in 10 days, within the 14-day lead the alert check assumes.
   SelfTest.Do(s,admin,"contract",new FleetContract{asset=a.id,kind="Location",reference="LOC-1",start=SelfTest.Day(-300),end=SelfTest.Day(10)});
   var c=s.Db.data.contracts.Single();
   // The server assigns a 32-character id, and a reloaded site finds the reference.
   ok(c.id.Length==32&&new SiteService(root).Db.data.contracts.Single().reference=="LOC-1","contrat enregistré avec un identifiant serveur");
   // A start after the end and a missing end are both refused, leaving the single stored contract.
   ok(SelfTest.Refusal(()=>SelfTest.Do(s,admin,"contract",new FleetContract{asset=a.id,kind="Entretien",start=SelfTest.Day(5),end=SelfTest.Day(1)})).Contains("Date de début")&&SelfTest.Refusal(()=>SelfTest.Do(s,admin,"contract",new FleetContract{asset=a.id,kind="Entretien"})).Contains("échéance")&&s.Db.data.contracts.Count==1,"contrat sans échéance ou aux dates inversées refusé");
   // Insurance expired yesterday and warranty ending in 100 days.
   SelfTest.Do(s,admin,"contract",new FleetContract{asset=a.id,kind="Assurance",end=SelfTest.Day(-1)});SelfTest.Do(s,admin,"contract",new FleetContract{asset=a.id,kind="Garantie",end=SelfTest.Day(100)});
   var events=FleetContracts.Events(s.Db.data,today).Select(e=>s.Json.Serialize(e)).ToList();
   // Events drops the expired insurance, leaving two: the rental first with 10 days left, then the
   // warranty.
   ok(events.Count==2&&events[0].Contains("\"contract\":\""+c.id+"\"")&&events[0].Contains("\"days\":10")&&events[1].Contains("Garantie"),"échéances à venir des contrats, la plus proche d’abord");
   var alerts=Anticipation.Evaluate(s.Db.data,today).alerts.Where(x=>x.contract!="").ToList();
   // Expired insurance is late; the rental, 10 days out, is to anticipate with preparation at
   // today+10−14; the warranty beyond the lead raises nothing.
   ok(alerts.Count==2&&alerts[0].level=="En retard"&&alerts[1].level=="À anticiper"&&alerts[1].contract==c.id&&alerts[1].prepareBy==today.AddDays(10-14),"alertes : contrat échu, contrat dans le délai d’anticipation");
   // The contract is saved with its document, and a refused upload takes both back.
   var upload=new{asset=a.id,name="contrat.txt",data=Convert.ToBase64String(Encoding.UTF8.GetBytes("Contrat de maintenance CH-1")),contractUpdate=new FleetContract{asset=a.id,kind="Entretien",end=SelfTest.Day(200)}};
   // contractUpdate makes the upload save a new contract, and the document points to it.
   SelfTest.Do(s,admin,"upload",upload);var doc=s.Db.data.documents.Single();var saved=s.Db.data.contracts.Single(x=>x.id==doc.contract);
   // The stored file hashes to the document's recorded SHA-256.
   ok(saved.kind=="Entretien"&&doc.type=="Contrat Entretien"&&doc.asset==a.id&&Evidence.Hash(s.Files.SafeDocument(doc.file.path))==doc.sha256,"document de contrat importé et lié à son contrat");
   int files=Directory.GetFiles(Path.Combine(root,"documents")).Length;
   // The same file again is refused as already imported; the contract count stays at four and no
   // new file is left in the documents folder.
   ok(SelfTest.Refusal(()=>SelfTest.Do(s,admin,"upload",upload)).Contains("déjà été importé")&&s.Db.data.contracts.Count==4&&Directory.GetFiles(Path.Combine(root,"documents")).Length==files,"import refusé : contrat et fichier annulés ensemble");
   // Naming the first contract while sending a contract update is refused.
   ok(SelfTest.Refusal(()=>SelfTest.Do(s,admin,"upload",new{asset=a.id,name="contrat.txt",data=upload.data,contract=c.id,upload.contractUpdate})).Contains("Contrat associé incorrect"),"document lié à un autre contrat que celui enregistré refusé");
   // A contract document cannot be moved to another asset.
   ok(SelfTest.Refusal(()=>SelfTest.Do(s,admin,"document",new DocumentRecord{id=doc.id,asset=SelfTest.Add(s,admin,"Autre","CH-2","Manutention").id})).Contains("associé à son matériel"),"document de contrat gardé sur son matériel");
  });}
 }

 public static class LoadChecks {
  public static int Run(){return SelfTest.Run("charge",(root,ok)=>{
   SiteUser admin;var s=SelfTest.Site(root,out admin);DateTime today=DateTime.Today;var d=s.Db.data;
   // Some hundreds of assets, follow-ups and readings, as imports leave them.
   for(int i=0;i<300;i++){bool road=i%2==0;var a=new Asset{name="Matériel "+i,refCode="M-"+i,category=road?"VL":"Manutention",avgKm=road&&i%4==0?60:(double?)null,avgHours=!road&&i%3==0?6:(double?)null};d.assets.Add(a);
    d.rules.Add(new Rule{asset=a.id,name="Entretien",kind="Entretien constructeur",baseDate=SelfTest.Day(-200),baselineBy="Atelier",months=12,km=road?15000:(double?)null,baseKm=road?10000+i:(double?)null,hours=road?(double?)null:500,baseHours=road?(double?)null:1000+i,budget=150,active=true});
    // Three readings per asset 30 days apart, shifted by i%7 days, giving 900 in all.
    for(int k=3;k>0;k--)d.readings.Add(new Reading{asset=a.id,date=SelfTest.Day(-30*k+i%7),km=road?10000+i+(4-k)*1500:(double?)null,hours=road?(double?)null:1000+i+(4-k)*90});}
   s.Persist("Chargement d’essai",admin.name);
   // Takes the snapshot with or without the usage cache, round-trips it through JSON and keeps
   // four sections as one string for exact comparison.
   Func<bool,string> due=cache=>{var snap=(Dictionary<string,object>)s.Json.DeserializeObject(s.Json.Serialize(s.Snapshot(admin,cache)));return s.Json.Serialize(new[]{snap["due"],snap["allocation"],snap["uses"],snap["budget"]});};
   string cached=due(true);
   ok(cached==due(false)&&cached.Contains("Projection estimée")&&cached.Contains("Limite calendaire"),"mêmes échéances avec et sans le cache d’usage sur "+d.assets.Count+" matériels");
   var reopened=new SiteService(root);
   // A reload from the folder must serialize identically and hold all 900 readings, 300 assets ×
   // 3.
   ok(reopened.Json.Serialize(reopened.Db)==s.Json.Serialize(s.Db)&&reopened.Db.data.readings.Count==900,"site rechargé à l’identique depuis son dossier");
  });}
 }
}
