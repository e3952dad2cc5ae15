/*
 * Builds a demo SiteService: it starts from the default type profiles, keeps two categories
 * enabled, signs in as the manager account that Initialize creates, and adds two sample assets
 * through the same Action path that ordinary requests use.
 */
using System;
using System.Collections.Generic;

namespace ParcPilot360
{
    public static class DemoScenario
    {
        public static SiteService Create(string root)
        {
            var service = new SiteService(root);
            var types = SiteService.Defaults();
            // Only the "Utilitaire" and "Levage" profiles stay enabled, which matches the
            // categories of the two sample assets added below.
            foreach (TypeProfile type in types) type.enabled = type.name == "Utilitaire" || type.name == "Levage";
            service.Initialize("Dépôt Horizon — parc fictif", "demo", "Camille Martin", "DemoLocal2026!", types);
            SiteUser manager = service.Authenticate(service.Login("demo", "DemoLocal2026!", "scenario"));
            service.Action(manager, Req(service, "asset", new Asset { name = "Fourgon atelier", refCode = "DEMO-001", category = "Utilitaire", responsible = "Équipe transport" }));
            service.Action(manager, Req(service, "asset", new Asset { name = "Gerbeur dépôt", refCode = "DEMO-002", category = "Levage", responsible = "Équipe atelier" }));
            return service;
        }

        public static SiteRequest Req(SiteService s, string action, object value)
        {
            // The revision is read when Req is called, so each request carries the revision
            // current at that moment. The value is serialized and read back so that data becomes a
            // plain dictionary of its fields.
            return new SiteRequest { revision = s.Db.revision, action = action, data = s.Json.Deserialize<Dictionary<string, object>>(s.Json.Serialize(value)) };
        }
    }
}
