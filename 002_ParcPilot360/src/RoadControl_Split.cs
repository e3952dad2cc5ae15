/*
 * Keeps each road vehicle's regulatory inspection history and turns it into two scheduled rules,
 * one for the periodic technical inspection (ct) and one for the complementary pollution check.
 * Set checks an edited history, and AfterJob updates one from a completed job. Both store it on
 * the asset and call Sync, which creates or rewrites the asset's rules from CtLimit, PollLimit and
 * PollStart. NotApplicable, Completed, LateCompletion and ValidateBooking read the same history to
 * switch rules off or refuse bookings. UsageSetup separately records a manual usage average, and
 * only when it can take a named local mutex at once.
 */
using System;
using System.Linq;

namespace ParcPilot360 {
/// <summary>
/// Dates are kept as strings read with Dates.P, and an empty string means not entered; both results
/// start as "Inconnu".
/// </summary>
public class RoadHistory {
    public string profile="",energy="",registrationCountry="",country="",firstRegistration="",lastCountervisit="";
    public string lastCt="",ctResult="Inconnu",ctExpiry="",lastPoll="",pollResult="Inconnu",pollExpiry="",pollApplicable="";
    public string source="",checkedBy="",checkedDate="";
    public bool qualified=false,standard=false,ctExempt=false,noPreviousCt=false;
}
public static class RoadControls {
    public const string LightSource="https://www.service-public.gouv.fr/particuliers/vosdroits/F2878";
    public const string VanSource="https://www.service-public.gouv.fr/particuliers/vosdroits/F33353";
    public const string HeavySource="https://entreprendre.service-public.gouv.fr/vosdroits/F22299";
    /// <summary>
    /// The empty profile is accepted, so an unqualified history may leave it unset; Set rejects it
    /// only once qualified is true.
    /// </summary>
    static string[] Profiles={"","M1","N1","TRM","TCP","TAXI","OTHER"};
    /// <summary>
    /// Falls back to the company country when the asset has no history or no registration country.
    /// Rules whose history country differs from this value stay inactive.
    /// </summary>
    public static string ExpectedCountry(State s,string aid){Asset a=s.assets.FirstOrDefault(x=>x.id==aid);return a!=null&&a.road!=null&&a.road.registrationCountry!=""?a.road.registrationCountry:s.company.country;}
    /// <summary>
    /// An empty value is allowed. Otherwise the date must parse with a year from 1900 to 2100, and
    /// when past is true it must not be after today.
    /// </summary>
    static void DateField(string value,string label,bool past){if(value=="")return;DateTime?d=Dates.P(value);if(!d.HasValue||d.Value.Year<1900||d.Value.Year>2100||(past&&d>DateTime.Today))throw new Exception(label+" : date invalide ou future.");}
    /// <summary>
    /// Returns "oui", "non" or "" (undecided). Outside France or for OTHER, the declared
    /// pollApplicable is used as is. Example: an N1 on "GO" first registered before 1980 gives
    /// "non", one registered later gives "oui", and an energy code not listed gives "".
    /// </summary>
    public static string Pollution(RoadHistory h){
        if(!h.qualified)return "";
        if(h.country!="FR"||h.profile=="OTHER")return h.pollApplicable;
        if(h.profile!="N1")return "non";
        if(new[]{"EL","GA","AC","H2","HE","HH"}.Contains(h.energy))return "non";
        DateTime?first=Dates.P(h.firstRegistration);
        if(h.energy=="ES"&&first.HasValue&&first<new DateTime(1972,10,1))return "non";
        if(h.energy=="GO"&&first.HasValue&&first<new DateTime(1980,1,1))return "non";
        return new[]{"ES","GO","HYBRIDE"}.Contains(h.energy)?"oui":"";
    }
    /// <summary>
    /// Checks run in order and throw on the first failure; a.road is replaced only after all pass.
    /// h itself is already changed (country, checker, date) if a qualification check throws.
    /// </summary>
    public static void Set(State s,Asset a,RoadHistory h,string actor){
        if(h==null||!Profiles.Contains(h.profile))throw new Exception("Choisissez le profil réglementaire du véhicule.");
        Tuple<string,string>[]dates={Tuple.Create(h.firstRegistration,"Première mise en circulation"),Tuple.Create(h.lastCt,"Dernier CT périodique"),
            Tuple.Create(h.lastPoll,"Dernier contrôle complémentaire pollution")};
        foreach(Tuple<string,string>d in dates)DateField(d.Item1,d.Item2,true);
        DateField(h.ctExpiry,"Limite indiquée sur le rapport CT",false);
        DateField(h.pollExpiry,"Limite indiquée pour la pollution",false);
        if(h.noPreviousCt&&h.lastCt!="")throw new Exception("Décochez premier CT : un dernier CT est renseigné.");
        if(h.lastCt!=""&&h.firstRegistration!=""&&Dates.P(h.lastCt)<Dates.P(h.firstRegistration))
            throw new Exception("Le CT ne peut pas précéder la première mise en circulation.");
        if(h.ctExpiry!=""&&h.lastCt!=""&&Dates.P(h.ctExpiry)<Dates.P(h.lastCt))
            throw new Exception("La limite du rapport CT précède le contrôle.");
        if(!new[]{"Favorable","Défavorable","Critique","Inconnu"}.Contains(h.ctResult)||
           !new[]{"Favorable","Défavorable","Inconnu"}.Contains(h.pollResult))throw new Exception("Résultat de contrôle invalide.");
        if(h.registrationCountry!=""&&!Regulation.Countries.ContainsKey(h.registrationCountry))throw new Exception("Pays d’immatriculation invalide.");
        // The country is worked out before the qualified checks because the foreign-country rule
        // below reads it.
        h.country=h.registrationCountry==""?s.company.country:h.registrationCountry;
        h.checkedBy=actor;h.checkedDate=Dates.S(DateTime.Today);
        Uri sourceUri;
        if(h.qualified){
            if(h.profile=="")throw new Exception("Précisez le profil avant de confirmer les conditions.");
            if(h.country!="FR"&&h.profile!="OTHER")throw new Exception("Pour un autre pays, utilisez le profil spécifique et les limites officielles du rapport.");
            if(h.profile!="OTHER"&&(!h.standard||h.ctExempt))throw new Exception("Confirmez le profil français ordinaire, sans usage particulier ni dispense ; sinon choisissez Autre / cas particulier.");
            if(h.profile=="OTHER"&&(!Uri.TryCreate(h.source,UriKind.Absolute,out sourceUri)||(sourceUri.Scheme!="https"&&sourceUri.Scheme!="http")))
                throw new Exception("Un cas particulier ou un autre pays nécessite une source officielle (URL).");
            if(h.profile=="OTHER"&&!new[]{"oui","non",""}.Contains(h.pollApplicable))throw new Exception("Précisez l’applicabilité de l’antipollution.");
        }
        a.road=h;
        // A critical result with a recorded CT immobilises the asset before the rules are rebuilt.
        if(h.ctResult=="Critique"&&h.lastCt!="")a.status="Immobilisé";
        Sync(s,a);
    }
    /// <summary>
    /// Returns the earlier of the computed and reported limits, or whichever one exists, or null
    /// when neither does. So a report stating an earlier day always wins.
    /// </summary>
    static DateTime? Earlier(DateTime? computed,string reported){
        DateTime?r=Dates.P(reported);
        return computed==null||r==null?(computed??r):(computed<r?computed:r);
    }
    /// <summary>
    /// Branch order matters. A critical French M1/N1 CT gives the CT day itself as the limit,
    /// unless the report is earlier. Any other non-favourable result, a foreign country or OTHER
    /// relies only on the report's limit.
    /// </summary>
    public static DateTime? CtLimit(RoadHistory h){
        if(!h.qualified||h.ctExempt)return null;
        DateTime? last=Dates.P(h.lastCt);
        if(h.ctResult=="Critique"&&last!=null&&h.country=="FR"&&new[]{"M1","N1"}.Contains(h.profile))
            return Earlier(last,h.ctExpiry);
        if(h.ctResult!="Favorable"&&last!=null)return Dates.P(h.ctExpiry);
        if(h.country!="FR"||h.profile=="OTHER")return Dates.P(h.ctExpiry);
        if(last!=null){
            // Example: a favourable M1 CT on the 10th gives 24 months later minus one day, so the
            // 9th of the same month two years on. TCP uses 6 months and TRM/TAXI 12.
            int intervalMonths=h.profile=="TCP"?6:(new[]{"TRM","TAXI"}.Contains(h.profile)?12:24);
            return Earlier(last.Value.AddMonths(intervalMonths).AddDays(-1),h.ctExpiry);
        }
        DateTime? first=Dates.P(h.firstRegistration);
        // A first CT for M1/N1 is due 48 months after first registration, less one day.
        if(h.noPreviousCt&&first!=null&&new[]{"M1","N1"}.Contains(h.profile))
            return Earlier(first.Value.AddMonths(48).AddDays(-1),h.ctExpiry);
        return Dates.P(h.ctExpiry);
    }
    /// <summary>
    /// No limit unless Pollution says "oui". A favourable French N1 CT gives 12 months minus one
    /// day, capped by the reported limit.
    /// </summary>
    public static DateTime? PollLimit(RoadHistory h){
        if(Pollution(h)!="oui")return null;
        DateTime? last=Dates.P(h.lastCt);
        if(h.country=="FR"&&h.profile=="N1"&&last!=null&&h.ctResult=="Favorable")
            return Earlier(last.Value.AddMonths(12).AddDays(-1),h.pollExpiry);
        return Dates.P(h.pollExpiry);
    }
    /// <summary>
    /// The pollution window opens 10 months after a favourable French N1 CT, about two months
    /// before the 12-month limit. In every other case it returns "".
    /// </summary>
    public static string PollStart(RoadHistory h){
        DateTime? last=Dates.P(h.lastCt);
        return h.country=="FR"&&h.profile=="N1"&&last!=null&&h.ctResult=="Favorable"?Dates.S(last.Value.AddMonths(10)):"";
    }
    /// <summary>
    /// True only for a qualified history whose country matches ExpectedCountry. For ct it needs the
    /// exemption, and for pollution a "non".
    /// </summary>
    public static bool NotApplicable(State s,Rule r){
        Asset a=s.assets.FirstOrDefault(x=>x.id==r.asset);RoadHistory h=a==null?null:a.road;
        return r.roadControl!=""&&h!=null&&h.qualified&&h.country==ExpectedCountry(s,a.id)&&(r.roadControl=="ct"?h.ctExempt:Pollution(h)=="non");
    }
    /// <summary>
    /// Only pollution rules can be completed. The check must be favourable and have been done on or
    /// after PollStart and strictly before the CT limit.
    /// </summary>
    public static bool Completed(State s,Rule r){
        if(r.roadControl!="pollution")return false;
        Asset a=s.assets.FirstOrDefault(x=>x.id==r.asset);if(a==null||a.road==null)return false;
        RoadHistory h=a.road;
        if(!h.qualified||h.country!=ExpectedCountry(s,a.id)||h.country!="FR"||h.profile!="N1"||h.pollResult!="Favorable")return false;
        DateTime? last=Dates.P(h.lastPoll),start=Dates.P(PollStart(h)),poll=PollLimit(h),ct=CtLimit(h);
        return last!=null&&start!=null&&poll!=null&&ct!=null&&last>=start&&last<ct;
    }
    /// <summary>
    /// A completion counts as late when the check still fell inside the cycle but after the
    /// pollution limit.
    /// </summary>
    public static bool LateCompletion(State s,Rule r){
        if(!Completed(s,r))return false;
        RoadHistory h=s.assets.First(a=>a.id==r.asset).road;
        DateTime? last=Dates.P(h.lastPoll),limit=PollLimit(h);
        return last!=null&&limit!=null&&last>limit;
    }
    /// <summary>
    /// Skips assets outside the road-vehicle family. It creates an empty history when none exists,
    /// so rules can always be built.
    /// </summary>
    public static void Sync(State s,Asset a){
        if(Catalog.Family(a)!="Véhicules routiers")return;
        RoadHistory h=a.road??new RoadHistory();a.road=h;
        foreach(string control in new[]{"ct","pollution"}){
            Rule r=s.rules.FirstOrDefault(existing=>existing.asset==a.id&&existing.roadControl==control);
            // A missing pollution rule is created only for N1, Utilitaire assets or a declared
            // "oui". An existing one is always refreshed.
            if(control=="pollution"&&r==null&&h.profile!="N1"&&a.category!="Utilitaire"&&h.pollApplicable!="oui")continue;
            if(r==null)r=new Rule(){id=Dates.Id(),asset=a.id};
            r.roadControl=control;
            r.name=control=="ct"?"Contrôle technique":"Contrôle complémentaire pollution";
            r.country=h.country==""?s.company.country:h.country;r.kind="Contrôle réglementaire";r.mandatory=true;
            // Interval fields are cleared so the rule is driven only by fixedDate.
            r.months=null;r.km=null;r.hours=null;r.baseKm=null;r.baseHours=null;
            r.baselineBy=h.checkedBy;r.checkedBy=h.checkedBy;r.checkedDate=h.checkedDate;
            r.validated=h.qualified?"oui":"non";
            r.source=h.profile=="OTHER"?h.source:h.profile=="N1"?VanSource:
                     (new[]{"TRM","TCP","TAXI"}.Contains(h.profile)?HeavySource:LightSource);
            r.scope="Profil déclaré "+h.profile+", pays "+r.country+", conditions confirmées par "+h.checkedBy+
                    ". Résultat CT : "+h.ctResult+". La limite la plus courte du calcul et du rapport est retenue.";
            DateTime? limit=control=="ct"?CtLimit(h):PollLimit(h);
            r.baseDate=control=="ct"?(h.lastCt!=""?h.lastCt:h.firstRegistration):h.lastCt;
            r.baselineKind=control=="ct"&&h.lastCt==""?"mise en circulation":(control=="pollution"?"CT périodique":"réalisation");
            // For a first French M1/N1 CT the window opens 42 months after first registration, six
            // months before the 48-month limit.
            r.windowStart=control!="pollution"&&h.noPreviousCt&&h.lastCt==""&&h.country=="FR"&&
                          new[]{"M1","N1"}.Contains(h.profile)&&Dates.P(h.firstRegistration)!=null?
                          Dates.S(Dates.P(h.firstRegistration).Value.AddMonths(42)):(control=="pollution"?PollStart(h):"");
            r.fixedDate=limit!=null?Dates.S(limit.Value):"";
            // A rule stays inactive without a qualified history, a matching country, a computed
            // limit and a parsable base date.
            r.active=h.qualified&&h.country==ExpectedCountry(s,a.id)&&limit!=null&&Dates.P(r.baseDate)!=null;
            if(control=="pollution"&&Pollution(h)==""||control=="ct"&&h.profile=="")r.validated="non";
            if(NotApplicable(s,r)){r.active=false;r.mandatory=false;r.kind="Autre";}
            // A rule is added only when it was newly built; existing rules are changed in place.
            if(s.rules.IndexOf(r)<0)s.rules.Add(r);
        }
    }
    /// <summary>
    /// Acts only on completed jobs for road-control rules. A missing asset makes First throw.
    /// </summary>
    public static void AfterJob(State s,Job j,Rule r){
        if(r==null||r.roadControl==""||j.status!="Réalisé")return;
        Asset a=s.assets.First(x=>x.id==r.asset);RoadHistory h=a.road??new RoadHistory();
        if(r.roadControl=="ct"){
            // A counter-visit keeps the original CT date. A regular CT clears the counter-visit
            // date.
            if(j.visitKind=="contre-visite")h.lastCountervisit=j.date;
            else {h.lastCt=j.date;h.lastCountervisit="";}
            h.noPreviousCt=false;
            // Any result other than Favorable or Critique is stored as Défavorable. The job's
            // nextDate replaces the report limit, even when empty.
            h.ctResult=j.result=="Favorable"?"Favorable":(j.result=="Critique"?"Critique":"Défavorable");
            h.ctExpiry=j.nextDate;
            if(h.ctResult=="Critique")a.status="Immobilisé";
        }else{
            h.lastPoll=j.date;h.pollResult=j.result=="Favorable"?"Favorable":"Défavorable";
        }
        a.road=h;Sync(s,a);
    }
    public static void ValidateBooking(State s,Job j,Rule r){
        if(r==null||r.roadControl=="")return;
        // A counter-visit needs a recorded periodic CT to refer to.
        if(r.roadControl=="ct"&&j.visitKind=="contre-visite"){
            Asset a=s.assets.First(x=>x.id==r.asset);
            if(Dates.P(a.road.lastCt)==null)throw new Exception("Enregistrez le CT périodique d’origine avant la contre-visite.");
        }
        // Scheduled or accepted jobs are refused when the cycle is already done or not applicable,
        // or when they fall before windowStart.
        if((j.status=="Programmé"||j.status=="Devis accepté")){
            if(Completed(s,r)||NotApplicable(s,r))throw new Exception("Ce contrôle est déjà accompli pour ce cycle ou déclaré non applicable.");
            DateTime? start=Dates.P(r.windowStart);
            if(start!=null&&Dates.P(j.date)<start)
                throw new Exception("Le passage de ce contrôle doit se faire à partir du "+Dates.Display(r.windowStart)+". Vous pouvez préparer la demande avant cette date.");
        }
        if(j.status=="Réalisé"&&j.result=="Favorable"&&Dates.P(r.windowStart)!=null&&Dates.P(j.date)<Dates.P(r.windowStart))
            throw new Exception("Le contrôle est avant sa fenêtre obligatoire : son résultat doit être qualifié avant de clôturer le cycle.");
    }
}
public static class UsageSetup {
    /// <summary>
    /// WaitOne(0) does not wait. An abandoned mutex counts as taken, and it is released only if it
    /// was taken. Single throws unless exactly one asset has the reference. Identical values return
    /// without saving, and the km average is kept unchanged.
    /// </summary>
    public static int Record(string root,string reference,double hours,int days){
        using(System.Threading.Mutex m=new System.Threading.Mutex(false,"Local\\ParcPilot360SiteServer")){
            bool owned=false;
            try{
                try{owned=m.WaitOne(0);}catch(System.Threading.AbandonedMutexException){owned=true;}
                if(!owned)throw new Exception("Arrêtez le serveur pour mettre à jour cette moyenne locale.");
                SiteService s=new SiteService(root);
                Asset a=s.Db.data.assets.Single(x=>x.refCode==reference);
                if(a.avgHours==hours&&a.usageDays==days){Console.WriteLine("OK : moyenne déjà enregistrée.");return 0;}
                UsagePlanning.Set(a,hours,a.avgKm,days,"Opérateur — information communiquée dans la conversation");
                s.Persist("Moyenne manuelle renseignée : "+hours+" h/j, "+days+" jours/semaine",System.Environment.UserName);
                Console.WriteLine("OK : moyenne de "+hours+" h/j, "+days+" jours/semaine enregistrée.");return 0;
            }finally{if(owned)m.ReleaseMutex();}
        }
    }
}}
