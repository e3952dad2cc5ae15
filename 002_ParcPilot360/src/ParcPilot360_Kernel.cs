/*
 * Holds the reference data and small helpers for a French maintenance planner. Catalog groups
 * asset categories into families, lists maintenance kinds and quote-to-completion statuses, and
 * decides which rules need a favorable outcome. Dates formats and parses ISO dates and euro
 * amounts. Use, Due and Event carry the per-asset and per-deadline data, and Forecast totals event
 * amounts by origin.
 */
using System;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using UglyToad.PdfPig;

namespace ParcPilot360 {
 public static class Catalog {
  /// <summary>
  /// Maps each family name to its categories. Family searches these lists to classify an asset
  /// whose family is empty.
  /// </summary>
  public static readonly Dictionary<string,string[]> Families=new Dictionary<string,string[]>(){
   {"Véhicules routiers",new[]{"VL","Utilitaire","Poids lourd marchandises","Transport collectif","Remorque","Véhicule frigorifique","Remorque frigorifique"}},
   {"Engins et manutention",new[]{"Manutention","Chantier","Levage","Groupe frigorifique"}},
   {"Stockage",new[]{"Rack"}},{"Incendie",new[]{"Extincteur","RIA","Détection incendie / SSI","Alarme incendie","Désenfumage","Sprinklers / extinction automatique","Porte coupe-feu","Poteau / bouche incendie","Exercice évacuation"}},
   {"Sécurité",new[]{"Éclairage de sécurité / BAES","Issue de secours","Installation électrique","Alarme intrusion","Vidéosurveillance","Contrôle accès","Détection gaz","Protection collective","EPI / antichute","Autre système de sécurité"}},{"Autres",new[]{"Autre"}}};
  /// <summary>
  /// An explicit categoryFamily wins if it is not empty. Otherwise the first family listing the
  /// category is used, so an empty family with category "Rack" gives "Stockage". An unlisted
  /// category gives a default pair with a null Key, which ?? turns into "Autres".
  /// </summary>
  public static string Family(Asset a)=>a.categoryFamily!=""?a.categoryFamily:Families.FirstOrDefault(x=>x.Value.Contains(a.category)).Key??"Autres";
  /// <summary>
  /// Only the road-vehicle and handling/site-machinery families count as metered. Family is
  /// evaluated up to twice per call.
  /// </summary>
  public static bool Metered(Asset a)=>Family(a)=="Véhicules routiers" || Family(a)=="Engins et manutention";
  public static readonly string[] Kinds={"Entretien constructeur","Contrôle réglementaire","Inspection racks","Pneumatiques","Maintenance incendie","Essai de sécurité","Exercice évacuation","Inspection sécurité","Autre"};
  public static readonly string[] Statuses={"Devis demandé","Devis reçu","Devis accepté","Programmé","Réalisé","Annulé"};
  /// <summary>
  /// Exact, case-sensitive match of r.kind against five of the Kinds strings. "Pneumatiques",
  /// "Entretien constructeur", "Exercice évacuation" and "Autre" give false.
  /// </summary>
  public static bool RequireFavorable(Rule r)=>new[]{"Contrôle réglementaire","Inspection racks","Maintenance incendie","Essai de sécurité","Inspection sécurité"}.Contains(r.kind);
  /// <summary>
  /// Each row holds four strings: a label, a numeric string, a reference and a note.
  /// </summary>
  public static readonly string[][] Sources={
   new[]{"CT VL — renouvellement favorable","24","https://www.service-public.gouv.fr/particuliers/vosdroits/F2878","Renouvellement favorable ; premier contrôle et exceptions à qualifier."},
   new[]{"CT poids lourd marchandises","12","https://entreprendre.service-public.gouv.fr/vosdroits/F22299","PTAC, usage et exemptions à qualifier."},
   new[]{"CT transport collectif","6","https://entreprendre.service-public.gouv.fr/vosdroits/F22299","Catégorie et nombre de places à qualifier."},
   new[]{"VGP — qualification individuelle","0","https://www.legifrance.gouv.fr/loda/article_lc/LEGIARTI000006680469","3, 6 ou 12 mois selon appareils et usage ; aucune application universelle."},
   new[]{"Essais et exercices incendie","6","https://www.legifrance.gouv.fr/codes/article_lc/LEGIARTI000024769386","Champ de la consigne incendie et régime du site à vérifier."},
   new[]{"Extincteurs — maintenance","0","https://www.inrs.fr/media.html?refINRS=ED+6054","Périodicité selon régime, notices, prescriptions et normes applicables."},
   new[]{"Installations électriques","0","https://www.legifrance.gouv.fr/codes/article_lc/LEGIARTI000022765070/","Code du travail R4226-16 et arrêté du 26 décembre 2011 ; conditions à qualifier."},
   new[]{"ERP — sécurité incendie","0","https://www.legifrance.gouv.fr/codes/section_lc/JORFTEXT000000290033/LEGISCTA000020317753/","MS 72 à MS 75 : type, catégorie, équipements et autres dispositions à vérifier."},
   new[]{"Rayonnages","0","https://www.inrs.fr/media.html?refINRS=ED+771","Inspections selon risques, notice et recommandations ; distinctes des VGP."},
   new[]{"VGE — après sinistre","0","https://www.service-public.gouv.fr/particuliers/vosdroits/F34107","Procédure après sinistre, expertise et immobilisation ; pas un contrôle récurrent."},
   new[]{"Frigorifiques — conformité ATP / nationale","0","https://atp.cemafroid.fr/reglementation","Transport, attestation, classe et validité à vérifier sur chaque engin ; ne pas confondre CT et conformité thermique."},
   new[]{"Synthèse des vérifications","0","https://www.inrs.fr/media.html?refINRS=ED+828","Distinguer obligations légales, normes, recommandations et contrats."}
  };
 }
 public static class Dates {
  public static string S(DateTime d)=>d.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
  /// <summary>
  /// Parsing is strict. Null, empty, single-digit month or day, or any trailing time all give null
  /// rather than throwing.
  /// </summary>
  public static DateTime? P(string x){DateTime d; return DateTime.TryParseExact(x,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out d)?(DateTime?)d:null;}
  /// <summary>
  /// The "/" in this format is the current culture's date separator, because no culture is passed.
  /// Unparseable input shows "Non renseigné".
  /// </summary>
  public static string Display(string x){var d=P(x);return d.HasValue?d.Value.ToString("dd/MM/yyyy"):"Non renseigné";}
  /// <summary>
  /// Produces 32 lowercase hex digits without hyphens.
  /// </summary>
  public static string Id()=>Guid.NewGuid().ToString("N");
  /// <summary>
  /// Formats with no decimals and French digit grouping, then appends the euro sign.
  /// </summary>
  public static string Euro(decimal x)=>x.ToString("N0",CultureInfo.GetCultureInfo("fr-FR"))+" €";
 }
 /// <summary>
 /// daysPerWeek defaults to 7. The nullable fields stay null until a value is known.
 /// </summary>
 public class Use { public double? observedRate,operatorAverage,current,rate; public DateTime? date; public int count; public string rateSource=""; public int daysPerWeek=7; }
 /// <summary>
 /// Strings start empty and gaps starts as an empty list, so readers need no null checks. status
 /// starts as "À compléter".
 /// </summary>
 public class Due { public DateTime? date; public double? leftKm,leftHours,targetKm,targetHours,currentKm,currentHours,averageHours,averageKm; public string why="",status="À compléter"; public List<string> gaps=new List<string>(); public string averageSourceHours="",averageSourceKm="",legalStatus="",legalMessage=""; }
 /// <summary>
 /// A null amount marks an unknown cost. The Forecast sums treat it as zero and count it in
 /// Unknown.
 /// </summary>
 public class Event {public DateTime date; public decimal? amount; public string asset="",rule="",job="",name="",origin="",family=""; public bool overdue;}
 /// <summary>
 /// Total adds only the "Réalisé", "Engagé" and "Estimé" origins, so events with any other origin
 /// are left out. For example, amounts 100 "Réalisé", null "Estimé" and 50 "Autre" give Total 100
 /// and Unknown 1.
 /// </summary>
 public class Forecast{public List<Event> events=new List<Event>(); public List<string> warnings=new List<string>(); public decimal Actual=>Sum("Réalisé"); public decimal Committed=>Sum("Engagé"); public decimal Estimated=>Sum("Estimé"); public decimal Total=>Actual+Committed+Estimated; public decimal Sum(string kind)=>events.Where(e=>e.origin==kind).Sum(e=>e.amount??0); public int Unknown=>events.Count(e=>!e.amount.HasValue);}
}
