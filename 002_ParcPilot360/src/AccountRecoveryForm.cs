/*
 * Builds a window that replaces every account with one new administrator. It also holds a
 * self-check routine that runs the recovery against a throw-away data folder, and the rules that
 * decide whether a regulatory obligation is verified and whether a planned job breaks it. The form
 * compares the two passwords itself, then calls ResetAccounts before Persist, and closes with an
 * OK result only when neither throws. In Regulation, Required gates Describe, ValidateRule and
 * ValidateJob. Verified combines the country, source, date, checker and scope checks. Limit
 * supplies the date that ValidateJob enforces.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace ParcPilot360
{
    public class AccountRecoveryForm : Form
    {
        /// <summary>
        /// All behaviour lives in the button handler. The caller reads DialogResult to learn
        /// whether a new administrator was saved, because any failure leaves the form open.
        /// </summary>
        public AccountRecoveryForm(SiteService service)
        {
            Text = "ParcPilot360 — nouvel administrateur";
            ClientSize = new Size(650, 550);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 11);
            BackColor = Color.FromArgb(244, 247, 246);

            // A single column with AutoScroll keeps the stacked fields and the button reachable
            // when the window is smaller than its content.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(30),
                ColumnCount = 1,
                RowCount = 12,
                AutoScroll = true
            };
            panel.Controls.Add(new Label
            {
                Text = "Créer votre nouvel administrateur",
                AutoSize = true,
                Font = new Font("Segoe UI", 21, FontStyle.Bold),
                ForeColor = Color.FromArgb(20, 121, 111)
            });
            panel.Controls.Add(new Label
            {
                Text = "Les anciens comptes sont supprimés.\nVotre site, vos matériels et vos documents sont conservés.",
                AutoSize = true
            });

            // Name and login start pre-filled; the two password boxes start empty and mask their
            // input.
            var name = new TextBox { Text = "Administrateur", Width = 540 };
            var login = new TextBox { Text = "admin", Width = 540 };
            var password = new TextBox { UseSystemPasswordChar = true, Width = 540 };
            var confirm = new TextBox { UseSystemPasswordChar = true, Width = 540 };
            // Each pair adds its caption and then its box, so every caption sits directly above
            // its field in the single column.
            foreach (var item in new[] {
                Tuple.Create("Nom de la personne", name),
                Tuple.Create("Identifiant de connexion", login),
                Tuple.Create("Nouveau mot de passe — au moins 12 caractères", password),
                Tuple.Create("Confirmer le mot de passe", confirm)})
            {
                panel.Controls.Add(new Label { Text = item.Item1, AutoSize = true, Margin = new Padding(0, 14, 0, 5) });
                panel.Controls.Add(item.Item2);
            }

            var create = new Button
            {
                Text = "Enregistrer et ouvrir ParcPilot360",
                Height = 46,
                Width = 540,
                BackColor = Color.FromArgb(20, 121, 111),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 22, 0, 0)
            };
            // Any exception, whether from the mismatch check or from the service calls, lands in
            // the catch below, so nothing is closed or reported as success.
            create.Click += delegate(object sender, EventArgs e)
            {
                try
                {
                    // The mismatch is rejected before the service is touched, so no account
                    // changes when the confirmation differs.
                    if (password.Text != confirm.Text)
                    {
                        throw new Exception("Les deux mots de passe ne correspondent pas.");
                    }
                    // ResetAccounts returns the created user, whose name Persist records with the
                    // reason text. Persist runs second so that it saves the state the reset left.
                    SiteUser user = service.ResetAccounts(name.Text, login.Text, password.Text);
                    service.Persist("Nouvel administrateur après réinitialisation", user.name);
                    // Setting DialogResult before closing lets a modal caller tell success apart
                    // from the user simply closing the window.
                    DialogResult = System.Windows.Forms.DialogResult.OK;
                    Close();
                }
                catch (Exception exc)
                {
                    // Passing the form as owner keeps the message above this window while the user
                    // corrects the input.
                    MessageBox.Show(this, exc.Message, "Vérifiez la saisie", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            panel.Controls.Add(create);
            Controls.Add(panel);
        }
    }

    /// <summary>
    /// A self-checking routine that returns 0 when every check passes and 1 on the first failure,
    /// printing one OK line per passed check.
    /// </summary>
    public static class AccountRecoveryTests
    {
        public static int Run()
        {
            // A GUID suffix gives each run its own folder, and the finally block deletes it
            // whatever the outcome.
            string root = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "parc-recovery-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                SiteService service = new SiteService(root);
                var profiles = SiteService.Defaults();
                profiles[0].enabled = true;
                service.Initialize(
                    "Site conservé",
                    "ancien",
                    "Ancien administrateur",
                    "AncienMotDePasse123!",
                    profiles);
                // Login returns a session token, and Authenticate resolves that token back to a
                // user.
                SiteUser admin = service.Authenticate(
                    service.Login("ancien", "AncienMotDePasse123!", "test"));
                // An asset and a document linked to it are added so the reset can be shown to keep
                // site data.
                service.Db.data.assets.Add(new Asset
                {
                    id = "material",
                    name = "Matériel conservé",
                    refCode = "AA-123-BB",
                    category = "VL"
                });
                service.Db.data.documents.Add(new DocumentRecord
                {
                    id = "document",
                    asset = "material"
                });
                // This session is opened before the reset so the test can later prove that it no
                // longer authenticates.
                string oldToken = service.Login("ancien", "AncienMotDePasse123!", "test2");
                service.BeginAccountReset();
                // After BeginAccountReset the user list must be empty, while the single asset, the
                // single document and the site name must remain.
                if (service.Db.users.Count != 0 ||
                    service.Db.data.assets.Count != 1 ||
                    service.Db.data.documents.Count != 1 ||
                    service.Db.site != "Site conservé")
                {
                    throw new Exception("Réinitialisation destructive du site.");
                }
                Console.WriteLine("OK comptes supprimés, site et documents conservés");
                bool revoked = false;
                // Authenticate is expected to throw for a revoked token; getting past it without
                // an exception counts as a failure.
                try { service.Authenticate(oldToken); }
                catch { revoked = true; }
                if (!revoked) throw new Exception("Session ancienne conservée.");
                Console.WriteLine("OK anciennes sessions révoquées");
                SiteUser reset = service.ResetAccounts(
                    "Nouvel administrateur", "admin", "NouveauMotDePasse123!");
                service.Persist("Test réinitialisation", reset.name);
                // A second service opened on the same folder shows that the new administrator was
                // written to disk, not only held in memory.
                SiteService reopened = new SiteService(root);
                SiteUser newAdmin = reopened.Authenticate(
                    reopened.Login("admin", "NouveauMotDePasse123!", "new"));
                if (!newAdmin.admin || reopened.Db.users.Count != 1)
                {
                    throw new Exception("Nouvel administrateur non opérationnel.");
                }
                Console.WriteLine("OK nouvel administrateur actif après redémarrage");
                // A fresh token is taken before the password reset so its revocation can be
                // checked afterwards.
                string newToken = reopened.Login(
                    "admin", "NouveauMotDePasse123!", "reset");
                SiteUser resetAdmin = reopened.Authenticate(newToken);
                reopened.ResetPassword(
                    resetAdmin, resetAdmin.id, "AutreMotDePasse123!");
                reopened.Persist("Mot de passe réinitialisé", resetAdmin.name);
                bool oldRevoked = false;
                try { reopened.Authenticate(newToken); }
                catch { oldRevoked = true; }
                if (!oldRevoked) throw new Exception("Ancienne session non révoquée après changement de mot de passe.");
                // Login with the changed password must succeed; a throw here falls into the catch
                // and returns 1.
                reopened.Login("admin", "AutreMotDePasse123!", "changed");
                Console.WriteLine("OK nouveau mot de passe actif et ancienne session révoquée");
                // The count of four matches the four OK lines printed above.
                Console.WriteLine(
                    "PASS : 4 contrôles de récupération.");
                return 0;
            }
            catch (Exception exc)
            {
                Console.Error.WriteLine(exc);
                return 1;
            }
            finally
            {
                // The existence check avoids an error when no folder was created, and the
                // recursive delete removes everything the run wrote.
                if (System.IO.Directory.Exists(root))
                {
                    System.IO.Directory.Delete(root, true);
                }
            }
        }
    }

    public static class Regulation
    {
        /// <summary>
        /// A rule's country must be one of these keys to count as verified; the values are French
        /// display names.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> Countries =
            new System.Collections.Generic.Dictionary<string, string>
        {
            {"FR","France"},{"DE","Allemagne"},{"AT","Autriche"},{"BE","Belgique"},
            {"BG","Bulgarie"},{"CY","Chypre"},{"HR","Croatie"},{"DK","Danemark"},
            {"ES","Espagne"},{"EE","Estonie"},{"FI","Finlande"},{"GR","Grèce"},
            {"HU","Hongrie"},{"IE","Irlande"},{"IT","Italie"},{"LV","Lettonie"},
            {"LT","Lituanie"},{"LU","Luxembourg"},{"MT","Malte"},{"NL","Pays-Bas"},
            {"PL","Pologne"},{"PT","Portugal"},{"CZ","Tchéquie"},{"RO","Roumanie"},
            {"SK","Slovaquie"},{"SI","Slovénie"},{"SE","Suède"},{"NO","Norvège"},
            {"IS","Islande"},{"LI","Liechtenstein"},{"CH","Suisse"},{"GB","Royaume-Uni"}
        };
        /// <summary>
        /// A rule is regulatory when it is flagged mandatory or when its kind is the
        /// regulatory-control category.
        /// </summary>
        public static bool Required(Rule r) { return r.mandatory || r.kind == "Contrôle réglementaire"; }
        /// <summary>
        /// Every check must pass: the validated flag, the matching country, an absolute http or
        /// https source, a check date no later than today with a checker name, and a non-blank
        /// scope. For example, an https source checked tomorrow returns false.
        /// </summary>
        public static bool Verified(State s, Rule r)
        {
            if (r.validated != "oui") return false;
            // Rules without a road control must match the company's country; road-control rules
            // are compared with RoadControls.ExpectedCountry for the rule's asset.
            string expected = r.roadControl == ""
                ? s.company.country : RoadControls.ExpectedCountry(s, r.asset);
            if (r.country != expected || !Countries.ContainsKey(r.country)) return false;
            Uri uri; if (!Uri.TryCreate(r.source, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return false;
            DateTime? checkedDate = Dates.P(r.checkedDate); if (checkedDate == null || checkedDate.Value > DateTime.Today || string.IsNullOrWhiteSpace(r.checkedBy)) return false;
            return !string.IsNullOrWhiteSpace(r.scope);
        }
        /// <summary>
        /// Returns the earlier of the fixed date and the base date plus the months interval, or
        /// null when neither exists; months count only above zero. Example: a fixed date of 1 June
        /// and a base of 1 January plus 6 months (1 July) give 1 June.
        /// </summary>
        public static DateTime? Limit(Rule r)
        {
            var list = new System.Collections.Generic.List<DateTime>();
            var fd = Dates.P(r.fixedDate); if (fd != null) list.Add(fd.Value);
            var bd = Dates.P(r.baseDate); if ((r.months ?? 0) > 0 && bd != null) list.Add(bd.Value.AddMonths((int)r.months.Value));
            return list.Count > 0 ? (DateTime?)list.Min() : null;
        }
        /// <summary>
        /// Only regulatory rules are annotated; other rules leave the due entry untouched. The
        /// inactive note is appended to whichever message was chosen.
        /// </summary>
        public static void Describe(State s, Rule r, Due d, DateTime now)
        {
            if (!Required(r)) return;
            d.legalStatus = Verified(s, r) ? "Applicabilité vérifiée" : "Obligation à vérifier";
            d.legalMessage = Verified(s, r)
                ? "Référence : " + r.source + " · Vérification par " + r.checkedBy + " le " + Dates.Display(r.checkedDate)
                : "Vérifier le pays, la source officielle, les conditions d’application et le vérificateur avant de programmer. Ce suivi ne prouve pas la conformité du matériel.";
            if (!r.active) d.legalMessage += " Suivi obligatoire inactif : réactiver ou justifier la situation.";
        }
        /// <summary>
        /// Rules not marked validated pass unchecked. A validated regulatory rule must meet every
        /// Verified condition, otherwise saving is refused with the list of fields required.
        /// </summary>
        public static void ValidateRule(State s, Rule r)
        {
            if (r.validated == "oui")
            {
                if (Required(r) && !Verified(s, r)) throw new Exception("Pour vérifier cette obligation, renseignez le pays du site, une source officielle accessible par URL, les conditions d’application, la date et le nom du vérificateur.");
            }
        }
        /// <summary>
        /// Throws to refuse a job that would break a regulatory rule. A null or non-regulatory rule
        /// passes without checks.
        /// </summary>
        public static void ValidateJob(State s, Job j, Rule r)
        {
            if (r == null || !Required(r)) return;
            // Le devis préalable ne viole pas l’obligation : il documente
            // seulement l’anticipation. Le blocage commence à la programmation.
            if (j.status != "Programmé" && j.status != "Devis accepté") return;
            if (!r.active || !Verified(s, r))
            {
                throw new Exception("Cette obligation doit être active et son applicabilité vérifiée avant de programmer ou d’accepter le devis. Vous pouvez préparer une demande de devis.");
            }
            DateTime? limit = Limit(r);
            DateTime? planned = Dates.P(j.date);
            // A date past the limit is accepted only for a regularisation job that has non-blank
            // notes.
            if (limit != null && planned != null && planned.Value > limit.Value && !(j.regularization && !string.IsNullOrWhiteSpace(j.notes)))
            {
                throw new Exception("Date refusée : la limite obligatoire est le " + Dates.Display(Dates.S(limit.Value)) + ". Une obligation dépassée doit être régularisée avec la procédure prévue, sans reporter ni effacer l’échéance.");
            }
            // A counter threshold applies only when the rule has a positive interval and both the
            // baseline and the planned value are present. Example: baseHours 1000 and hours 250
            // reject a planned 1251 but allow 1250.
            if (r.hours != null && r.hours > 0 && r.baseHours != null && j.hours != null && j.hours > r.baseHours + r.hours)
            {
                throw new Exception("Le compteur prévu dépasse le seuil obligatoire.");
            }
            if (r.km != null && r.km > 0 && r.baseKm != null && j.km != null && j.km > r.baseKm + r.km)
            {
                throw new Exception("Le compteur prévu dépasse le seuil obligatoire.");
            }
        }
    }
}
