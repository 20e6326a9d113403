/*
 * Exposes REST endpoints to list, read, create, update, sync and delete source-system records, and
 * to list the portal and internal source systems for consumers. Each source system keeps its
 * settings as a JSON string; Password and Secret are encrypted before storing and blanked before
 * any record is returned. Writes also keep the record's trusted root certificate row in line with
 * its protocol settings and register, update or remove its scheduled job through ConnectorJob.
 * Helper methods only stage changes on the shared db context, so each action's own
 * SaveChangesAsync call commits them.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using BiPortal.Classes.Connectors;
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Newtonsoft.Json.Linq;

// ReSharper disable once CheckNamespace
namespace BiPortal.Controllers.WebApiControllers
{
    [RoutePrefix("api/SourceSystems")]
    public class SourceSystemsController : BaseController
    {
        [HttpGet]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public IQueryable<SourceSystem> GetSourceSystems()
        {
            // Built-in systems are left out of this admin list; the loop below runs the query and
            // blanks the secrets on each loaded entity.
            var sourceSystems = db.SourceSystems
                .Where(ss => ss.IsBuiltIn == false)
                .Include(ss => ss.DraftArea);
            foreach (var sourceSystem in sourceSystems)
            {
                sourceSystem.Configuration = RemoveSensitiveInformation(sourceSystem.Configuration);
            }

            return sourceSystems;
        }

        [HttpGet]
        [Route("controlNodeSourceSystem")]
        [ResponseType(typeof(SourceSystem))]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer|RoleTypes.GlossaryReader)]
        public async Task<IHttpActionResult> GetNodeSourceSystems()
        {
            var objectIds = await GetObjectGuids();
            // A portal system is shown when its configuration lists no audience GUIDs, or when any
            // listed GUID is among the caller's GUIDs from GetObjectGuids. For example, audiences
            // {A, B} with caller GUIDs {B} is included, and audiences {A} with {B} is not.
            var portalSourceSystems =
                await db.SourceSystems.Where(x => x.Type == ConnectorTypes.BIPortal.ToString()).ToListAsync();
            var allocatedSourceSystems = portalSourceSystems.Where(ss =>
                    !SourceSystemManagement.GetAudiencesGuidList(ss.Configuration).Any() ||
                    SourceSystemManagement.GetAudiencesGuidList(ss.Configuration).Any(aud => objectIds.Contains(aud)))
                .ToList();

            foreach (var allocatedSourceSystem in allocatedSourceSystems)
            {
                // Only non-blank configurations are parsed, because an empty string is not valid
                // JSON.
                if (!string.IsNullOrWhiteSpace(allocatedSourceSystem.Configuration))
                {
                    allocatedSourceSystem.Configuration = RemoveSensitiveInformation(allocatedSourceSystem.Configuration);
                }
            }

            return Ok(allocatedSourceSystems);
        }

        [HttpGet]
        [Route("internalSourceSystem")]
        [ResponseType(typeof(SourceSystem))]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer|RoleTypes.GlossaryReader)]
        public IHttpActionResult GetInternalSourceSystem()
        {
            // First throws if no row has the Internal type.
            var sourceSystem =
                db.SourceSystems.First(x => x.Type == ConnectorTypes.Internal.ToString());

            if (!string.IsNullOrWhiteSpace(sourceSystem.Configuration))
            {
                sourceSystem.Configuration = RemoveSensitiveInformation(sourceSystem.Configuration);
            }

            return Ok(sourceSystem);
        }

        // GET: api/SourceSystems/5
        [HttpGet]
        [Route("{id:int}")]
        [ResponseType(typeof (SourceSystem))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> GetSourceSystem(int id)
        {
            var sourceSystem = await db.SourceSystems.FindAsync(id);
            // Built-in systems are reported as not found, so this endpoint cannot expose them.
            if (sourceSystem == null || sourceSystem.IsBuiltIn)
            {
                return NotFound();
            }

            sourceSystem.Configuration = RemoveSensitiveInformation(sourceSystem.Configuration);
            return Ok(sourceSystem);
        }

        // PUT: api/SourceSystems/5
        [HttpPut]
        [Route("{id:int}")]
        [ResponseType(typeof (void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PutSourceSystem(int id, SourceSystem sourceSystem)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Built-in systems cannot be edited, and the route id must match the body id.
            if (id != sourceSystem.Id || sourceSystem.IsBuiltIn)
            {
                return BadRequest();
            }

            // Only the Configuration column is selected, so no tracked copy of the row is loaded
            // to clash with attaching the incoming entity below.
            var storedConfiguration = await db.SourceSystems.Where(ss => ss.Id == id)
                .Select(ss => ss.Configuration).FirstOrDefaultAsync();
            // Newly typed secrets are encrypted first. Empty ones are then filled with the stored
            // values, which are already encrypted, so they are not encrypted a second time. A
            // client that sends back the blanked configuration from a GET keeps its stored
            // secrets.
            sourceSystem.Configuration = EncryptSensitiveInformation(sourceSystem.Configuration);
            if (!string.IsNullOrWhiteSpace(storedConfiguration))
            {
                sourceSystem.Configuration = KeepStoredSecrets(sourceSystem.Configuration, storedConfiguration);
            }
            // The certificate change is only staged here and is committed by the same
            // SaveChangesAsync as the entity.
            SaveThumbprint(sourceSystem);

            ConnectorJob.AddOrUpdate(sourceSystem.Id, sourceSystem.ConType, 10);
            db.Entry(sourceSystem).State = EntityState.Modified;

            try
            {
                await db.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // If the row was deleted meanwhile, the result is 404; any other concurrency
                // conflict is rethrown.
                if (!SourceSystemExists(id))
                {
                    return NotFound();
                }
                throw;
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        // POST: api/SourceSystems/Sync/5
        [HttpPost]
        [Route("Sync/{id:int}")]
        [ResponseType(typeof (void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> SyncSourceSystem(int id)
        {
            var sourceSystem = await db.SourceSystems.FirstOrDefaultAsync(ss => ss.Id == id);
            // A missing system and a disabled system both get the same BadRequest message.
            if (sourceSystem != null && sourceSystem.Enabled)
            {
                sourceSystem.SyncStatusType = SyncStatus.Pending;
                sourceSystem.Message = "Sync pending";

                // The pending status is saved before the on-demand job is queued, so the record
                // already shows Pending when the job starts.
                await db.SaveChangesAsync();

                ConnectorJob.OnDemand(sourceSystem.Id, sourceSystem.ConType);
                
                return StatusCode(HttpStatusCode.NoContent);
            }

            return BadRequest($"Could not find source system with Id {id}");
        }


        // POST: api/SourceSystems
        [HttpPost]
        [ResponseType(typeof (SourceSystem))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostSourceSystem(SourceSystem sourceSystem)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            sourceSystem.Configuration = EncryptSensitiveInformation(sourceSystem.Configuration);

            this.db.SourceSystems.Add(sourceSystem);
            // The first save stores the row, so sourceSystem.Id holds its key before
            // SaveThumbprint links a certificate to it. A second save then commits that
            // certificate.
            await db.SaveChangesAsync();

            SaveThumbprint(sourceSystem);
            await db.SaveChangesAsync();

            if (sourceSystem.ConType == ConnectorTypes.BIPortal)
            {

                // A BIPortal system also gets a navigation panel built from the "icon" and "url"
                // keys of its configuration and from the system's name.
                JObject config = JObject.Parse(sourceSystem.Configuration);

                var navigationPanel = new AppNavigationPanel()
                {
                    Audience = "",
                    Icon = config["icon"].ToString(),
                    Id = 0,
                    InNewTab = true,
                    Name = sourceSystem.Name,
                    Url = config["url"].ToString()
                };

                this.db.AppNavigationPanels.Add(navigationPanel);

                await db.SaveChangesAsync();
            }

            ConnectorJob.AddOrUpdate(sourceSystem.Id, sourceSystem.ConType, 10);

            return Ok(sourceSystem);
        }

        // DELETE: api/SourceSystems/5
        [HttpDelete]
        [Route("{id:int}")]
        [ResponseType(typeof (SourceSystem))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DeleteSourceSystem([FromUri]int id)
        {
            // The RemoveRecords query key is matched case-insensitively. If it is absent,
            // FirstOrDefault yields a default pair with a null Value, and TryParse leaves the flag
            // false. For example, ?removerecords=TRUE gives true, and ?RemoveRecords=yes gives
            // false.
            var removeRecords = Request.GetQueryNameValuePairs()
                .FirstOrDefault(
                    val => val.Key.Equals("RemoveRecords", StringComparison.InvariantCultureIgnoreCase));

            bool removeRecordsFlag;
            bool.TryParse(removeRecords.Value, out removeRecordsFlag);

            var sourceSystem = await db.SourceSystems.FindAsync(id);
            if (sourceSystem == null || sourceSystem.IsBuiltIn)
            {
                return NotFound();
            }
            SaveThumbprint(sourceSystem);
            // The scheduled job is removed and the connector cleans up, passing the flag, before
            // the row itself is deleted. The pending certificate change is committed by the same
            // save.
            ConnectorJob.Remove(sourceSystem.Id);

            using (var connector = new ConnectorBuilder().WithSourceSystem(sourceSystem).Build())
            {
                await connector.Cleanup(removeRecordsFlag);
            }

            db.SourceSystems.Remove(sourceSystem);
            await db.SaveChangesAsync();

            return Ok(sourceSystem);
        }

        private bool SourceSystemExists(int id)
        {
            // Count above zero acts as an existence check for the concurrency handler.
            return db.SourceSystems.Count(e => e.Id == id) > 0;
        }

        /// <summary>
        /// Restores each of Password and Secret only when the incoming JSON has that key with an
        /// empty or null value and the stored JSON has the key. For example, incoming
        /// {"Password":""} with stored {"Password":"x"} gives "x". If the key is absent from the
        /// incoming JSON, it stays absent.
        /// </summary>
        private static string KeepStoredSecrets(string configuration, string storedConfiguration)
        {
            JObject config = JObject.Parse(configuration);
            JObject stored = JObject.Parse(storedConfiguration);

            foreach (var field in new[] { "Password", "Secret" })
            {
                var fieldValue = config[field];
                if (fieldValue != null && string.IsNullOrEmpty(fieldValue.Value<string>()) && stored[field] != null)
                {
                    config[field] = stored[field];
                }
            }

            return config.ToString();
        }

        private string EncryptSensitiveInformation(string configuration)
        {
            // Each call parses and reserializes the JSON. Empty secret values stay empty, which
            // KeepStoredSecrets relies on to spot unchanged fields.
            configuration = EncryptSensitiveInformationField(configuration, "Password");
            configuration = EncryptSensitiveInformationField(configuration, "Secret");

            return configuration;
        }

        private string EncryptSensitiveInformationField(string configuration, string field)
        {
            JObject config = JObject.Parse(configuration);

            var fieldValue = config[field];
            if (fieldValue != null && fieldValue.Value<string>().Length > 0)
            {
                config[field] = Encryption.Encrypt(fieldValue.Value<string>());
            }

            return config.ToString();
        }

        /// <summary>
        /// Present keys are kept but set to empty strings, so clients still see the fields, and
        /// sending them back unchanged leaves the stored values in place.
        /// </summary>
        private static string RemoveSensitiveInformation(string configuration)
        {
            JObject config = JObject.Parse(configuration);

            var password = config["Password"];
            if (password != null)
            {
                config["Password"] = string.Empty;
            }

            var secret = config["Secret"];
            if (secret != null)
            {
                config["Secret"] = string.Empty;
            }

            return config.ToString();
        }

        private void SaveThumbprint(SourceSystem sourceSystem)
        {
            JObject config = JObject.Parse(sourceSystem.Configuration);

            var protocol = config["ProtocolType"];
            var thumbprintValue = config["Thumbprint"];
            var privateCa = config["PrivateCA"];

            // The certificate row is kept only when ProtocolType is exactly "Https", PrivateCA is
            // true and Thumbprint is present. In any other case, an existing row for this system
            // is removed.
            if (protocol == null || protocol.Value<string>() != "Https"
                                 || privateCa == null || !privateCa.Value<bool>() || thumbprintValue == null)
            {
                var existingCertificate = db.TrustedRootCertificates.FirstOrDefault(trc => trc.SourceSystemId == sourceSystem.Id);
                if (existingCertificate != null)
                {
                    db.TrustedRootCertificates.Remove(existingCertificate);
                }
            }
            else
            {
                // Spaces are stripped and letters uppercased, so "ab cd 12" becomes "ABCD12".
                var thumbprint = thumbprintValue.Value<string>().Replace(" ", string.Empty).ToUpperInvariant();

                // The upsert is keyed on SourceSystemId, so an existing certificate row for this
                // system is updated instead of a second one being added.
                db.TrustedRootCertificates.AddOrUpdate(x => new {x.SourceSystemId}, new[]
                {
                    new TrustedRootCertificate()
                    {
                        Thumbprint = thumbprint,
                        SourceSystemId = sourceSystem.Id
                    }
                });
            }
        }
    }
}
