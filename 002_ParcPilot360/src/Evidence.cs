/*
 * Turns the raw text of maintenance documents into structured evidence and then into findings
 * about the fleet. Suggest reads the text line by line to extract the document number, date, meter
 * readings, totals, priced lines and anomaly hits. Associate links the document, its lines and its
 * anomalies to assets by finding identifiers in the text. ValidateDocument enforces the rules a
 * document must meet, with stricter ones once it is confirmed. Analyze works only on confirmed,
 * identity-reviewed documents and reports duplicates, recurring parts and anomalies, price
 * changes, quote/invoice gaps and arithmetic mismatches. Draft wraps one finding in a letter to
 * the supplier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ParcPilot360
{
    public static class Evidence
    {
        /// <summary>
        /// Null becomes empty, the text is uppercased, then FormD splits accented letters so that
        /// the combining marks can be stripped, e.g. "Pièce" gives "PIECE".
        /// </summary>
        public static string Normalize(string x) => Regex.Replace((x ?? "").ToUpperInvariant().Normalize(NormalizationForm.FormD), @"[\p{M}]", "");
        /// <summary>
        /// Keeps only A–Z and 0–9 after normalizing, so "ab-123-cd" and "AB 123 CD" both give
        /// "AB123CD".
        /// </summary>
        public static string Identifier(string x) => Regex.Replace(Normalize(x), @"[^A-Z0-9]", "");
        /// <summary>
        /// Collapses whitespace runs to one space and trims; used as the comparison form for
        /// labels, numbers, positions and codes.
        /// </summary>
        public static string Exact(string x) => Regex.Replace(Normalize(x), @"\s+", " ").Trim();
        public static bool IdentifierInText(string text, string token, bool requireContext)
        {
            // Identifiers shorter than three characters never match, so very short park numbers or
            // serials cannot hit random text.
            string id = Identifier(token); if (id.Length < 3) return false;
            // Spaces, dots, slashes or hyphens are allowed between each character, and the
            // lookarounds stop matches inside longer tokens: "AB123CD" matches "AB-123-CD" but not
            // "XAB123CD".
            string pat = @"(?<![A-Z0-9])" + string.Join(@"[\s./-]*", id.Select(c => Regex.Escape(c.ToString()))) + @"(?![A-Z0-9])";
            string text2 = Normalize(text);
            // Without context, any occurrence counts.
            if (!requireContext) return Regex.IsMatch(text2, pat);
            foreach (Match m in Regex.Matches(text2, pat))
            {
                // With context, only the 60 normalized characters before each occurrence are
                // examined.
                int start = Math.Max(0, m.Index - 60);
                string pre = text2.Substring(start, m.Index - start);
                // The label must end right before the match, with optional separators and at most
                // one intermediate token, e.g. "N° PARC : 1234" or "SERIE N° 0045".
                if (Regex.IsMatch(pre, @"(?:PARC|MATERIEL|MATRICULE|SERIE|SERIAL|S/N|VIN|ENGIN|CHASSIS|IMMATRICULATION|IMMATRIC|IMM|REGISTRATION)\s*[:N°O0#./ -]*\s*(?:[A-Z0-9]+\s*[:#-]\s*)?$"))
                    return true;
            }

            // Reached when no occurrence had a qualifying label in front of it.
            return false;
        }

        /// <summary>
        /// Returns every asset whose identifiers appear in the text, so the caller decides what
        /// zero, one or several hits mean.
        /// </summary>
        public static List<Asset> MatchAssets(State s, string text) => s.assets.Where(a =>
        {
            // Road vehicles are matched only on refCode, which is treated as the registration
            // plate.
            var isVehicle = Catalog.Family(a) == "Véhicules routiers";
            if (isVehicle)
            {
                string id = Identifier(a.refCode);
                // Plates shaped like "AB123CD" or "1234AB56" are distinctive enough to match
                // anywhere in the text; other refCodes need a preceding label.
                bool frenchPlate = Regex.IsMatch(id, @"^(?:[A-Z]{2}\d{3}[A-Z]{2}|\d{1,4}[A-Z]{1,3}\d{2,3})$");
                return IdentifierInText(text, a.refCode, !frenchPlate);
            }

            // Other equipment matches on park number, refCode or serial, and each needs a
            // preceding label.
            return IdentifierInText(text, a.parkNumber, true) || IdentifierInText(text, a.refCode, true) || IdentifierInText(text, a.serial, true);
        }).ToList();
        /// <summary>
        /// Recomputes the asset link from scratch, so it should run after Suggest has rebuilt lines
        /// and anomalies.
        /// </summary>
        public static void Associate(State s, DocumentRecord d)
        {
            d.candidates = MatchAssets(s, d.text).Select(a => a.id).Distinct().ToList();
            // Only a single distinct candidate is taken as the document's asset; with several or
            // none, the asset is cleared and the identity text says why.
            if (d.candidates.Count == 1)
            {
                d.asset = d.candidates[0];
                d.identity = "Correspondance exacte proposée";
                foreach (var l in d.lines) l.asset = d.asset;
                foreach (var a in d.anomalies) a.asset = d.asset;
            }
            else { d.asset = ""; d.identity = d.candidates.Count > 1 ? "Plusieurs matériels : ventiler / vérifier" : "Aucun identifiant reconnu"; }
            // Each line is then matched on its own source text, and a line naming exactly one
            // asset overrides the document asset, so a multi-asset invoice can split its lines per
            // machine.
            foreach (var l in d.lines) { var c = MatchAssets(s, l.source); l.asset = c.Count == 1 ? c[0].id : d.asset; }
            foreach (var a in d.anomalies) { var c = MatchAssets(s, a.source); a.asset = c.Count == 1 ? c[0].id : d.asset; }
            // Any re-association resets both review flags, which drops the document out of Analyze
            // until it is checked again.
            d.identityReviewed = false;
            d.confirmed = false;
        }
        /// <summary>
        /// Lowercase hex SHA-256 of the file bytes; Analyze groups on it to spot the same original
        /// imported twice.
        /// </summary>
        public static string Hash(string path) { using (var sha = SHA256.Create()) using (var f = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Strips spaces, euro signs and non-breaking spaces and turns commas into dots, so "1
        /// 234,50 €" gives 1234.50; text such as "1.234,56" becomes "1.234.56", fails to parse and
        /// yields null.
        /// </summary>
        public static decimal? Money(string x) { if (!decimal.TryParse(Regex.Replace(x ?? "", @"[ €\u00a0]", "").Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out decimal v)) return null; return v; }
        public static void Suggest(DocumentRecord d)
        {
            // Only switches to USD or GBP; when neither appears, whatever currency the document
            // already had is kept.
            if (Regex.IsMatch(d.text, @"\bUSD\b|\$", RegexOptions.IgnoreCase)) d.currency = "USD"; else if (Regex.IsMatch(d.text, @"\bGBP\b|£", RegexOptions.IgnoreCase)) d.currency = "GBP";
            // Previous lines and anomalies are cleared, so re-running replaces the suggestions
            // instead of appending to them.
            d.lines.Clear(); d.anomalies.Clear(); int page = 1, line = 0;
            // An amount is digits with optional space-separated thousands groups and up to two
            // decimals; a row is an optional reference, a label, a quantity, a unit from a fixed
            // list, then unit price and total, e.g. "FLT-200 Filtre huile 2 u 12,50 25,00 €".
            string money = @"\d+(?:[ \u00a0]\d{3})*(?:[.,]\d{1,2})?", row = @"^(?:(?<ref>[A-Za-z0-9][A-Za-z0-9./-]{2,})\s+)?(?<label>.+?)\s+(?<q>\d+(?:[.,]\d+)?)\s+(?<unit>u|un|pcs|piece|pièce|h|heure|l|kg)\s+(?<price>" + money + @")\s+(?<total>" + money + @")\s*(?:€|EUR)?$";
            // Removing CR first lets both CRLF and LF text split into the same lines.
            foreach (string raw in d.text.Replace("\r", "").Split('\n'))
            {
                line++; string s = raw.Trim(); var pm = Regex.Match(s, @"^\[Page (\d+)\]$"); if (pm.Success) { page = int.Parse(pm.Groups[1].Value); line = 0; continue; }if (s == "") continue;
                // Every matching line overwrites totalHT, so the last "TOTAL HT" in the text wins.
                var m1 = Regex.Match(s, @"(?:TOTAL\s*(?:H[ .]*T|HORS TAXES))\s*[:=]?\s*(?<v>" + money + ")", RegexOptions.IgnoreCase); if (m1.Success) d.totalHT = Money(m1.Groups["v"].Value);
                // Only the first document number is kept, and a capture shaped like dd/mm/yyyy is
                // rejected as a date.
                if (d.number == "") { var n = Regex.Match(s, @"(?:FACTURE|DEVIS|RAPPORT)\s*(?:N[°ºo.]|NO|NUMERO|#)?\s*[:#-]?\s*(?<no>[A-Z0-9][A-Z0-9_/-]{2,})", RegexOptions.IgnoreCase); if (n.Success && !Regex.IsMatch(n.Groups["no"].Value, @"^\d{2}/\d{2}/\d{4}$")) d.number = n.Groups["no"].Value; }
                // The first dd/mm/20yy date becomes ISO yyyy-mm-dd, e.g. "12/03/2024" gives
                // "2024-03-12", and is kept only when Dates.P returns a value.
                if (d.date == "") { var m = Regex.Match(s, @"\b(?<dd>\d{2})/(?<mm>\d{2})/(?<yy>20\d{2})\b"); if (m.Success) { string iso = m.Groups["yy"].Value + "-" + m.Groups["mm"].Value + "-" + m.Groups["dd"].Value; if (Dates.P(iso) != null) d.date = iso; } }
                // The first km reading wins; the decimal part sits outside group n and is dropped,
                // so "125 400,5 km" gives 125400.
                if (d.km == null) { var m = Regex.Match(s, @"(?<n>\d[\d \u00a0]*)(?:[.,]\d+)?\s*km\b", RegexOptions.IgnoreCase); if (m.Success) { decimal? v = Money(m.Groups["n"].Value); if (v != null) d.km = (double)v.Value; } }
                // A counter reading followed by km is the odometer, not engine hours.
                if (d.hours == null) { var m = Regex.Match(s, @"(?:HORAMETRE|COMPTEUR\s*(?:MOTEUR|GROUPE|HEURES)?|HEURES\s*(?:MOTEUR|GROUPE|D.UTILISATION))\s*[:=]?\s*(?<h>\d+(?:[.,]\d+)?)(?![\d \u00a0.,]*km\b)\s*(?:H|HEURES)?", RegexOptions.IgnoreCase); if (m.Success) { decimal? v = Money(m.Groups["h"].Value); if (v != null) d.hours = (double)v.Value; } }
                // Semicolon rows take priority: reference;label;quantity;unit;price, then optional
                // discount (default 0), total (null if absent) and position; quantity and price
                // must both parse.
                DocumentLine dl = null; string[] p = s.Split(';'); if (p.Length >= 5 && Money(p[2]) != null && Money(p[4]) != null) { dl = new DocumentLine { reference = p[0].Trim(), label = p[1].Trim(), quantity = Money(p[2]), unit = p[3].Trim(), unitPrice = Money(p[4]), discount = p.Length > 5 ? (Money(p[5]) ?? 0) : 0, total = p.Length > 6 ? Money(p[6]) : null, position = p.Length > 7 ? p[7].Trim() : "" }; }
                else { var lm = Regex.Match(s, row, RegexOptions.IgnoreCase); if (lm.Success) dl = new DocumentLine { reference = lm.Groups["ref"].Value, label = lm.Groups["label"].Value, quantity = Money(lm.Groups["q"].Value), unit = lm.Groups["unit"].Value, unitPrice = Money(lm.Groups["price"].Value), total = Money(lm.Groups["total"].Value) }; }
                // Each line inherits currency, page/line position, source text and the document
                // asset; label keywords set the labour or fluid kind, and any other label keeps
                // the DocumentLine default kind.
                if (dl != null) { dl.currency = d.currency; dl.page = page; dl.line = line; dl.source = s; dl.asset = d.asset; string nx = Normalize(dl.label); if (nx.Contains("MAIN") || nx.Contains("OEUVRE")) dl.kind = "Main-d’œuvre"; else if (nx.Contains("FLUID") || nx.Contains("REFRIGERANT")) dl.kind = "Fluide"; d.lines.Add(dl); }
                // A negation word anywhere on the line suppresses every anomaly for it, so "AUCUNE
                // FUITE D'HUILE" raises nothing.
                string q = Normalize(s); bool neg = Regex.IsMatch(q, @"\b(AUCUN|AUCUNE|SANS|ABSENCE|PAS DE)\b");
                // Each triple is code, label and pattern against the normalized line; several can
                // fire on the same line, and a priced line can also carry anomalies.
                if (!neg) foreach (var a in new[] { new[] { "FUITE_HUILE", "Fuite d’huile", "FUITE.*HUILE" }, new[] { "FUITE_FRIGO", "Fuite circuit frigorifique", "FUITE.*(FRIG|REFRIG|FLUID|GAZ)" }, new[] { "SURCHAUFFE", "Surchauffe", "SURCHAUFFE" }, new[] { "DEFAUT_FROID", "Défaut de froid", "(DEFAUT|PANNE|MANQUE).*(FROID|FRIG)" }, new[] { "TEMPERATURE_HORS_PLAGE", "Température hors plage", "TEMPERATURE.*(HORS|ECART|DEPASS)" }, new[] { "DEFAUT_FREIN", "Défaut de freinage", "(DEFAUT|PANNE|FUITE).*(FREIN)" } })
                        if (Regex.IsMatch(q, a[2])) d.anomalies.Add(new Anomaly { code = a[0], label = a[1], source = s, page = page, line = line, asset = d.asset });
            }
        }

        /// <summary>
        /// Throws on the first broken rule; the structural checks always apply, the content checks
        /// only to confirmed documents.
        /// </summary>
        public static void ValidateDocument(State s, DocumentRecord d)
        {
            // A document needs its original file; a set asset or job must exist, and the job must
            // concern the same asset.
            if (d.file == null || string.IsNullOrEmpty(d.file.path)) throw new Exception("Document original requis."); if (d.asset != "" && !s.assets.Any(a => a.id == d.asset)) throw new Exception("Équipement non reconnu."); if (d.job != "") { var j = s.jobs.FirstOrDefault(x => x.id == d.job); if (j == null) throw new Exception("Intervention absente."); if (d.asset != "" && j.asset != d.asset) throw new Exception("Document et intervention concernent des matériels différents."); }
            // Negative totals are refused so credit notes are not mixed into invoice comparisons.
            if (d.totalHT != null && d.totalHT < 0) throw new Exception("Montant HT négatif : classez un avoir séparément et ne le comparez pas à une facture.");
            // Unconfirmed documents stop here, so drafts may still lack date, supplier or number.
            if (!d.confirmed) return;
            // An unparseable date makes this comparison false and is caught by the next date check
            // instead.
            if (Dates.P(d.date) > DateTime.Today) throw new Exception("Date documentaire réelle future : vérifier le document.");
            if (!d.identityReviewed) throw new Exception("Vérifiez le rapprochement par immatriculation / numéro de parc / série.");
            if (Dates.P(d.date) == null || d.date == "" || d.supplier == "" || d.number == "") throw new Exception("Un document vérifié nécessite une date, un fournisseur et un numéro.");
            // A confirmed document must have an asset, or at least lines or anomalies that could
            // carry one.
            if (d.asset == "" && d.lines.Count == 0 && d.anomalies.Count == 0) throw new Exception("Affectez le document à un matériel ou ventilez ses lignes.");
            // Each confirmed line resolves to an existing asset, falling back to the document's;
            // quantity must be positive, price non-negative, discount within 0–100, currency equal
            // to the document's, and label and unit filled.
            foreach (var l in d.lines.Where(x => x.confirmed)) { if (!s.assets.Any(a => a.id == (l.asset == "" ? d.asset : l.asset))) throw new Exception("Chaque ligne vérifiée doit être affectée à un matériel."); if (l.quantity == null || l.quantity <= 0 || l.quantity == null || l.unitPrice == null || l.unitPrice < 0 || l.discount < 0 || l.discount > 100) throw new Exception("Vérifiez quantité, prix HT et remise."); if (l.currency != d.currency) throw new Exception("La devise de la ligne vérifiée diffère de celle du document."); if (l.label == "" || l.unit == "") throw new Exception("Désignation et unité requises."); }
            // Confirmed anomalies use the same asset fallback and also need a code.
            foreach (var a in d.anomalies.Where(x => x.confirmed)) if (!s.assets.Any(x => x.id == (a.asset == "" ? d.asset : a.asset)) || a.code == "") throw new Exception("Affectez chaque anomalie vérifiée et renseignez son code.");
        }
        /// <summary>
        /// Maps unit spellings to "u", "h" or "l"; anything else is returned normalized, e.g.
        /// "Pièces" gives "u" and "kg" gives "KG".
        /// </summary>
        public static string Unit(string u) { string x = Exact(u); if (new[] { "U", "UN", "UNITE", "UNITES", "PIECE", "PIECES", "PCS" }.Contains(x)) return "u"; if (new[] { "H", "HEURE", "HEURES" }.Contains(x)) return "h"; if (new[] { "L", "LITRE", "LITRES" }.Contains(x)) return "l"; return x; }
        /// <summary>
        /// The reference identifier is used when present, otherwise the label, then brand,
        /// specification, kind, unit and currency; same reference with different labels therefore
        /// shares a key.
        /// </summary>
        public static string LineKey(DocumentLine l) => ((l.reference != "" ? Identifier(l.reference) : Exact(l.label)) + "|" + Exact(l.brand) + "|" + Exact(l.specification) + "|" + Exact(l.kind) + "|" + Unit(l.unit) + "|" + l.currency);
        /// <summary>
        /// Drops the last segment, the currency, so recurrence ignores what currency a part was
        /// billed in.
        /// </summary>
        public static string TechnicalKey(DocumentLine l) => LineKey(l).Substring(0, LineKey(l).LastIndexOf("|"));
        /// <summary>
        /// Documents of the same job count as one operation; otherwise supplier, number and date
        /// identify it.
        /// </summary>
        public static string OpKey(DocumentRecord d) => d.job != "" ? "J:" + d.job : "D:" + d.supplier + "|" + Exact(d.number) + "|" + d.date;
        /// <summary>
        /// The line's own asset wins over the document's.
        /// </summary>
        public static string AssetId(DocumentRecord d, DocumentLine l) => l.asset != "" ? l.asset : d.asset;
        /// <summary>
        /// Builds a citation: type, number, date, supplier name (or a placeholder), file name, page
        /// and line, then the quoted excerpt.
        /// </summary>
        public static string Proof(State s, DocumentRecord d, int page, int line, string excerpt) { var supplier = s.suppliers.FirstOrDefault(x => x.id == d.supplier); return d.type + " " + d.number + " — " + Dates.Display(d.date) + " — " + (supplier == null ? "Fournisseur inconnu" : supplier.name) + " — " + (d.file == null ? "" : d.file.name) + " — page " + page + ", ligne " + line + "\n« " + excerpt + " »"; }
        public static List<Finding> Analyze(State s)
        {
            var f = new List<Finding>();
            // Only confirmed, identity-reviewed documents with an available source and a parseable
            // date are analysed, and credit notes are left out.
            var docs = s.documents.Where(d => d.confirmed && d.identityReviewed && d.sourceAvailable && Dates.P(d.date) != null && d.type != "Avoir").ToList();
            var invoiceGroups = docs.Where(d => d.type == "Facture").GroupBy(x => x.supplier + "|" + Exact(x.number)).ToList();
            // Invoices sharing supplier and number but with different dates are reported rather
            // than compared.
            foreach (var g in invoiceGroups.Where(g => g.Select(d => d.date).Distinct().Count() > 1)) f.Add(new Finding { id = "number:" + g.Key, kind = "Identité de facture à qualifier", title = "Même numéro de facture sur plusieurs dates", details = "Vérifier numéro réutilisé, version corrigée ou erreur de lecture. Ces factures sont exclues des comparaisons tant que leur identité n’est pas clarifiée.", documents = g.Select(d => d.id).ToList() });
            // Single-date groups keep their first document only, so re-imports of one invoice
            // count once.
            var invoices = invoiceGroups.Where(g => g.Select(d => d.date).Distinct().Count() == 1).Select(g => g.First()).ToList();
            // Duplicate hashes are searched over all documents, not just analysed ones; empty
            // hashes are ignored.
            foreach (var g in s.documents.GroupBy(d => d.sha256).Where(g => g.Key != "" && g.Count() > 1)) f.Add(new Finding { id = "hash:" + g.Key, kind = "Doublon", title = "Document original importé plusieurs fois", details = "Empreinte SHA-256 identique. Les répétitions d’import ne doivent pas être interprétées comme des réparations distinctes.", documents = g.Select(d => d.id).ToList() });
            // Keeps confirmed invoice lines that resolve to an asset.
            var lines = invoices.SelectMany(d => d.lines.Where(l => l.confirmed).Select(l => new { d, l, asset = AssetId(d, l) })).Where(x => x.asset != "").ToList();
            // Parts and fluids are grouped by asset, technical key and position, one entry per
            // operation, ordered by the date string (chronological for yyyy-mm-dd). A finding
            // needs at least two operations and either recurrenceCount of them within
            // recurrenceDays, or two consecutive recent ones at most rapidDays apart, e.g. 2 and
            // 20 January with rapidDays 30 gives 18 days, which counts as rapid. Km and hours come
            // from the line, or from the document when it targets the same asset, and a gap is
            // shown only when it does not decrease.
            foreach (var g in lines.Where(x => x.l.kind == "Pièce" || x.l.kind == "Fluide").GroupBy(x => x.asset + "|" + TechnicalKey(x.l) + "|" + Exact(x.l.position))) { var ordered = g.GroupBy(x => OpKey(x.d)).Select(h => h.First()).OrderBy(x => x.d.date).ToList(); if (ordered.Count < 2) continue; var recent = ordered.Where(x => Dates.P(x.d.date) >= DateTime.Today.AddDays(-s.company.recurrenceDays) && Dates.P(x.d.date) <= DateTime.Today).ToList(); var intervals = recent.Zip(recent.Skip(1), (a, b) => (Dates.P(b.d.date).Value - Dates.P(a.d.date).Value).TotalDays); bool rapid = intervals.Any(days => days >= 0 && days <= s.company.rapidDays); if (recent.Count >= s.company.recurrenceCount || rapid) { var a = ordered.First(); var b = ordered.Last(); string details = ordered.Count + " interventions distinctes sur le même matériel, la même référence et la même position. " + recent.Count + " sur " + s.company.recurrenceDays + " jours. Seuil d’alerte paramétrable ; aucune durée de vie constructeur n’est déduite.\n"; double? ak = a.l.km ?? (a.d.asset == a.asset ? a.d.km : null), bk = b.l.km ?? (b.d.asset == b.asset ? b.d.km : null), ah = a.l.hours ?? (a.d.asset == a.asset ? a.d.hours : null), bh = b.l.hours ?? (b.d.asset == b.asset ? b.d.hours : null); if (ak != null && bk != null && bk >= ak) details += "Écart entre première et dernière : " + (bk - ak) + " km.\n"; if (ah != null && bh != null && bh >= ah) details += "Écart entre première et dernière : " + (bh - ah) + " h.\n"; details += "\n" + string.Join("\n\n", ordered.Select(x => Proof(s, x.d, x.l.page, x.l.line, x.l.source))); f.Add(new Finding { id = "rec:" + g.Key, kind = "Récurrence pièce", title = a.l.label + " : remplacements rapprochés à examiner", asset = a.asset, key = LineKey(a.l), details = details, documents = ordered.Select(x => x.d.id).ToList() }); } }
            // Anomalies come from invoices, reports and inspections, grouped by asset and code.
            foreach (var g in docs.Where(d => d.type == "Facture" || d.type == "Rapport" || d.type == "Contrôle").SelectMany(d => d.anomalies.Where(a => a.confirmed).Select(a => new { d, a, asset = a.asset != "" ? a.asset : d.asset })).Where(x => x.asset != "").GroupBy(x => x.asset + "|" + Exact(x.a.code)))
            {
                var ordered = g.GroupBy(x => OpKey(x.d)).Select(h => h.First()).OrderBy(x => x.d.date).ToList();
                var recent = ordered.Where(x => Dates.P(x.d.date) >= DateTime.Today.AddDays(-s.company.recurrenceDays) && Dates.P(x.d.date) <= DateTime.Today).ToList();
                // Unlike parts, anomalies have no rapid rule; only the count within the window
                // matters.
                if (recent.Count < s.company.recurrenceCount) continue;
                f.Add(new Finding { id = "anomaly:" + g.Key, kind = "Anomalie récurrente", title = recent[0].a.label + " : " + recent.Count + " épisodes documentés", asset = recent[0].asset, details = "Constats vérifiés et interventions distinctes. Diagnostic et responsabilité restent à établir.\n\n" + string.Join("\n\n", recent.Select(x => Proof(s, x.d, x.a.page, x.a.line, x.a.source))), documents = recent.Select(x => x.d.id).ToList() });
            }
            // Each consecutive pair of EUR operations with the same line key and supplier produces
            // a finding, even an unchanged price. A non-positive previous price is skipped to
            // avoid dividing by zero. For 10.00 then 11.50, pc = 15, shown as "+15.0 %"; the kind
            // depends on same date or on priceAlert.
            foreach (var g in lines.Where(x => x.l.NetUnit != null && x.l.currency == "EUR" && x.d.currency == "EUR").GroupBy(x => LineKey(x.l) + "|" + x.d.supplier)) { var ordered = g.GroupBy(x => OpKey(x.d)).Select(h => h.First()).OrderBy(x => x.d.date).ToList(); for (int k = 1; k < ordered.Count; k++) { var a = ordered[k - 1]; var b = ordered[k]; if (a.l.NetUnit <= 0) continue; decimal pc = (b.l.NetUnit.Value - a.l.NetUnit.Value) / a.l.NetUnit.Value * 100m; f.Add(new Finding { id = "price:" + a.d.id + ":" + b.d.id + ":" + b.l.id, kind = b.d.date == a.d.date ? "Comparaison tarifaire (même date)" : (Math.Abs(pc) >= s.company.priceAlert ? "Variation tarifaire à examiner" : "Historique tarifaire"), title = b.l.label + " : " + pc.ToString("+0.0;-0.0;0") + " %", asset = b.asset, key = LineKey(b.l), supplier = b.d.supplier, previous = a.l.NetUnit, current = b.l.NetUnit, percent = pc, details = (b.l.reference == "" || b.l.brand == "" || b.l.specification == "" ? "Identité technique incomplète (référence/marque/spécification) : vérifier l’équivalence avant décision.\n" : "") + "Même clé de référence/désignation, marque, spécification, nature, unité, devise et fournisseur. Comparaison des prix unitaires HT après remise ; transport et main-d’œuvre restent des postes distincts. Une hausse ne prouve pas une surfacturation.\n\nAvant : " + Dates.Euro(a.l.NetUnit.Value) + " / " + a.l.unit + "\n" + Proof(s, a.d, a.l.page, a.l.line, a.l.source) + "\n\nAprès : " + Dates.Euro(b.l.NetUnit.Value) + " / " + b.l.unit + "\n" + Proof(s, b.d, b.l.page, b.l.line, b.l.source), documents = new List<string> { a.d.id, b.d.id } }); } }
            foreach (var invoice in invoices)
            {
                // The quote must share the supplier and either the invoice's job or, without a
                // job, its quote number; the latest by date string is used.
                var recent = docs.Where(d => d.type == "Devis" && d.supplier == invoice.supplier && (invoice.job != "" ? d.job == invoice.job : (invoice.quoteNumber != "" && d.number == invoice.quoteNumber))).OrderByDescending(d => d.date).ToList(); if (recent.Count == 0) continue; var quote = recent.First();
                // A non-EUR side produces only a currency finding and skips all amount
                // comparisons.
                if (invoice.currency != "EUR" || quote.currency != "EUR") { f.Add(new Finding { id = "currency:" + invoice.id, kind = "Devise à traiter séparément", title = "Conversion de devise non automatique", asset = invoice.asset, details = "Devis : " + quote.currency + " ; facture : " + invoice.currency + ". Les montants sont conservés ; aucune comparaison monétaire en EUR n’est déduite.", documents = new List<string> { quote.id, invoice.id } }); continue; }
                if (invoice.totalHT != null && quote.totalHT != null) { decimal delta = invoice.totalHT.Value - quote.totalHT.Value; if (delta != 0) f.Add(new Finding { id = "total:" + quote.id + ":" + invoice.id, kind = "Écart devis / facture", title = "Écart global HT : " + Dates.Euro(delta), asset = invoice.asset, previous = quote.totalHT, current = invoice.totalHT, details = "Montants HT confirmés : devis " + quote.number + " " + Dates.Euro(quote.totalHT.Value) + " ; facture " + invoice.number + " " + Dates.Euro(invoice.totalHT.Value) + ". Vérifier avenants, travaux supplémentaires autorisés et périmètre avant contestation.", documents = new List<string> { quote.id, invoice.id } }); }
                // Lines pair on key, position and asset; with exactly one match, net price or
                // quantity is compared, with none the line is reported as extra, and with several
                // nothing is reported.
                foreach (var l in invoice.lines.Where(x => x.confirmed)) { var m = quote.lines.Where(quoteLine => quoteLine.confirmed && LineKey(quoteLine) == LineKey(l) && Exact(quoteLine.position) == Exact(l.position) && AssetId(quote, quoteLine) == AssetId(invoice, l)).ToList(); if (m.Count == 1) { var a = m[0]; if (l.NetUnit != a.NetUnit || l.quantity != a.quantity) f.Add(new Finding { id = "compare:" + quote.id + ":" + invoice.id + ":" + l.id, kind = "Écart ligne devis / facture", title = l.label + " : prix ou quantité différent", asset = AssetId(invoice, l), details = "Devis : " + N(a.quantity) + " " + a.unit + " × " + N(a.NetUnit) + " € HT nets ; facture : " + N(l.quantity) + " " + l.unit + " × " + N(l.NetUnit) + " € HT nets.\n\n" + Proof(s, quote, a.page, a.line, a.source) + "\n\n" + Proof(s, invoice, l.page, l.line, l.source), documents = new List<string> { quote.id, invoice.id } }); } else if (m.Count == 0) f.Add(new Finding { id = "extra:" + invoice.id + ":" + l.id, kind = "Poste non rapproché", title = l.label + " : poste absent des lignes vérifiées du devis", asset = AssetId(invoice, l), details = "Une ligne supplémentaire peut être légitime. Vérifier le devis complet, les lignes non validées et les autorisations de travaux.\n" + Proof(s, invoice, l.page, l.line, l.source), documents = new List<string> { quote.id, invoice.id } }); }
            }

            foreach (var d in docs.Where(d => (d.type == "Facture" || d.type == "Devis") && d.currency == "EUR"))
                foreach (var l in d.lines.Where(x => x.confirmed && x.total != null && x.quantity != null && x.NetUnit != null))
                {
                    // Rounding uses the decimal default (to even): 3 × 12.345 = 37.035 gives
                    // 37.04; a confirmed total of 37.00 differs by 0.04, above the 0.02 tolerance,
                    // and is flagged.
                    decimal expected = Math.Round(l.quantity.Value * l.NetUnit.Value, 2);
                    if (Math.Abs(expected - l.total.Value) > 0.02m) f.Add(new Finding { id = "arith:" + d.id + ":" + l.id, kind = "Calcul à vérifier", title = l.label + " : montant de ligne incohérent", asset = AssetId(d, l), details = "Quantité × prix HT après remise = " + Dates.Euro(expected) + " ; montant confirmé sur le document = " + Dates.Euro(l.total.Value) + ". Vérifier remises, frais et arrondis.\n" + Proof(s, d, l.page, l.line, l.source), documents = new List<string> { d.id } });
                }

            return f;
        }
        /// <summary>
        /// French formatting, e.g. 12.5 gives "12,5"; null gives "inconnu".
        /// </summary>
        static string N(object value) => value == null ? "inconnu" : System.Convert.ToString(value, CultureInfo.GetCultureInfo("fr-FR"));
        /// <summary>
        /// Vehicles are cited by plate, other assets by park number (or refCode when empty) and
        /// serial; details switch to CRLF so the letter keeps its line breaks.
        /// </summary>
        public static string Draft(State s, Finding f) { var a = s.assets.FirstOrDefault(x => x.id == f.asset); string l = a == null ? "Matériel à préciser" : a.name + " — " + (Catalog.Family(a) == "Véhicules routiers" ? "immatriculation " + a.refCode : "parc " + (a.parkNumber != "" ? a.parkNumber : a.refCode) + " / série " + a.serial); return "Objet : demande d’explications et de vérification — " + l + "\r\n\r\nMadame, Monsieur,\r\n\r\nLe suivi documentaire de notre matériel fait apparaître le point suivant : " + f.title + ".\r\n\r\nÉléments à examiner :\r\n" + f.details.Replace("\n", "\r\n") + "\r\n\r\nMerci de nous transmettre les justificatifs techniques et tarifaires correspondants, ainsi que, le cas échéant, les autorisations de travaux supplémentaires. Pour les interventions répétées, merci de préciser le diagnostic, les causes identifiées et les conditions de garantie ou de prise en charge prévues au contrat.\r\n\r\nCes constats appellent une vérification contradictoire ; ils ne préjugent pas de votre responsabilité. Nous vous invitons à proposer, si une erreur est confirmée, la correction de facture ou la prise en charge adaptée.\r\n\r\nCordialement,\r\n" + s.company.name + "\r\n\r\nBrouillon à vérifier avant envoi — aucun message n’a été envoyé."; }
    }
}
