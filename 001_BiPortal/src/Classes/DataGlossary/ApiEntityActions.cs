/*
 * Creates, updates and deletes glossary entities sent through an API, checking each DTO and
 * recording per-item failures in Errors instead of throwing. Updates are split: DTOs not marked
 * Api, or whose stored entity is not Api-associated, take an internal path that keeps existing
 * non-Api links and only merges requested ones; the rest take an external path that rechecks name
 * and type and replaces all links. Creation and both update paths end in attribute validation,
 * which writes custom attribute values only when that entity has no attribute error.
 * SaveChangesAsync runs after many steps, so work saved earlier stays saved when later validation
 * fails.
 */
using BiPortal.Controllers.Helpers;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using BiPortal.Models.DTOs.External;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.DataGlossary
{
    public class ApiEntityActions
    {
        /// <summary>
        /// Applies only to custom attribute types of Type "Text" whose SubType is not "Multiline";
        /// a 120-character value passes and a 121-character one fails.
        /// </summary>
        private const int SHORT_TEXT_MAXIMUM = 120;
        private readonly BiPortalDbContext _ctx;
        /// <summary>
        /// Collects errors from every call made on this instance and is never cleared here. Each
        /// error's Id is an entity Id, a TempId, or 0 when the DTO has neither.
        /// </summary>
        internal List<EntityApiError> Errors = new List<EntityApiError>();

        public ApiEntityActions(BiPortalDbContext dbContext)
        {
            _ctx = dbContext;
        }

        /// <summary>
        /// Example: DTO Id 5 marked Api whose stored entity 5 is not Api goes internal, so its
        /// stored type wins. DTO Id 7 marked Api whose stored entity is Api, or absent, goes
        /// external. Internal results come first in the returned list.
        /// </summary>
        internal async Task<IEnumerable<Models.Entities.Entity>> UpdateExistingEntitiesAsync(IEnumerable<ApiEntityForUpdateDto> entityDtos)
        {
            var entityIds = entityDtos.Select(x => x.Id).ToList();
            var storedInternalIds = await _ctx.Entity
                .Where(x => entityIds.Contains(x.Id) && x.AssociationType != EntityAssociationType.Api)
                .Select(x => x.Id)
                .ToListAsync();
            var internalEntities = entityDtos.Where(x => x.AssociationType != EntityAssociationType.Api || storedInternalIds.Contains(x.Id)).ToList();
            var externalEntities = entityDtos.Where(x => x.AssociationType == EntityAssociationType.Api && !storedInternalIds.Contains(x.Id)).ToList();

            var result = new List<Models.Entities.Entity>();

            result.AddRange(await UpdateInternalEntitiesAsync(internalEntities));
            result.AddRange(await UpdateExternalEntitiesAsync(externalEntities));

            return result;
        }

        /// <summary>
        /// A DTO that fails several checks gets one error for each failed check. These filters are
        /// deferred, so the BIAssetTypes check runs a database query per DTO each time
        /// invalidEntityTypeIds is enumerated.
        /// </summary>
        internal async Task<IEnumerable<Models.Entities.Entity>> AddNewEntitiesAsync(IEnumerable<ApiEntityForCreationDto> entityDtos)
        {
            var invalidTempIds = entityDtos.Where(x => x.TempId == 0);
            var emptyNames = entityDtos.Where(x => string.IsNullOrWhiteSpace(x.Name));
            var invalidEntityTypeIds = entityDtos.Where(e => !_ctx.BIAssetTypes.Any(at => at.Id == e.EntityType));

            var validEntityDtos = entityDtos.Except(invalidTempIds).Except(emptyNames).Except(invalidEntityTypeIds);

            foreach (var entityDto in invalidTempIds)
                Errors.Add(new EntityApiError() { Id = 0, Message = $"Entity creation failed. TempId for {entityDto.Name} is required." });

            foreach (var entityDto in emptyNames)
                Errors.Add(new EntityApiError() { Id = entityDto.TempId, Message = $"Entity creation failed. Entity name for TempId {entityDto.TempId} is null, empty, or contains whitespace." });

            foreach (var entityDto in invalidEntityTypeIds)
                Errors.Add(new EntityApiError() { Id = entityDto.TempId, Message = $"Entity creation failed. EntityType {entityDto.EntityType} does not exist." });

            var result = new List<Models.Entities.Entity>();
            foreach (var entityDto in validEntityDtos)
            {
                // New entities are always Api-associated and published, with SourceSystemId fixed
                // at 1.
                var entity = new Models.Entities.Entity()
                {
                    Name = entityDto.Name,
                    EntityTypeId = entityDto.EntityType,
                    AssociationType = EntityAssociationType.Api,
                    AssociatedObjectId = entityDto.AssociatedObjectId,
                    SourceSystemId = 1,
                    IsPublished = true,
                    CustomAttributes = new List<CustomAttribute>()
                };

                _ctx.Entity.Add(entity);
                // Saving each entity on its own gives it its database Id, which is copied back to
                // the DTO and used as EntityId for new attribute rows. The entity stays saved and
                // is still returned if attribute validation then fails.
                await _ctx.SaveChangesAsync();
                entityDto.Id = entity.Id;

                // Validation records errors in Errors. Attribute values are written afterwards
                // in the same call only when no validation error was found.
                await ValidateAndUpdateAttributesAsync(entityDto, entity, entityDto.TempId);

                result.Add(entity);
            }

            return result;
        }

        /// <summary>
        /// Only Api-associated entities are removed. Unknown Ids and non-Api entities produce
        /// errors, and the rest of the request still goes ahead. The query is not materialized, so
        /// each filter below runs against the database again, and the missing-Id check runs once
        /// per requested Id.
        /// </summary>
        internal async Task DeleteEntitiesAsync(IEnumerable<int> entityIds)
        {
            var entities = _ctx.Entity
                .Include(x => x.Sources)
                .Include(x => x.Targets)
                .Where(x => entityIds.Contains(x.Id));

            var missingEntityIds = entityIds.Where(x => !entities.Select(y => y.Id).Contains(x));
            var entitiesToDelete = entities.Where(x => x.AssociationType == EntityAssociationType.Api);
            var entitiesToNotBeDeleted = entities.Where(x => x.AssociationType != EntityAssociationType.Api);

            foreach (var entityId in missingEntityIds)
                Errors.Add(new EntityApiError() { Id = entityId, Message = $"Entity deletion failed. Entity Id {entityId} not found." });

            foreach (var entity in entitiesToNotBeDeleted)
                Errors.Add(new EntityApiError() { Id = entity.Id, Message = $"Entity deletion failed for entity {entity.Id}. Internal entities cannot be deleted." });

            // Enumerating entitiesToDelete here runs its query; one save covers every removal.
            _ctx.Entity.RemoveRange(entitiesToDelete);
            await _ctx.SaveChangesAsync();
        }

        /// <summary>
        /// idField is only the Id reported in errors: the TempId on creation and the entity Id on
        /// update. All three checks report before the method returns. Example: required type 3 is
        /// absent and type 4 is sent as "  " gives two errors, and no values are written.
        /// </summary>
        private async Task ValidateAndUpdateAttributesAsync(ApiEntityDto entityDto, Models.Entities.Entity entity, int idField)
        {
            var customAttributeTypes = _ctx.CustomAttributeTypes
                .Include(x => x.EntityTypes)
                .Where(y => y.EntityTypes.Any(e => e.Id == entityDto.EntityType))
                .ToList();

            var requiredCustomAtrributeTypes = customAttributeTypes
                .Where(x => x.IsRequired)
                .ToList();

            var shortTextCustomAttributeTypes = customAttributeTypes
                .Where(x => x.Type == "Text" && x.SubType != "Multiline")
                .ToList();

            // Deferred, so it is evaluated twice: once in the error loop and again in the final
            // Any check.
            var missingAttributeTypes = requiredCustomAtrributeTypes
                .Where(e => !entityDto.CustomAttributes.Any(x => x.CustomAttributeTypeId == e.Id));

            var emptyAttributes = entityDto.CustomAttributes.Where(x => string.IsNullOrWhiteSpace(x.Value));

            // Null values are skipped here because the empty-value check already reports them. One
            // error is raised per attribute type, even when several values of that type are too
            // long.
            var textTooLongAttributeTypes = shortTextCustomAttributeTypes
                .Where(x => entityDto.CustomAttributes.Any(y => y.CustomAttributeTypeId == x.Id && y.Value != null && y.Value.Length > SHORT_TEXT_MAXIMUM));

            foreach (var attr in missingAttributeTypes)
                Errors.Add(new EntityApiError() { Id = idField, Message = $"Entity update failed. Custom attribute type Id {attr.Id} is required for entity id {idField}" });

            foreach (var attr in emptyAttributes)
                Errors.Add(new EntityApiError() { Id = idField, Message = $"Entity update failed. Custom attribute type Id {attr.CustomAttributeTypeId} is included but is null, empty, or contains whitespace for entity id {idField}" });

            foreach (var attr in textTooLongAttributeTypes)
                Errors.Add(new EntityApiError() { Id = idField, Message = $"Entity update failed, Custom attribute of type Id '{attr.Id}' on entity {idField} contains value longer than {SHORT_TEXT_MAXIMUM} characters." });

            if (missingAttributeTypes.Any() || emptyAttributes.Any() || textTooLongAttributeTypes.Any())
                return;

            await UpdateCustomAttributeValue(entityDto, entity);
        }

        /// <summary>
        /// Stored attributes whose Id is not in the DTO list are deleted first. Each DTO attribute
        /// is then matched by Id: no match adds a new row and a match overwrites its value. Saving
        /// per attribute lets the new row's Id be written back to caDto.Id. A newly created entity
        /// has an empty collection, so all of its attributes are added.
        /// </summary>
        private async Task UpdateCustomAttributeValue(ApiEntityDto entityDto, Models.Entities.Entity entity)
        {
            var removeAttributes = entity.CustomAttributes.Where(x => !entityDto.CustomAttributes.Any(y => y.Id == x.Id));
            _ctx.CustomAttributes.RemoveRange(removeAttributes);
            await _ctx.SaveChangesAsync();

            // Adding any new attribute needs a source system with this Type to exist, because
            // internalSs.Id is read without a null check.
            var internalSs = await _ctx.SourceSystems.FirstOrDefaultAsync(x => x.Type == ConnectorTypes.Internal.ToString());

            foreach (var caDto in entityDto.CustomAttributes)
            {
                var ca = entity.CustomAttributes.FirstOrDefault(x => x.Id == caDto.Id);
                if (ca == null) //add
                {
                    ca = new CustomAttribute()
                    {
                        EntityId = entity.Id,
                        CustomAttributeTypeId = caDto.CustomAttributeTypeId,
                        Value = caDto.Value,
                        SourceSystemId = internalSs.Id,
                        SourceItemId = string.Empty,
                    };

                    _ctx.CustomAttributes.Add(ca);
                }
                else //edit
                {
                    ca.Value = caDto.Value;
                }
                await _ctx.SaveChangesAsync();
                caDto.Id = ca.Id;
            }
        }

        /// <summary>
        /// Only DTOs that pass the Id, name and type checks are loaded. missingEntities is checked
        /// against every DTO, so a DTO that failed an earlier check also gets a "not found" error.
        /// </summary>
        private async Task<IEnumerable<Models.Entities.Entity>> UpdateExternalEntitiesAsync(IEnumerable<ApiEntityForUpdateDto> entityDtos)
        {
            var entityDtoTypes = entityDtos.Select(x => x.EntityType).ToList();

            var invalidIds = entityDtos.Where(x => x.Id == 0);
            var emptyNames = entityDtos.Where(x => string.IsNullOrWhiteSpace(x.Name));

            // Materialized once, so each distinct failing type is queried only during this pass.
            var invalidEntityTypeIds = entityDtoTypes.Where(e => !_ctx.BIAssetTypes.Any(at => at.Id == e)).ToList();
            var entityDtosWithInvalidType = entityDtos.Where(x => invalidEntityTypeIds.Contains(x.EntityType));

            var validEntityDtoIds = entityDtos.Except(invalidIds).Except(emptyNames).Except(entityDtosWithInvalidType).Select(x => x.Id).ToList();

            foreach (var entityDto in invalidIds)
                Errors.Add(new EntityApiError() { Id = 0, Message = $"Entity update failed. Entity {entityDto.Name} does not have a valid Id." });

            foreach (var entityDto in emptyNames)
                Errors.Add(new EntityApiError() { Id = entityDto.Id, Message = $"Entity update failed. Entity name for entity id {entityDto.Id} is null, empty, or contains whitespace." });

            foreach (var entityDto in entityDtosWithInvalidType)
                Errors.Add(new EntityApiError() { Id = entityDto.Id, Message = $"Entity update failed. Entity type id {entityDto.EntityType} does not exist." });

            var entities = await _ctx.Entity.Include(x => x.Sources).Include(x => x.Targets).Include(x => x.CustomAttributes).Where(x => validEntityDtoIds.Contains(x.Id)).ToListAsync();
            var missingEntities = entityDtos.Where(ed => !entities.Any(e => e.Id == ed.Id));

            foreach (var entityDto in missingEntities)
                Errors.Add(new EntityApiError() { Id = entityDto.Id, Message = $"Update failed. Entity Id {entityDto.Id} not found." });

            foreach (var entity in entities)
            {
                // If two DTOs share an Id, only the first one is applied.
                var entityDto = entityDtos.First(x => x.Id == entity.Id);
                await UpdateExternalEntityAsync(entityDto, entity);
            }

            // Includes entities whose attribute validation failed, since their name, type and
            // links were already saved.
            return entities;
        }

        /// <summary>
        /// The tracked entity's new name and type are saved by the SaveChangesAsync calls inside
        /// the relationship rebuild, before attribute validation runs.
        /// </summary>
        private async Task UpdateExternalEntityAsync(ApiEntityForUpdateDto entityDto, Models.Entities.Entity entity)
        {
            entity.Sources.Clear();
            entity.Targets.Clear();
            await _ctx.SaveChangesAsync();

            entity.Name = entityDto.Name;
            entity.EntityTypeId = entityDto.EntityType;

            await BuildEntityRelationshipsSegmentedAsync(entity.Sources, entityDto.Sources);
            await BuildEntityRelationshipsSegmentedAsync(entity.Targets, entityDto.Targets);

            await ValidateAndUpdateAttributesAsync(entityDto, entity, entityDto.Id);
        }

        /// <summary>
        /// Ids are loaded in pages of 250 until a page comes back empty, so there is always one
        /// extra query. Example: 600 Ids gives pages of 250, 250 and 100, then an empty page ends
        /// the loop after four queries. Ids with no matching entity are left out without an error.
        /// </summary>
        private async Task BuildEntityRelationshipsSegmentedAsync(ICollection<Models.Entities.Entity> original, IEnumerable<int> updatedIds)
        {
            original.Clear();
            await _ctx.SaveChangesAsync();

            var hasRecords = false;
            var pageNumber = 0;
            do
            {
                var currentRecords = updatedIds.Skip(pageNumber * 250).Take(250).ToList();
                pageNumber++;

                hasRecords = currentRecords.Any();

                var relatedRecords = await _ctx.Entity.Where(ent => currentRecords.Contains(ent.Id)).ToListAsync();
                foreach (var record in relatedRecords)
                    original.Add(record);

                await _ctx.SaveChangesAsync();
            }
            while (hasRecords);
        }

        /// <summary>
        /// This path checks only that each entity exists; DTO name and type are neither validated
        /// nor applied.
        /// </summary>
        private async Task<IEnumerable<Models.Entities.Entity>> UpdateInternalEntitiesAsync(IEnumerable<ApiEntityForUpdateDto> entityDtos)
        {
            var ids = entityDtos.Select(x => x.Id).ToList();

            var entities = await _ctx.Entity
                .Include(x => x.Sources)
                .Include(x => x.Targets)
                .Include(x => x.CustomAttributes)
                .Where(x => ids.Contains(x.Id))
                .ToListAsync();

            var missingEntityDtos = entityDtos.Where(x => !entities.Any(y => x.Id == y.Id));
            var validEntityDtos = entityDtos.Except(missingEntityDtos);

            foreach (var entityDto in missingEntityDtos)
                Errors.Add(new EntityApiError() { Id = entityDto.Id, Message = $"Entity update failed. Entity Id {entityDto.Id} not found." });

            foreach (var entityDto in validEntityDtos)
            {
                var entity = entities.First(x => x.Id == entityDto.Id);
                await UpdateInternalEntityAsync(entityDto, entity);
            }

            return entities;
        }

        /// <summary>
        /// Existing non-Api links are kept and existing Api links are replaced by the requested
        /// ones. Example: stored Sources {A internal, B Api} with DTO Sources [C] becomes {C, A},
        /// and B is dropped.
        /// </summary>
        private async Task UpdateInternalEntityAsync(ApiEntityForUpdateDto entityDto, Models.Entities.Entity entity)
        {
            var sources = entity.Sources.Where(x => x.AssociationType != EntityAssociationType.Api).ToList();
            var targets = entity.Targets.Where(x => x.AssociationType != EntityAssociationType.Api).ToList();
            entity.Sources.Clear();
            entity.Targets.Clear();

            var dtoSources = await _ctx.Entity.Where(x => entityDto.Sources.Contains(x.Id)).ToListAsync();
            var dtoTargets = await _ctx.Entity.Where(x => entityDto.Targets.Contains(x.Id)).ToListAsync();

            // Union keeps an entity only once when it is both requested and already linked.
            entity.Sources = dtoSources.Union(sources).ToList();
            entity.Targets = dtoTargets.Union(targets).ToList();

            await _ctx.SaveChangesAsync();

            await ValidateAndUpdateAttributesAsync(entityDto, entity, entityDto.Id);
        }
    }
}
