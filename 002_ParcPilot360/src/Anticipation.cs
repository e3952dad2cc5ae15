/*
 * Builds an anticipation report from the site state. For each rule on a non-retired asset it gets
 * the due entry from Engine.Next, counts monitored and planned rules, and raises an alert when the
 * legal check, the data or the due status calls for action. Assets with no active rule get a
 * first-follow-up alert unless they already have one. Assets lacking an active verified obligation
 * are listed for qualification. Fleet contract alerts are then added and the whole list is sorted
 * by urgency and deadline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ParcPilot360
{
    public class AnticipationAlert
    {
        public string contract = "";
        public string key = "";
        public string rule = "";
        public string asset = "";
        public string title = "";
        public string level = "";
        public string reason = "";
        public string action = "";
        public string job = "";
        public DateTime? deadline;
        public DateTime? prepareBy;
        public double? targetKm;
        public double? targetHours;
        public double? leftKm;
        public double? leftHours;
        /// <summary>
        /// Alerts built from a rule take the due entry's own gaps list, so both refer to the same
        /// list.
        /// </summary>
        public List<string> gaps = new List<string>();
    }

    public class AnticipationReport
    {
        public string checkedAt = DateTime.UtcNow.ToString("o");
        public string mode = "Calculs locaux et règles vérifiées — aucune IA générative connectée";
        /// <summary>
        /// monitored counts active rules on non-retired assets; planned counts those among them
        /// that need no alert, including completed or non-applicable road controls.
        /// </summary>
        public int monitored;
        public int planned;
        public List<AnticipationAlert> alerts = new List<AnticipationAlert>();
        public List<Asset> qualification = new List<Asset>();
    }

    public static class Anticipation
    {
        public static AnticipationReport Evaluate(State s, DateTime now)
        {
            var report = new AnticipationReport();
            foreach (var r in s.rules)
            {
                Asset asset = s.assets.FirstOrDefault(a => a.id == r.asset);
                // Rules whose asset is missing or retired are skipped entirely, counters included.
                if (asset == null || asset.status == "Retiré") continue;
                if (r.active) report.monitored++;
                Due due = Engine.Next(s, r, now);
                // Completed or non-applicable road controls never raise an alert, even when their
                // obligation is unverified.
                if (RoadControls.Completed(s, r) || RoadControls.NotApplicable(s, r))
                {
                    if (r.active) report.planned++;
                    continue;
                }
                bool legalMissing = Regulation.Required(r) && (!r.active || !Regulation.Verified(s, r));
                bool dataGap     = r.active && due.gaps.Count > 0;
                bool callAhead   = r.active && due.status != "Planifié";
                if (!legalMissing && !dataGap && !callAhead)
                {
                    if (r.active) report.planned++;
                    continue;
                }
                // Inactive rules alert only for a missing legal verification; their data gaps and
                // due status are ignored.
                if (!r.active && !legalMissing) continue;
                // Among open jobs for the rule, a scheduled one is preferred because true sorts
                // first in descending order.
                Job anyJob = s.jobs.Where(j => j.rule == r.id && j.status != "Réalisé" && j.status != "Annulé").OrderByDescending(j => j.status == "Programmé").FirstOrDefault();
                // Overdue or threshold reached outranks a legal gap, which outranks the forecast
                // and anticipation states; any other case is reported as missing information.
                string level = due.status == "En retard" || due.status == "Seuil atteint" ? due.status
                    : legalMissing ? "Obligation à vérifier"
                    : due.status == "Prévision à vérifier" ? "Prévision à vérifier"
                    : due.status == "À anticiper" ? "À anticiper" : "Informations à compléter";
                // The key joins the rule id with its baselines, so a new baseline gives a new key.
                // prepareBy subtracts the company lead days, with a negative lead counted as zero:
                // a 30 June deadline with a lead of 14 gives 16 June.
                report.alerts.Add(new AnticipationAlert
                {
                    key = r.id + ":" + r.baseDate + ":" + r.baseKm + ":" + r.baseHours,
                    rule = r.id,
                    asset = r.asset,
                    title = asset.name + " · " + r.name,
                    level = level,
                    reason = legalMissing ? due.legalMessage : due.why,
                    deadline = due.date,
                    prepareBy = due.date == null ? null : (DateTime?)due.date.Value.AddDays(-Math.Max(0, s.company.lead)),
                    targetKm = due.targetKm,
                    targetHours = due.targetHours,
                    leftKm = due.leftKm,
                    leftHours = due.leftHours,
                    gaps = due.gaps,
                    job = anyJob == null ? "" : anyJob.id,
                    action = legalMissing ? "Vérifier l’obligation" : anyJob != null
                      ? "Vérifier l’intervention existante"
                      : (due.status == "À anticiper" || due.status == "En retard" || due.status == "Seuil atteint") ? "Préparer l’intervention" : "Actualiser les relevés"
                });
            }

            // Matériel en référentiel sans aucun suivi actif.
            foreach (var asset in s.assets.Where(a => a.status != "Retiré" &&
                !s.rules.Any(r => r.asset == a.id && r.active)))
            {
                // An asset that already has an alert from the rule loop is not alerted twice.
                if (report.alerts.Any(a => a.asset == asset.id)) continue;
                // The asset's first rule, active or not, is linked when one exists; otherwise the
                // rule field stays empty.
                var profile = s.rules.FirstOrDefault(r => r.asset == asset.id);
                report.alerts.Add(new AnticipationAlert
                {
                    key = "initial:" + asset.id,
                    asset = asset.id,
                    rule = profile == null ? "" : profile.id,
                    title = asset.name + " · premier suivi",
                    level = "Premier suivi à renseigner",
                    reason = "Dernière réalisation et périodicité à enregistrer pour démarrer le calcul et les alertes.",
                    action = "Créer le suivi"
                });
            }
            // Matériel sans obligation active et vérifiée.
            report.qualification = s.assets.Where(a => a.status != "Retiré" && !s.rules.Any(r => r.asset == a.id && r.active && Regulation.Required(r) && Regulation.Verified(s, r))).ToList();
            // Contract alerts are added before sorting so they are ranked with the rest.
            FleetContracts.AddAlerts(s, report, now);
            // Ranks are: overdue or threshold reached 0, legal check 1, anticipate 2, everything
            // else 3. Within a rank earlier deadlines come first and missing deadlines last.
            report.alerts = report.alerts.OrderBy(a => a.level == "En retard" || a.level == "Seuil atteint" ? 0 : a.level == "Obligation à vérifier" ? 1 : a.level == "À anticiper" ? 2 : 3).ThenBy(a => a.deadline ?? DateTime.MaxValue).ToList();
            return report;
        }
    }
}
