/*
 * Caches usage results per thread while a using scope is open, checks and applies the daily
 * averages an operator enters for an asset, and builds the list of planned maintenance proposals.
 * Creating a SnapshotUsage makes it the thread's current scope. Get reuses results only for that
 * same State and otherwise calls Engine.ComputeUsage directly. Dispose restores the previous
 * scope, so nested scopes must be disposed in reverse order of creation. Programme.Build goes
 * through the active rules, skips retired assets and completed road controls, and sorts the
 * proposals by deadline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ParcPilot360
{
    public sealed class SnapshotUsage : IDisposable
    {
        /// <summary>
        /// ThreadStatic gives each thread its own chain of scopes, linked through previous.
        /// </summary>
        [ThreadStatic] static SnapshotUsage current;
        readonly SnapshotUsage previous;
        readonly State state;
        readonly bool enabled;
        readonly Dictionary<Tuple<string, bool, long>, Use> values = new Dictionary<Tuple<string, bool, long>, Use>();

        public SnapshotUsage(State value, bool use)
        {
            previous = current;
            state = value;
            enabled = use;
            current = this;
        }

        public static Use Get(State state, string id, bool hours, DateTime now)
        {
            SnapshotUsage scope = current;
            // Caching is skipped when there is no scope, when the scope is disabled, or when it
            // was opened for a different State instance, compared by reference.
            if (scope == null || !scope.enabled || !ReferenceEquals(scope.state, state))
                return Engine.ComputeUsage(state, id, hours, now);
            // The key keeps only the date part of now. Two calls on the same day at different
            // times therefore share the result computed with the first call's exact time.
            var key = Tuple.Create(id, hours, now.Date.Ticks);
            Use result;
            if (!scope.values.TryGetValue(key, out result))
            {
                result = Engine.ComputeUsage(state, id, hours, now);
                scope.values[key] = result;
            }
            return result;
        }

        public void Dispose() { current = previous; }
    }

    public static class UsagePlanning
    {
        public static void Set(Asset a, double? hours, double? km, int days, string actor)
        {
            foreach (double? n in new double?[] { hours, km })
                if (n.HasValue && (double.IsNaN(n.Value) || double.IsInfinity(n.Value) || n.Value < 0)) throw new Exception("Moyenne journalière invalide.");
            // Comparisons with a null average are false, so a missing hours or km value passes.
            // For example, hours 25 fails, and so does days 0.
            if ((hours > 24) || (km > 10000) || days < 1 || days > 7) throw new Exception("Indiquez de 1 à 7 jours par semaine, au maximum 24 h ou 10 000 km par jour.");
            a.avgHours = hours; a.avgKm = km; a.usageDays = days; a.usageBy = actor; a.usageUpdated = Dates.S(DateTime.Today);
        }

        public static void Apply(Asset a, Use u, bool hours)
        {
            if (a == null) return;
            double? avg = hours ? a.avgHours : a.avgKm;
            u.operatorAverage = avg; u.daysPerWeek = a.usageDays;
            if (avg.HasValue)
            {
                // Spreads the daily average over the calendar week, with usageDays clamped to
                // 1..7. For example, 8 h on 5 days gives 8×5/7 ≈ 5.71 per calendar day.
                u.rate = avg.Value * Math.Max(1, Math.Min(7, a.usageDays)) / 7.0;
                u.rateSource = "Moyenne saisie par " + a.usageBy + " : " + avg.Value.ToString("N1") + (hours ? " h" : " km") + "/jour d’utilisation, " + a.usageDays + " jours/semaine";
            }
            else { u.rate = null; u.rateSource = "Moyenne journalière à saisir par l’opérateur"; }
        }
    }

    public class PlanProposal
    {
        public string rule = "", asset = "", name = "", status = "", basis = "", job = "";
        public DateTime? deadline, prepareBy, windowStart;
        public double? targetHours, targetKm, averageHours, averageKm;
    }

    public static class Programme
    {
        public static List<PlanProposal> Build(State s, DateTime now)
        {
            var result = new List<PlanProposal>();
            foreach (Rule r in s.rules.Where(r => r.active))
            {
                Asset a = s.assets.FirstOrDefault(x => x.id == r.asset);
                if (a == null || a.status == "Retiré") continue;
                Due due = Engine.Next(s, r, now);
                // Engine.Next has already run at this point, so it is called even for rules that
                // are then skipped.
                if (RoadControls.Completed(s, r)) continue;
                // The preparation date is the deadline minus the company lead days, with a
                // negative lead treated as zero. For example, a deadline on day 20 with a lead of
                // 10 gives day 10.
                DateTime? prepare = due.date.HasValue ? due.date.Value.AddDays(-Math.Max(0, s.company.lead)) : (DateTime?)null;
                // Takes the first job for this rule that is neither done nor cancelled. The job
                // field stays an empty string when there is none.
                Job linked = s.jobs.FirstOrDefault(j => j.rule == r.id && !(new[] { "Réalisé", "Annulé" }).Contains(j.status));
                // A legal status of "Obligation à vérifier" replaces the computed due status.
                result.Add(new PlanProposal { rule = r.id, asset = r.asset, name = r.name, status = due.legalStatus == "Obligation à vérifier" ? due.legalStatus : due.status, basis = due.why, deadline = due.date, prepareBy = prepare, windowStart = Dates.P(r.windowStart), targetHours = due.targetHours, targetKm = due.targetKm, averageHours = a.avgHours, averageKm = a.avgKm, job = linked == null ? "" : linked.id });
            }
            // Proposals without a deadline sort last, through DateTime.MaxValue.
            return result.OrderBy(p => p.deadline ?? DateTime.MaxValue).ToList();
        }
    }
}
