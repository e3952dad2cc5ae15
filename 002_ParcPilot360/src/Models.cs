/*
 * Defines the data shapes of a maintenance tracker for equipment and vehicles: company settings,
 * assets, maintenance rules, jobs, counter readings, suppliers, documents with extracted lines and
 * anomalies, findings, claims and an audit trail. State gathers them all, and Store serializes it
 * to JSON with JavaScriptSerializer. Every member is a public field with a default, so a field
 * missing from a saved file keeps that default, while a field present in the file overwrites it.
 * Most records get an id from Dates.Id() when constructed, and other records refer to them through
 * plain string fields such as asset or job. SiteDatabase wraps a State together with users, type
 * profiles and a revision number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;
using UglyToad.PdfPig;

namespace ParcPilot360 {
  #region Modèles
  /// <summary>
  /// Store.ValidateReferences rejects a loaded file when window is below 1, recurrenceDays is below
  /// 1, recurrenceCount is below 2, or lead, rapidDays, annualBudget or priceAlert is negative. All
  /// the defaults here pass that check. year is taken from the clock when the object is
  /// constructed.
  /// </summary>
  public class Company { public string name="PME"; public int window=30;
    public int lead=14;
    public decimal annualBudget=0m;
    public int recurrenceDays=365;
    public int recurrenceCount=3;
    public int rapidDays=30;
    public decimal priceAlert=0m;
    public string country="FR"; public double leadKm=0, leadHours=0; public int year=DateTime.Today.Year; }
  /// <summary>
  /// The id set here is replaced by the stored value on deserialization. Rules, jobs and readings
  /// point back to an asset through this id, and a load fails if any of them names an id that no
  /// asset has.
  /// </summary>
  public class Asset { public string id=Dates.Id(); public string code="", name="", kind="Équipement", serial="", year="", location="", status="Actif", unit="Compteur", notes="", photo="", criticality="Normale"; public double counter=0; public decimal replacementValue=0m; public int expectedLifeMonths=0; public bool archived=false;
    public string refCode="", category="", categoryFamily="", parkNumber="", site="", responsible="", parentId="", usageBy="", usageUpdated=""; public RoadHistory road=new RoadHistory(); public double? avgHours, avgKm; public int usageDays=7; }
  /// <summary>
  /// asset must match an existing Asset.id for the state to load. The nullable km, hours, months
  /// and budget fields can stay unset, which is distinct from zero.
  /// </summary>
  public class Rule { public string id=Dates.Id(), asset="", name="", type="Les deux", unit="Compteur", trigger="8".ToString(), last="", lastDate="", notes="";
    public string kind="", baseDate="", fixedDate="", windowStart="", roadControl="", country="", validated="non", source="", scope="", checkedBy="", checkedDate="", baselineBy="", baselineKind=""; public double? baseKm, baseHours, km, hours, months; public decimal? budget; public bool mandatory=false, active=false; }
  /// <summary>
  /// at is stamped with today's date when the object is created, while date, nextDate and the
  /// nullable amount, actual, km and hours start unset.
  /// </summary>
  public class Job { public string id=Dates.Id(), at=Dates.S(DateTime.Today), asset="", rule="", type="Préventif", supplier="", summary="", cost="", counter="", parts="", nextAction="", attachment="", notes="";
    public string name="", date="", status="Devis demandé", result="", nextDate="", visitKind=""; public bool regularization=false; public decimal? amount, actual; public double? km, hours; }
  public class Reading { public string id=Dates.Id(), asset="", date=Dates.S(DateTime.Today), reporter="", note=""; public double counter=0; public double? km, hours; }
  public class SupplierCatalog { public string id=Dates.Id(), name="", city="", kind="Garage"; }
  public class MaintenanceEvent { public decimal totalHT=0m; public double counter=0; public string id=Dates.Id(), jobId="", assetId="", date="", label="", kind="Prestation", quantity="", unitPrice="", supplier="", quote="", invoice="", notes=""; }
  public class Attachment { public string id=Dates.Id(), eventId="", assetId="", name="", kind="Justificatif", data="", path=""; public long size=0; }
  public class Audit { public string id=Dates.Id(), date=Dates.S(DateTime.Now), action=""; }
  /// <summary>
  /// NetUnit treats discount as a percentage: with unitPrice 120 and discount 25 it gives 120 × (1
  /// − 0.25) = 90. A discount of 0 returns unitPrice unchanged, and a missing unitPrice yields null
  /// rather than zero.
  /// </summary>
  public class DocumentLine { public string id=Dates.Id(), asset="", reference="", label="", position="", brand="", specification=""; public string kind="Pièce", unit="u", currency="EUR", source=""; public decimal? quantity, unitPrice, total; public decimal discount=0m; public double? km, hours; public int page=1, line=0; public bool confirmed=false; public decimal? NetUnit => unitPrice.HasValue ? unitPrice.Value*(1m-discount/100m) : (decimal?)null; }
  public class Anomaly { public string id=Dates.Id(), code="", label="", source="", asset=""; public int page=1, line=0; public bool confirmed=false; }
  /// <summary>
  /// The attached file is part of State.Attachments, so Export copies its stored file into the
  /// backup and Import restores it under a new name. A record without a file is skipped.
  /// </summary>
  public class DocumentRecord { public string id=Dates.Id(), asset="", job="", supplier="", type="Autre", number="", date="", sha256="", text="", extraction="", identity="À rapprocher", quoteNumber="", reviewedBy="", reviewedDate="", notes="", decision="À vérifier"; public bool confirmed=false, identityReviewed=false, sourceAvailable=true; public string integrity="Original à vérifier"; public string currency="EUR"; public decimal? totalHT; public double? km, hours; public Attachment file; public string contract=""; public List<string> candidates=new List<string>(); public List<DocumentLine> lines=new List<DocumentLine>(); public List<Anomaly> anomalies=new List<Anomaly>(); }
  public class Finding { public string id="", kind="", title="", details="", asset="", key="", supplier=""; public decimal? previous, current, percent; public List<string> documents=new List<string>(); }
  public class Claim { public string id=Dates.Id(), finding="", asset="", status="Brouillon", text="", date=Dates.S(DateTime.Today), notes=""; public List<string> documents=new List<string>(); }
  /// <summary>
  /// version defaults to 4, and Save forces it back to 4. Parse refuses a state whose company,
  /// assets, rules, jobs, readings, suppliers, audit, documents or claims is null, or whose version
  /// lies outside 1 to 5.
  /// </summary>
  public class State { public int version=4; public Company company=new Company(); public List<Asset> assets=new List<Asset>(); public List<Rule> rules=new List<Rule>(); public List<Job> jobs=new List<Job>(); public List<Reading> readings=new List<Reading>(); public List<SupplierCatalog> suppliers=new List<SupplierCatalog>(); public List<MaintenanceEvent> events=new List<MaintenanceEvent>(); public List<Attachment> attachments=new List<Attachment>(); public List<DocumentRecord> documents=new List<DocumentRecord>(); public List<Claim> claims=new List<Claim>(); public List<Audit> audit=new List<Audit>();
    public List<FleetContract> contracts=new List<FleetContract>(); public List<FleetIssue> issues=new List<FleetIssue>(); public List<MaintenanceModel> models=new List<MaintenanceModel>();
    /// <summary>
    /// The sequence is lazy and yields the stored objects themselves, so Import can rewrite path
    /// and data on them while enumerating. Null entries, such as documents without a file, are
    /// filtered out last.
    /// </summary>
    public IEnumerable<Attachment> Attachments() { return attachments.Concat(events.OfType<Attachment>()).Concat(documents.Select(d=>d.file)).Where(d=>d!=null); } }
  public class Extraction { public string text="", method="", status=""; public int pages=0; }
  public class SiteDatabase { public State data=new State(); public List<SiteUser> users=new List<SiteUser>(); public List<TypeProfile> types=new List<TypeProfile>(); public string site=""; public int revision=0; }
  public class SiteUser { public string id=Dates.Id(), name="", login="", salt="", hash="", stamp=""; public bool admin=false, enabled=true; public List<string> domains=new List<string>(); }
  public class Session { public string user="", stamp=""; public DateTime expires; }
  public class TypeProfile { public string name="", family=""; public List<string> fields=new List<string>(), extra=new List<string>(); public bool enabled=false; }
  public class SiteRequest { public int revision; public string action=""; public Dictionary<string,object> data=new Dictionary<string,object>(); }
  /// <summary>
  /// Thrown to signal that an action is refused; the message is supplied by the caller.
  /// </summary>
  public class AccessDenied : Exception { public AccessDenied(string message) : base(message) {} }
  /// <summary>
  /// Its fixed message tells the user that the data was changed elsewhere and that they should
  /// refresh and try again.
  /// </summary>
  public class Conflict : Exception { public Conflict() : base("Les données ont été modifiées par ailleurs : actualisez puis recommencez.") {} }
  #endregion
}
