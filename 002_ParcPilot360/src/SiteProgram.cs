/*
 * Starts the program as a one-shot command-line tool, a local demonstration server, or the
 * long-running site server. Main first matches the argument shapes. If none match, it takes a
 * session-wide mutex, makes sure accounts exist through the setup or recovery dialogs, starts the
 * HTTPS listener and runs a tray-icon message loop. Two WinForms timers share that loop. One polls
 * a named event for account-reset requests, and the other runs backups and anticipation alerts
 * every minute. All of them work on one SiteService instance, and the alert check holds its Gate
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;

namespace ParcPilot360 {
 public static class SiteProgram {
  /// <summary>
  /// Builds a demonstration site in a temp folder and serves it over plain HTTP on loopback port
  /// 8444. Sleep(-1) blocks forever, so the return after it is never reached.
  /// </summary>
  public static int Preview() {
   string d=Path.Combine(Path.GetTempPath(),"ParcPilot360V5-preview");
   SiteService app=new SiteService(d);
   FollowupRepair.Ensure(app);
   // Seeding runs only while the user list is empty, so later runs reuse the existing preview
   // data. Only four of the default types stay enabled. The result of Login is passed to
   // Authenticate to get the acting user.
   if(app.Db.users.Count==0){List<TypeProfile> ts=SiteService.Defaults();foreach(var t in ts) t.enabled=new[]{"VL","Poids lourd marchandises","Manutention","Extincteur"}.Contains(t.name);app.Initialize("Dépôt Horizon — démonstration fictive","demo","Camille Martin","DemoLocal2026!",ts);SiteUser u=app.Authenticate(app.Login("demo","DemoLocal2026!","preview"));
    Asset[] ras=new[]{new Asset{name="Utilitaire atelier",refCode="AA-123-BB",category="VL"},new Asset{name="Camion de livraison",refCode="CC-456-DD",category="Poids lourd marchandises"},new Asset{name="Chariot dépôt",refCode="MH001",category="Manutention"},new Asset{name="Extincteur accueil",refCode="EXT001",category="Extincteur"}};
    // Each asset goes through the JSON serializer and back to become the dictionary payload that
    // Action takes. The revision is read from Db on every call, so each request carries the
    // current value.
    foreach(Asset a in ras){app.Action(u,new SiteRequest{revision=app.Db.revision,action="asset",data=app.Json.Deserialize<Dictionary<string,object>>(app.Json.Serialize((object)a))});}
    // Every asset then in the data gets a 12-month rule with a budget of 180 from the same base
    // date. Assets in the extinguisher category get the annual-check name and all others the
    // periodic-upkeep name.
    foreach(Asset a in app.Db.data.assets){Rule r=new Rule{asset=a.id,name=a.category=="Extincteur"?"Vérification annuelle":"Entretien périodique",baseDate="2025-11-01",baselineBy=u.name,months=12,budget=180,active=true};app.Action(u,new SiteRequest{revision=app.Db.revision,action="rule",data=app.Json.Deserialize<Dictionary<string,object>>(app.Json.Serialize((object)r))});}
   }SiteHttp h=new SiteHttp(app,"http://127.0.0.1:8444/",Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"interface.html"),true);h.Start();Console.WriteLine("Preview http://127.0.0.1:8444/");System.Threading.Thread.Sleep(-1);return 0;
  }
  [STAThread]
  public static int Main(string[] args) {
   // Output for test, verify and record modes is UTF-8 without a byte-order mark, so accented text
   // prints and captured output has no leading BOM.
   if(args.Any(x=>x.StartsWith("--test-")||x.StartsWith("--verify-")||x.StartsWith("--record-"))) Console.OutputEncoding=new UTF8Encoding(false);
   if(args.Length==2&&args[0]=="--verify-recovery-copy") return RecoveryArchive.VerifyLive(args[1]);
   if(args.Length==3&&args[0]=="--restore-archive"){RecoveryArchive.RestoreToNewFolder(args[1],args[2]);Console.WriteLine("OK : site restauré dans un nouveau dossier.");return 0;}
   if(args.Length==2&&args[0]=="--verify-backup") {ProfessionalTools.Verify(args[1]);Console.WriteLine("OK : archive complète lisible et empreintes vérifiées.");return 0;}
   // Decimal arguments are parsed with the invariant culture, so "2.5" is read the same way under
   // a French locale. A malformed number throws out of Main.
   if(args.Length==2&&args[0]=="--record-repair-identifiers") return FollowupRepair.Record(args[1]); if(args.Length==5&&args[0]=="--record-usage") return UsageSetup.Record(args[1],args[2],double.Parse(args[3],System.Globalization.CultureInfo.InvariantCulture),int.Parse(args[4])); if(args.Contains("--test-contracts")) return ContractTests.Run(); if(args.Contains("--test-load")) return LoadChecks.Run(); if(args.Contains("--test-road")) return RoadPlanningTests.Run(); if(args.Length==6&&args[0]=="--record-hours-followup") return MaintenanceSetup.Record(args[1],args[2],args[3],double.Parse(args[4],System.Globalization.CultureInfo.InvariantCulture),double.Parse(args[5],System.Globalization.CultureInfo.InvariantCulture));
   // Reads a live data folder and only prints. It shows site counts, then for each active rule the
   // hour and km thresholds, the status and the estimated date, or "inconnue" when there is none.
   if(args.Length==2&&args[0]=="--verify-live-anticipation"){var s=new SiteService(args[1]);var rep=Anticipation.Evaluate(s.Db.data,DateTime.Today);Console.WriteLine("OK : pays "+s.Db.data.company.country+", matériels "+s.Db.data.assets.Count+", suivis "+rep.monitored+", alertes "+rep.alerts.Count+", comptes conservés "+s.Db.users.Count);foreach(var r in s.Db.data.rules.Where(r=>r.active)){var n=Engine.Next(s.Db.data,r,DateTime.Today);Console.WriteLine("Suivi "+r.id+" : seuil heures "+n.targetHours+", seuil km "+n.targetKm+", état "+n.status);Console.WriteLine("Date estimée/limite : "+(n.date.HasValue?Dates.S(n.date.Value):"inconnue"));}return 0;}
   if(args.Contains("--test-anticipation")) return AnticipationTests.Run(); if(args.Contains("--test-recovery")) return AccountRecoveryTests.Run(); if(args.Contains("--test-site")) return SiteTests.Run(); if(args.Contains("--preview-site")) return Preview();
   // The server's data root is under the user's local application data.
   Application.EnableVisualStyles();string d=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ParcPilot360Site");
   try {
    // When created is false, another process in this session already owns the mutex. This start
    // then only opens the client application, unless it was launched with --startup, and exits
    // with 0.
    bool created;using(var mutex=new System.Threading.Mutex(true,@"Local\ParcPilot360SiteServer",out created)) {
     if(!created){if(!args.Contains("--startup")) System.Diagnostics.Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ParcPilot360_Application.exe"));return 0;}
     SiteService service=new SiteService(d);FollowupRepair.Ensure(service);
     if(args.Contains("--reset-accounts")) service.BeginAccountReset();
     if(service.Db.users.Count==0){
      // No users but a non-empty site name means the accounts were removed after setup, so the
      // recovery dialog is shown. Otherwise the first-time setup runs. Cancelling either one exits
      // before any listener starts.
      if(service.Db.site!="") {using(AccountRecoveryForm reset=new AccountRecoveryForm(service)) {if(reset.ShowDialog()!=DialogResult.OK) return 0;}} else {using(SetupForm setup=new SetupForm(service)) {if(setup.ShowDialog()!=DialogResult.OK) return 0;}}
     }
     // The "+" prefix listens on port 8443 for any host name. Other PCs reach it by machine name,
     // as the tray menu explains.
     SiteHttp http=new SiteHttp(service,"https://+:8443/",Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"interface.html"),false);http.Start();
     if(args.Contains("--open-browser")) System.Diagnostics.Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ParcPilot360_Application.exe"));
     var tray=new NotifyIcon{Icon=System.Drawing.SystemIcons.Application,Text="ParcPilot360 — serveur du site actif",Visible=true};
     try{var menu=new ContextMenuStrip();menu.Items.Add("Ouvrir ParcPilot360",null,(s,e)=>System.Diagnostics.Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ParcPilot360_Application.exe")));
     menu.Items.Add("Adresse pour les autres PC",null,(s,e)=>MessageBox.Show("https://"+Environment.MachineName+":8443/\nLe serveur doit rester allumé. Installez le certificat du site sur chaque poste."));
     menu.Items.Add("Réinitialiser les comptes",null,(s,e)=>{if(MessageBox.Show("Supprimer tous les comptes et recréer un administrateur ?\nLes matériels et documents seront conservés.","ParcPilot360",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;service.BeginAccountReset();using(AccountRecoveryForm recovery=new AccountRecoveryForm(service)){recovery.ShowDialog();}});
     menu.Items.Add("Arrêter le serveur",null,(s,e)=>Application.ExitThread());
     // The event name carries the current user's SID (the account name where the platform gives no
     // SID), so only a process under the same account can ask this server to reset accounts.
     string account;try{account=WindowsIdentity.GetCurrent().User.Value;}catch(NotImplementedException){account=WindowsIdentity.GetCurrent().Name;}
     string trigger="Local\\ParcPilot360Recovery-"+account;
     // AutoReset makes each Set from another process produce exactly one prompt.
     var reset=new System.Threading.EventWaitHandle(false,System.Threading.EventResetMode.AutoReset,trigger);
     // The event is polled with a zero timeout once a second on the UI thread, so the confirmation
     // and recovery dialogs run inside the message loop.
     var timer=new Timer{Interval=1000};timer.Tick+=delegate{ if(reset.WaitOne(0)){ if(MessageBox.Show("Supprimer les anciens comptes et créer un nouvel administrateur ?\nLe site, les matériels et les documents seront conservés.","Réinitialiser les accès",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes){service.BeginAccountReset(); using(AccountRecoveryForm recovery=new AccountRecoveryForm(service)) {recovery.ShowDialog();}}}};timer.Start();
     // lastAlert and lastBackupError keep the same condition from showing a balloon every minute.
     var monitor=new Timer{Interval=60000};string lastAlert="",lastBackupError="";
     Action checkAlerts=delegate{try{
      // A failed backup shows a balloon only when its message differs from the last one. The error
      // is always written to a file in the root, and a failure to write that file is ignored.
      ProfessionalTools.Backup(service,true);lastBackupError="";
     }catch(Exception bex){if(lastBackupError!=bex.Message){lastBackupError=bex.Message;tray.BalloonTipTitle="ParcPilot360 — sauvegarde à vérifier";tray.BalloonTipText="La sauvegarde automatique n’a pas abouti. Consultez Diagnostic et sauvegardes.";tray.ShowBalloonTip(10000);}try{System.IO.File.WriteAllText(System.IO.Path.Combine(service.Root,"sauvegarde-erreur.txt"),DateTime.UtcNow.ToString("o")+" : "+bex.Message);}catch{}};
     // Runs on a clone under the Gate lock. It drops rules whose asset category is not an enabled
     // type, so disabled categories never raise alerts. The signature joins today's date with each
     // alert key and level. It is stored in a file, so a restart on the same day with the same
     // alerts shows no new balloon, while a new day or a changed alert set shows one. Any
     // exception is swallowed.
     try{lock(service.Gate){var visible=service.Clone(service.Db.data);visible.rules.RemoveAll(r=>!service.Db.types.Any(t=>t.enabled&&visible.assets.Any(a=>a.id==r.asset&&a.category==t.name)));var report=Anticipation.Evaluate(visible,DateTime.Today);string signature=Dates.S(DateTime.Today)+":"+string.Join(";",report.alerts.Select(a=>a.key+":"+a.level));string path=Path.Combine(service.Root,"anticipation-notification.txt");if(lastAlert==""&&File.Exists(path)) lastAlert=File.ReadAllText(path);if(report.alerts.Count>0&&signature!=lastAlert){tray.BalloonTipTitle="ParcPilot360 — actions à anticiper";tray.BalloonTipText=report.alerts.Count+" suivi(s) demandent votre attention. Ouvrez À préparer pour préparer les interventions.";tray.ShowBalloonTip(10000);File.WriteAllText(path,signature);lastAlert=signature;}}}catch{}};
     // The check runs once at once and then every 60 seconds.
     monitor.Tick+=delegate{checkAlerts();};monitor.Start();checkAlerts();
     tray.ContextMenuStrip=menu;tray.DoubleClick+=(s,e)=>System.Diagnostics.Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ParcPilot360_Application.exe"));
     // Application.Run has no form and returns only when the stop menu item calls ExitThread. Then
     // the timers and the event are released, and the icon is hidden before the HTTP listener
     // stops.
     Application.Run();monitor.Stop();monitor.Dispose();timer.Stop();timer.Dispose();reset.Dispose();tray.Visible=false;
     }finally{tray.Dispose();}http.Stop();}
    return 0;
   }catch(Exception ex){MessageBox.Show("Le serveur n’a pas démarré : "+ex.Message+"\nRelancez l’assistant Installer ParcPilot360 pour vérifier la connexion du site.");return 1;}
  }
 }
}
