/*
 * Computes usage rates, due dates, repeat dates and a yearly cost forecast for maintenance plans
 * from a shared State, and checks readings, plans and jobs before they change that State.
 * ComputeUsage merges meter readings with plan reference points to get the current counter and an
 * observed daily rate. Next turns a plan's fixed date, calendar interval and counter intervals
 * into candidate dates and a status. Budget chains Next and Repeat across a year, then lets jobs
 * replace or add to those estimates. ApplyJob records a job's counters as a reading and can move
 * the plan's reference point, so later Next and Budget calls start from the new cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ParcPilot360
{
public static class Engine
{
    /// <summary>
    /// Public entry point; it goes through SnapshotUsage.Get instead of calling ComputeUsage
    /// directly.
    /// </summary>
    public static Use Usage(State s, string aid, bool hours, DateTime now)
    { return SnapshotUsage.Get(s,aid,hours,now); }
    /// <summary>
    /// Builds the km or hours usage for one asset as of now: the latest counter, its date, how many
    /// points were used, and an observed rate in units per day. UsagePlanning.Apply is then called
    /// on the result in every case.
    /// </summary>
    internal static Use ComputeUsage(State s, string aid, bool hours, DateTime now)
    {
        // Déduplique : une ligne de relevé est créée pour un plan à la même date ET au même
        // compteur que son point de référence. Comptée deux fois, elle fausse le cycle.
        var rr=s.readings.Where(r=>r.asset==aid&&Dates.P(r.date)!=null&&Dates.P(r.date).Value<=now.Date&&(hours?r.hours:r.km)!=null).Select(r=>new Reading{date=r.date,km=r.km,hours=r.hours}).ToList();
        // A plan's reference counter counts as a reading only when no reading has the same date
        // text. This stops the dated base point from being counted twice.
        foreach(var r in s.rules.Where(r=>r.active&&r.asset==aid&&Dates.P(r.baseDate)!=null&&Dates.P(r.baseDate).Value<=now.Date&&(hours?r.baseHours:r.baseKm)!=null))
            if(!rr.Any(x=>x.date==r.baseDate))rr.Add(new Reading{date=r.baseDate,km=r.baseKm,hours=r.baseHours});
        // Keeps one point per date, the one with the highest counter of the chosen kind, and sorts
        // the points by their date text.
        rr=System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(rr,r=>r.date),
                    g=>System.Linq.Enumerable.First(System.Linq.Enumerable.OrderByDescending(g,r=>hours?r.hours:r.km))),
                r=>r.date));
        var u=new Use{count=rr.Count};
        // With no points, current, date and observedRate are left unset and only the planning step
        // runs.
        if(rr.Count==0){UsagePlanning.Apply(s.assets.FirstOrDefault(a=>a.id==aid),u,hours);return u;}
        var last=rr.Last();u.current=hours?last.hours:last.km;u.date=Dates.P(last.date);
        // The rate is taken from the earliest point inside the company window, which is at least 1
        // day, before the latest reading. If no point falls in the window, the first point overall
        // is used.
        var first=rr.FirstOrDefault(r=>Dates.P(r.date).Value>=u.date.Value.AddDays(-Math.Max(1,s.company.window)))??rr.First();
        // If only the latest point falls in the window, the point just before it is used. Example:
        // a point at day 0 with 1000 h, a point at day 50 with 1500 h and a 30-day window give
        // first = the day-0 point, so the rate is 500/50 = 10 h per day.
        if(object.ReferenceEquals(first,last)&&rr.Count>1)first=rr[rr.Count-2];
        double days=(u.date.Value-Dates.P(first.date).Value).TotalDays;
        if(days>0)
        {
            double delta=(u.current??0)-((hours?first.hours:first.km)??0);
            // A counter that went down gives no observed rate at all, rather than a negative one.
            if(delta>=0)u.observedRate=delta/days;
        }
        UsagePlanning.Apply(s.assets.FirstOrDefault(a=>a.id==aid),u,hours);
        return u;
    }
    
    /// <summary>
    /// Returns the next due date for a plan with its reason, status and list of data gaps.
    /// Not-applicable, inactive and completed plans return early without any date being computed.
    /// </summary>
    public static Due Next(State s, Rule r, DateTime now)
    {
        var d=new Due();var cands=new List<Tuple<DateTime,string>>();bool overd=false,near=false;
        // Les états non applicables (dispense, non-concerné) n'ont pas d'échéance.
        if(RoadControls.NotApplicable(s,r)){ d.status="Non applicable"; d.why="Dispense ou non-applicabilité déclarée et qualifiée";return d; }
        if(!r.active){ Regulation.Describe(s,r,d,now); return d; }
        if(RoadControls.Completed(s,r)){ d.status=RoadControls.LateCompletion(s,r)?"Cycle régularisé tardivement":"Cycle accompli"; d.why="Contrôle complémentaire réalisé pour le cycle CT courant"; Regulation.Describe(s,r,d,now); return d; }
        if(r.fixedDate!=""){var f=Dates.P(r.fixedDate);if(f!=null)cands.Add(Tuple.Create(f.Value,"Date limite du rapport"));else d.gaps.Add("Date limite invalide");}
        if((r.months??0)>0){var b=Dates.P(r.baseDate);if(b!=null)cands.Add(Tuple.Create(b.Value.AddMonths((int)r.months.Value),"Limite calendaire"));else d.gaps.Add("Date de référence manquante");}
        // Pass 0 handles km and pass 1 handles hours. A kind whose interval is unset or at most
        // zero is skipped.
        for(int i=0;i<2;i++)
        {
            bool h=i==1;double? iv=h?r.hours:r.km;if((iv??0)<=0)continue;
            double? baseC=h?r.baseHours:r.baseKm;
            if(baseC!=null)
            {
                if(h)d.targetHours=(baseC??0)+(iv??0);else d.targetKm=(baseC??0)+(iv??0);
            }
            var u=Usage(s,r.asset,h,now);
            if(h){d.averageHours=u.operatorAverage;d.averageSourceHours=u.rateSource;}
            else{d.averageKm=u.operatorAverage;d.averageSourceKm=u.rateSource;}
            if(baseC==null||u.current==null){d.gaps.Add(h?"Référence horaire manquante":"Référence kilométrique manquante");continue;}
            // Remaining amount = base + interval − current. Example: base 50000 km, interval
            // 20000, current 68000 gives 2000 km left.
            double left=baseC.Value+iv.Value-u.current.Value;
            if(h){d.leftHours=left;d.currentHours=u.current;}else{d.leftKm=left;d.currentKm=u.current;}
            // A current counter below the plan's base gets a gap, and no date is derived from it
            // for that kind.
            if(u.current<baseC){d.gaps.Add("Relevé antérieur au compteur de la dernière réalisation");continue;}
            if((now.Date-u.date.Value).TotalDays>30)d.gaps.Add("Relevé "+(h?"heures":"km")+" de plus de 30 jours : actualiser le compteur");
            // When the threshold is reached, the candidate date is the reading date, and the
            // overdue flag forces the final status.
            if(left<=0){overd=true;cands.Add(Tuple.Create(u.date.Value,"Seuil "+(h?"heures":"km")+" atteint"));continue;}
            if(left<=Math.Max(0,h?s.company.leadHours:s.company.leadKm))near=true;
            if((u.rate??0)>0)
            {
                double n=left/u.rate.Value;
                // The projected date is the reading date plus left/rate days, and it is kept only
                // under 36500 days. Example: 2000 km left at 40 km per day gives the reading date
                // + 50 days.
                if(n<36500)cands.Add(Tuple.Create(u.date.Value.AddDays(n).Date,"Projection estimée · "+u.rateSource));
                else d.gaps.Add("Projection trop éloignée");
            }
            else d.gaps.Add(u.operatorAverage==0?"Moyenne saisie à zéro : aucune projection de consommation":"Moyenne journalière à saisir manuellement par l’opérateur");
        }
        if(cands.Count>0)
        {
            // A past calendar or fixed date takes priority, taking the earliest such date.
            // Otherwise the earliest candidate of any kind wins, projections and thresholds
            // included.
            var pick=cands.Where(x=>!x.Item2.StartsWith("Projection")&&!x.Item2.StartsWith("Seuil")&&x.Item1<now.Date).OrderBy(x=>x.Item1).FirstOrDefault()
                ?? cands.OrderBy(x=>x.Item1).First();
            d.date=pick.Item1;d.why=pick.Item2;
            // A past projection is marked "to verify" rather than late. Dates within the company
            // lead days are marked "to anticipate".
            d.status=(pick.Item1<now.Date)?(pick.Item2.StartsWith("Projection")?"Prévision à vérifier":"En retard"):(pick.Item1<=now.Date.AddDays(s.company.lead)?"À anticiper":"Planifié");
            if(d.status=="Prévision à vérifier")d.gaps.Add("Date estimée dépassée : actualiser le compteur pour confirmer");
        }else if(d.targetHours!=null||d.targetKm!=null){d.status="Planifié";d.why="Seuil calculé ; date à estimer avec les relevés";}
        // Order matters here: a reached threshold overrides every status. Being near the threshold
        // only upgrades statuses other than late and "to verify".
        if(overd)d.status="Seuil atteint"; else if(near&&d.status!="En retard"&&d.status!="Prévision à vérifier")d.status="À anticiper";
        Regulation.Describe(s,r,d,now); return d;
    }
    /// <summary>
    /// Returns the occurrence after previous: the earliest of previous + months and previous +
    /// interval/rate days for each counter kind. It returns null when there is no usable interval
    /// or the plan is tied to a road control.
    /// </summary>
    public static DateTime? Repeat(State s, Rule r, DateTime previous,DateTime now)
    {
        var nd=new List<DateTime>();
        // Le cycle d'un contrôle complémentaire démarre au CT : un intervalle individuel serait redondant.
        if(r.roadControl!="") return null;
        if((r.months??0)>0)nd.Add(previous.AddMonths((int)r.months.Value));
        for(int i=0;i<2;i++)
        {
            double? iv=i==1?r.hours:r.km;var u=Usage(s,r.asset,i==1,now);
            // The rate is the one known as of now, not as of previous. Each step is at least one
            // day, so Budget's loop always moves forward.
            if((iv??0)>0&&(u.rate??0)>0){double n=iv.Value/u.rate.Value;if(n<36500)nd.Add(previous.AddDays(Math.Max(1,n)).Date);}
        }
        return nd.Count>0?(DateTime?)nd.Min():null;
    }
    /// <summary>
    /// Forecast events fall in the range from 1 January of year up to, but not including, the next
    /// 1 January. Plan estimates are built first, and the jobs loop below relies on them already
    /// being in f.events.
    /// </summary>
    public static Forecast Budget(State s, int year, DateTime now)
    {
        var f=new Forecast();var y0=new DateTime(year,1,1);var y2=y0.AddYears(1);
        foreach(var r in s.rules.Where(r=>r.active))
        {
            var a=s.assets.FirstOrDefault(x=>x.id==r.asset);if(a==null||a.status=="Retiré")continue;
            var d=Next(s,r,now);
            // Une visite déjà accomplie au CT n'a pas d'autre occurrence : pas de hors-plan à prévoir.
            if(RoadControls.Completed(s,r)){continue;}
            if(d.date==null){f.warnings.Add((a.name+" / "+r.name)+" : échéance non calculable");continue;}
            if(d.gaps.Count>0)f.warnings.Add((a.name+" / "+r.name)+" : "+string.Join(", ",d.gaps));
            if(r.validated!="oui")f.warnings.Add((a.name+" / "+r.name)+" : applicabilité à vérifier");
            // An overdue occurrence is moved to today and flagged overdue. Only that first event
            // carries the flag.
            var cur=d.date.Value;bool ov=cur<now.Date;if(ov)cur=now.Date;int guard=0;
            while(cur<y2&&guard++<600)
            {
                // Occurrences before the year or before today are stepped through but not added.
                if(cur>=y0&&cur>=now.Date)f.events.Add(new Event{asset=a.id,rule=r.id,name=r.name,date=cur,amount=r.budget,origin="Estimé",family=Catalog.Family(a),overdue=ov});
                // The next occurrence is chained from the current one. A null from Repeat ends the
                // plan's series.
                var n=Repeat(s,r,cur,now);if(n==null)break;cur=n.Value;ov=false;
            }
            if(guard>=600)f.warnings.Add(r.name+" : occurrences plafonnées à 600");
        }
        foreach(var j in s.jobs.Where(j=>j.status!="Annulé"))
        {
            var dt=Dates.P(j.date);if(dt==null){f.warnings.Add(j.name+" : date manquante");continue;}
            var a=s.assets.FirstOrDefault(x=>x.id==j.asset);string fam=a==null?"Autres":Catalog.Family(a);
            // Completed jobs count with their actual amount, only within the year, and never
            // replace an estimate.
            if(j.status=="Réalisé"){if(dt>=y0&&dt<y2)f.events.Add(new Event{asset=j.asset,rule=j.rule,job=j.id,name=j.name,date=dt.Value,amount=j.actual,origin="Réalisé",family=fam});continue;}
            // A pending job dated in the past is placed on today.
            var cur=dt.Value<now.Date?now.Date:dt.Value;
            // A job counted outside the year (before it when budgeting a later year) neither adds nor replaces anything.
            if(dt>=y2||cur<y0)continue;
            // Un plan estimé n'ajoute pas de montant à un engagement connu : substitution, même exercice.
            var est=f.events.Where(e=>e.rule!=""&&e.rule==j.rule&&e.job==""&&e.origin=="Estimé").OrderBy(e=>Math.Abs((e.date-dt.Value).TotalDays)).FirstOrDefault();
            if(est!=null)f.events.Remove(est);
            // Accepted or scheduled jobs count as committed; other open jobs stay estimated.
            if(cur>=y0&&cur<y2)f.events.Add(new Event{asset=j.asset,rule=j.rule,job=j.id,name=j.name,date=cur,amount=j.amount,origin=(j.status=="Devis accepté"||j.status=="Programmé")?"Engagé":"Estimé",family=fam,overdue=dt.Value<now.Date});
        }
        // f.Unknown is reported as a warning so that missing amounts are not read as zero cost.
        if(f.Unknown>0)f.warnings.Add(f.Unknown+" occurrence(s) sans montant : total incomplet, ce ne sont pas des coûts nuls.");
        return f;
    }
    /// <summary>
    /// Throws if a reading contradicts the asset's other readings or the reference points of its
    /// active plans. except and exceptRule leave out the record being replaced.
    /// </summary>
    public static void ValidateReading(State s, Reading x, string except, string exceptRule="",bool historical=false)
    {
        var rd=Dates.P(x.date);
        // Date réelle du constat. Une date future ne peut ni améliorer ni retarder un dépassement.
        if(rd==null||rd.Value>DateTime.Today)throw new Exception("Date réelle invalide ou future.");
        if(x.km==null&&x.hours==null)throw new Exception("Renseignez un compteur.");
        bool[] hs={false,true};
        foreach(bool h in hs)
        {
            var c=h?x.hours:x.km;if(c==null)continue;
            if(double.IsNaN(c.Value)||double.IsInfinity(c.Value)||c<0)throw new Exception("Compteur invalide.");
            // Reference points are tagged true so that the same-date test below treats them
            // differently from readings.
            var prev=s.readings.Where(r=>r.asset==x.asset&&r.id!=except).Select(r=>Tuple.Create(r,false))
                .Concat(s.rules.Where(r=>r.active&&r.id!=exceptRule&&r.asset==x.asset&&Dates.P(r.baseDate)!=null)
                .Select(r=>Tuple.Create(new Reading{date=r.baseDate,km=r.baseKm,hours=r.baseHours},true)));
            foreach(var item in prev)
            {
                var r=item.Item1;var v=h?r.hours:r.km;var d=Dates.P(r.date);
                if(v==null||d==null)continue;
                // On the same date, a reading must match another reading exactly, and may not be
                // below a plan's reference counter. Passing historical skips this same-date test.
                bool exact=d==rd&&!historical&&(item.Item2?v.Value>c:v.Value!=c);
                // Counters must not decrease over time. Example: 1200 km on the 10th after 1300 km
                // on the 1st throws.
                if(d<rd&&c<v.Value||d>rd&&c>v.Value||exact)throw new Exception("Compteur incohérent avec le relevé du "+Dates.Display(r.date)+".");
            }
        }
    }
    /// <summary>
    /// Checks a plan before it is saved. It can also fill in missing reference counters, so r is
    /// changed here as well as checked.
    /// </summary>
    public static void ValidateRule(State s, Rule r)
    {
        foreach(var a in new[]{r.baseDate,r.fixedDate,r.checkedDate})
            if(!string.IsNullOrWhiteSpace(a)&&(Dates.P(a)==null||Dates.P(a).Value.Year<1900||Dates.P(a).Value.Year>2200))
                throw new Exception("Renseignez une date valide comprise entre 1900 et 2200.");
        var numeric=new double?[]{r.months,r.hours,r.km,r.baseHours,r.baseKm};
        if(numeric.Any(v=>v!=null&&(double.IsNaN(v.Value)||double.IsInfinity(v.Value))))
            throw new Exception("Intervalle ou compteur invalide.");
        if(!s.assets.Any(a=>a.id==r.asset))throw new Exception("Choisissez un équipement.");
        if(string.IsNullOrWhiteSpace(r.name))throw new Exception("Donnez un nom au plan.");
        if((r.months??0)<=0&&(r.km??0)<=0&&(r.hours??0)<=0&&Dates.P(r.fixedDate)==null)throw new Exception("Définissez un intervalle ou une date limite.");
        // Months must be a whole number from 0 to 1200. A fractional value such as 6.5 is refused.
        if(r.months!=null&&(r.months<0||r.months!=Math.Truncate(r.months.Value)||r.months>1200))throw new Exception("Intervalle en mois : entier positif, maximum 1200.");
        if((r.baseKm??0)<0||(r.baseHours??0)<0)throw new Exception("Le compteur de référence doit être positif.");
        if((r.km??0)<0||(r.hours??0)<0||r.budget<0)throw new Exception("Les intervalles et montants doivent être positifs.");
        if((r.months??0)>0&&Dates.P(r.baseDate)==null)throw new Exception("Date de référence requise.");
        foreach(bool h in new[]{false,true})
        {
            var v=h?r.hours:r.km;var b=h?r.baseHours:r.baseKm;
            // A counter interval with no reference counter takes the earliest reading of that kind
            // for the asset. Readings are ordered by their date text.
            if(v>0&&b==null)
            {
                var x=s.readings.Where(y=>y.asset==r.asset&&(h?y.hours:y.km)!=null).OrderBy(y=>y.date).FirstOrDefault();
                if(x==null)throw new Exception("Premier relevé ou compteur de référence requis.");
                if(h)r.baseHours=x.hours;else r.baseKm=x.km;
            }
        }
        // A plan marked as checked needs a source, a valid check date and a checker.
        if(r.validated=="oui"&&(string.IsNullOrWhiteSpace(r.source)||Dates.P(r.checkedDate)==null||string.IsNullOrWhiteSpace(r.checkedBy)))throw new Exception("Une règle vérifiée nécessite sa source, sa date et son vérificateur.");
        if(Dates.P(r.checkedDate)>DateTime.Today)throw new Exception("Date de vérification future.");
    }
    /// <summary>
    /// Validates a job, then stores it by replacing the job with the same id or adding it. When the
    /// job is completed, its counters become a reading and may restart the plan's cycle.
    /// </summary>
    public static void ApplyJob(State s, Job x)
    {
        // Completed jobs cannot be overwritten.
        if(s.jobs.Any(j=>j.id==x.id&&j.status=="Réalisé"))throw new Exception("Une réalisation est conservée ; créez un dossier correctif.");
        if(!s.assets.Any(a=>a.id==x.asset))throw new Exception("Équipement requis.");
        if(string.IsNullOrWhiteSpace(x.name)||Dates.P(x.date)==null)throw new Exception("Objet et date requis.");
        if(x.amount<0||x.actual<0)throw new Exception("Montant négatif.");
        var r=s.rules.FirstOrDefault(z=>z.id==x.rule);if(r!=null&&r.asset!=x.asset)throw new Exception("Le plan appartient à un autre équipement.");
        Regulation.ValidateJob(s,x,r);
        RoadControls.ValidateBooking(s,x,r);
        if(x.status=="Réalisé")
        {
            if(Dates.P(x.date).Value>DateTime.Today)throw new Exception("Réalisation future interdite.");
            if(r!=null&&Dates.P(r.baseDate)>Dates.P(x.date))throw new Exception("Réalisation antérieure à la référence du plan.");
            if(r!=null&&Dates.P(r.baseDate)==Dates.P(x.date)&&((x.km!=null&&r.baseKm!=null&&x.km<r.baseKm)||(x.hours!=null&&r.baseHours!=null&&x.hours<r.baseHours)))throw new Exception("Le compteur de réalisation précède celui de la dernière visite déjà enregistrée.");
            // A plan with a km or hours interval needs that counter on completion, because the
            // counter becomes the new base.
            if(r!=null&&(r.km!=null&&r.km>0&&x.km==null||r.hours!=null&&r.hours>0&&x.hours==null))throw new Exception("Compteur de réalisation requis pour recalculer le plan.");
            if(x.km!=null||x.hours!=null)
            {
                // Counters are merged into an existing reading with the same date text. The
                // existing reading keeps its id, and any counter the job lacks is filled from it.
                var prev=s.readings.FirstOrDefault(y=>y.asset==x.asset&&y.date==x.date);
                var nr=new Reading{id=prev==null?Dates.Id():prev.id,asset=x.asset,date=x.date,km=x.km??(prev==null?(double?)null:prev.km),hours=x.hours??(prev==null?(double?)null:prev.hours)};
                // The first check leaves out same-date tests, so the new values are compared only
                // with other dates. The strict check runs after the max merge below.
                ValidateReading(s,nr,prev==null?"":prev.id,"",true);
                if(prev!=null){
                    // Le même double enregistrement ne peut pas rajeunir un compteur déjà pris en compte.
                    if(prev.km!=null&&nr.km!=null)nr.km=Math.Max(prev.km.Value,nr.km.Value);
                    if(prev.hours!=null&&nr.hours!=null)nr.hours=Math.Max(prev.hours.Value,nr.hours.Value);
                }
                ValidateReading(s,nr,prev==null?"":prev.id,"",false);
                if(prev!=null){prev.km=nr.km;prev.hours=nr.hours;}else s.readings.Add(nr);
            }
            // Only a favorable result, or "Sans objet" when the catalog does not demand a
            // favorable one, moves the plan's base date and counters. The job's nextDate becomes
            // the plan's fixed date.
            if(r!=null&&(x.result=="Favorable"||x.result=="Sans objet"&&!Catalog.RequireFavorable(r)))
            {
            r.baseDate=x.date;if(x.km!=null)r.baseKm=x.km;if(x.hours!=null)r.baseHours=x.hours;r.fixedDate=x.nextDate;
            }
        }
        var i=s.jobs.FindIndex(j=>j.id==x.id);if(i>=0&&s.jobs[i].status=="Réalisé")throw new Exception("Une réalisation est conservée ; créez un dossier correctif.");
        if(i>=0)s.jobs[i]=x;else s.jobs.Add(x);
        // RoadControls.AfterJob runs last, after the job list has been updated.
        RoadControls.AfterJob(s,x,r);
    }
}
}
