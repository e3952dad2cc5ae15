/*
 * Validates and stores maintenance definitions: reusable interval models per equipment type,
 * manufacturer service rules edited from one asset's sheet, and a command-line path that records
 * one hours-based service rule straight into the site data. Each path throws an exception with a
 * French user message at the first failed check, before the list is changed for that item.
 * MaintenanceModels works on SiteService data after an admin check, and MaintenancePlanning works
 * on a State passed in by the caller. MaintenanceSetup opens the site itself, persists the result,
 * and runs only when it can take the named mutex.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Globalization;
using Microsoft.Win32;
using UglyToad.PdfPig;
using Microsoft.Web.WebView2.WinForms;

namespace ParcPilot360 {
 /// <summary>
 /// A null interval means that counter is not tracked; Save requires at least one of km, hours or
 /// months to be above zero.
 /// </summary>
 public class MaintenanceModel { public System.Nullable<double> km; public System.Nullable<double> hours; public System.Nullable<double> months; public string id = ""; public string name = ""; public string category = ""; public string source = ""; }
 public static class MaintenanceModels {
  /// <summary>
  /// Comparisons such as model.km &gt; 0 are false for null, so a model with only months = 12
  /// passes the at-least-one check. Months must be whole and at most 1200. A km interval needs the
  /// type to list a "km" field or belong to the road-vehicle family, and hours work the same way
  /// with the handling family. An empty id gets a fresh one before the duplicate check, which
  /// compares names case-insensitively within the category, so "Vidange" and "vidange" clash. A new
  /// model is refused once 200 exist, while an update replaces the model in place.
  /// </summary>
  public static void Save(SiteService s, SiteUser actor, MaintenanceModel model) { s.Admin(actor); if (string.IsNullOrWhiteSpace(model.name) || !s.Db.types.Any(t => t.name == model.category && t.enabled)) throw new Exception("Choisissez un nom et un type de matériel actif."); if (!((model.km > 0) || (model.hours > 0) || (model.months > 0))) throw new Exception("Renseignez au moins un intervalle d’entretien."); foreach (var n in new System.Nullable<double>[] { model.km, model.hours, model.months }) if (n.HasValue && (double.IsNaN(n.Value) || double.IsInfinity(n.Value) || n.Value < 0)) throw new Exception("Intervalle invalide."); if (model.months.HasValue && (model.months.Value != Math.Truncate(model.months.Value) || model.months.Value > 1200)) throw new Exception("Intervalle en mois invalide."); var t = s.Db.types.First(x => x.name == model.category); if (((model.km > 0) && t.fields.Contains("km") == false && t.family != "Véhicules routiers") || ((model.hours > 0) && t.fields.Contains("hours") == false && t.family != "Engins et manutention")) throw new Exception("Ce type ne suit pas le compteur choisi."); if (model.id == "") model.id = Dates.Id(); if (s.Db.data.models.Any(m => m.id != model.id && m.category == model.category && m.name.Equals(model.name, StringComparison.OrdinalIgnoreCase))) throw new Exception("Ce modèle existe déjà pour ce type."); int i = s.Db.data.models.FindIndex(m => m.id == model.id); if (i < 0) { if (s.Db.data.models.Count >= 200) throw new Exception("Nombre maximal de modèles atteint."); s.Db.data.models.Add(model); } else s.Db.data.models[i] = model; }
 }
 public static class MaintenancePlanning {
  /// <summary>
  /// Up to 30 inputs for one asset: an empty id creates a new manufacturer-service rule, and any
  /// other id must name this asset's rule of that kind that is not tied to a road control and not
  /// required by Regulation.
  /// </summary>
  public static void Save(State s, Asset a, List<Rule> incoming, string actor) {
   if (incoming == null || incoming.Count > 30) throw new Exception("Liste de révisions invalide.");
   var seen = new HashSet<string>();
   foreach (var input in incoming) {
    Rule existing = input.id == "" ? null : s.rules.FirstOrDefault(x => x.id == input.id);
    if (input.id != "" && existing == null) throw new Exception("Suivi introuvable.");
    if (existing != null && (existing.asset != a.id || existing.roadControl != "" || Regulation.Required(existing) || existing.kind != "Entretien constructeur")) throw new Exception("Ce suivi ne peut pas être modifié comme une révision courante.");
    // Only existing ids are tracked, so one rule cannot be edited twice in a list; new rules
    // always get fresh ids.
    if (existing != null && !seen.Add(existing.id)) throw new Exception("Révision répétée dans la fiche.");
    // An existing rule is cloned through a JSON round trip so the edits land on a copy, and the
    // stored rule is replaced only after the checks below pass.
    var r = existing == null ? new Rule { id = Dates.Id(), asset = a.id, kind = "Entretien constructeur" } : new JavaScriptSerializer().Deserialize<Rule>(new JavaScriptSerializer().Serialize(existing));
    r.name = input.name; r.baseDate = input.baseDate; r.baseKm = input.baseKm; r.km = input.km; r.baseHours = input.baseHours; r.hours = input.hours; r.months = input.months; r.source = input.source; r.baselineBy = actor; r.active = true;
    if (!(Dates.P(r.baseDate) != null && Dates.P(r.baseDate) <= DateTime.Today)) throw new Exception("Révision : renseignez la dernière date connue, passée ou aujourd’hui.");
    // A counter interval needs its baseline, so km = 15000 with baseKm null is refused.
    if (((r.km > 0) && r.baseKm == null) || ((r.hours > 0) && r.baseHours == null)) throw new Exception("Révision : renseignez le compteur lors de la dernière visite.");
    Engine.ValidateRule(s, r); Regulation.ValidateRule(s, r);
    // The baseline date and counters are checked as a reading of this asset, passing the rule's
    // id.
    Engine.ValidateReading(s, new Reading { asset = a.id, date = r.baseDate, km = r.baseKm, hours = r.baseHours }, "", r.id, true);
    int index = s.rules.FindIndex(x => x.id == r.id);
    if (index < 0) s.rules.Add(r); else s.rules[index] = r;
   }
  }
 }
 public static class MaintenanceSetup {
  public static int Record(string root, string reference, string lastDate, double lastHours, double interval) {
   // WaitOne(0) tries without waiting, so if another process holds this named mutex the command
   // stops with the server-must-be-stopped message.
   using (var mutex = new Mutex(false, "Local\\ParcPilot360SiteServer")) {
    bool owned = false;
    // An abandoned mutex is still acquired by this thread, so it counts as owned and is released
    // in finally.
    try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
    if (!owned) throw new Exception("Le serveur doit être arrêté avant d’enregistrer cette référence locale.");
    try {
     var s = new SiteService(root);
     if (s.Db.users.Count == 0 || string.IsNullOrWhiteSpace(s.Db.site)) throw new Exception("Le site doit déjà être configuré.");
     // The reference must match one asset not marked retired, and zero or several matches are
     // refused.
     var matches = s.Db.data.assets.Where(a => a.refCode == reference && a.status != "Retiré").ToList();
     if (matches.Count != 1) throw new Exception("Le matériel demandé ne correspond pas à une fiche unique active.");
     var asset = matches[0];
     if (!(Dates.P(lastDate) != null && Dates.P(lastDate) <= DateTime.Today && interval > 0)) throw new Exception("Dernière date ou intervalle invalide.");
     var existing = s.Db.data.rules.FirstOrDefault(r => r.asset == asset.id && r.active && r.kind == "Entretien constructeur" && r.hours > 0);
     // Rerunning with the same date, counter and interval returns 0 without adding a rule, while
     // any other active hours rule blocks creation.
     if (existing != null) { if (existing.baseDate == lastDate && existing.baseHours == lastHours && existing.hours == interval) { Console.WriteLine("OK : suivi déjà enregistré, aucun doublon."); return 0; } throw new Exception("Un suivi horaire actif existe déjà : vérifiez ses références dans l’application."); }
     var r = new Rule { id = Dates.Id(), asset = asset.id, name = "Entretien périodique du gerbeur", kind = "Entretien constructeur", baseDate = lastDate, baseHours = lastHours, hours = interval, baselineBy = Environment.UserName + " — information communiquée dans la conversation", country = s.Db.data.company.country, source = "Dernière réalisation et intervalle communiqués par l’utilisateur.", scope = "Intervalle d’entretien fourni par l’utilisateur, à rapprocher de la notice constructeur. Les contrôles obligatoires sont à qualifier séparément.", active = true };
     Engine.ValidateRule(s.Db.data, r);
     Engine.ValidateReading(s.Db.data, new Reading { asset = asset.id, date = lastDate, hours = lastHours }, "", "", false);
     // The serialized rule becomes the change description, recorded with the OS user name.
     s.Db.data.rules.Add(r); s.Persist("Création du suivi depuis les informations fournies : " + s.Json.Serialize(r), Environment.UserName);
     var due = Engine.Next(s.Db.data, r, DateTime.Today);
     // Only targetHours of the due point is printed, as returned by Engine.Next for today.
     Console.WriteLine("OK : dernière réalisation " + Dates.Display(lastDate) + ", compteur " + lastHours.ToString(CultureInfo.InvariantCulture) + " h, intervalle " + interval.ToString(CultureInfo.InvariantCulture) + " h, seuil " + due.targetHours + " h.");
     return 0;
    } finally { if (owned) mutex.ReleaseMutex(); }
   }
  }
 }
 public class QualityItem { public int count; public string level = ""; public string title = ""; public string detail = ""; }
}
