/*
 * Returns an asset's entity together with its custom attributes, grouped by attribute type. Both
 * endpoints look up Entity rows of association type Asset whose string AssociatedObjectId equals
 * the asset id. The query also loads the entity's assigned attributes with their types, and the
 * attribute types configured on the entity's asset type. Configured types that have no assigned
 * attribute get null-valued placeholders, so each configured type still shows up. The POST handles
 * many ids and returns a dictionary keyed by asset id, while the GET handles one id and returns
 * 404 when no entity matches.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using BiPortal.Classes.DataGlossary;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;

namespace BiPortal.Controllers.WebApiControllers
{
  [RoutePrefix("api/entitydetails")]
  public class EntityDetailsController : BaseController
  {
    [HttpPost, Route("assets"), BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public async Task<IHttpActionResult> GetEntityDetailsForAssetsAsync([FromBody] IEnumerable<int> assetIds)
    {
      // AssociatedObjectId is stored as a string, so the ids are converted before the Contains
      // filter in the query.
      var associatedObjectIds = assetIds.Select(val => val.ToString()).ToList();

      // Both Include paths load the navigation chains the loops below read: attributes with their
      // types, and the asset type's configured attribute types.
      var entities = await db.Entity
        .Include(nameof(Entity.CustomAttributes) + "." + nameof(CustomAttribute.CustomAttributeType))
        .Include(nameof(Entity.BIAssetType) + "." + nameof(BIAssetType.CustomAttributeTypes))
        .Where(entity => entity.AssociationType == EntityAssociationType.Asset
            && associatedObjectIds.Contains(entity.AssociatedObjectId))
        .ToListAsync();

      var dtos = new Dictionary<int, AssetEntityDetailsDto>();

      // Loops over the requested ids, not the query results, so an id with no entity is left out
      // of the dictionary and a repeated id just rewrites the same key.
      foreach (var id in assetIds)
      {
        // If several asset entities share one AssociatedObjectId, only the first in the loaded
        // list is used.
        var relatedEntity = entities.FirstOrDefault(entity => entity.AssociatedObjectId == id.ToString());
        if (relatedEntity == null)
          continue;

        var assignedCustomAttributes = relatedEntity.CustomAttributes;
        var assignedCustomAttributeTypeIds = assignedCustomAttributes
          .Select(customAttribute => customAttribute.CustomAttributeType.Id)
          .ToList();

        // Example: the asset type configures types 1, 2 and 3, and the entity has one attribute of
        // type 1, so placeholders are made for types 2 and 3.
        var unassignedTypes = relatedEntity.BIAssetType.CustomAttributeTypes
          .Where(type => !assignedCustomAttributeTypeIds.Contains(type.Id))
          .ToList();

        // Placeholders leave Id unset and Value null. This Select is deferred until the ToList
        // below.
        var placeholderAttributes = unassignedTypes.Select(type => new CustomAttribute
        {
          CustomAttributeType = type,
          CustomAttributeTypeId = type.Id,
          Entity = relatedEntity,
          EntityId = relatedEntity.Id,
          Value = null
        });

        var allCustomAttributes = assignedCustomAttributes.Concat(placeholderAttributes).ToList();

        var dto = new AssetEntityDetailsDto()
        {
          EntityId = relatedEntity.Id,
          CustomAttributeTypes = new List<CustomAttributeTypeDto>()
        };

        foreach (var customAttribute in allCustomAttributes)
        {
          // Searches the type DTOs built so far, so all attributes of one type end up under a
          // single entry.
          var customAttributeType = dto.CustomAttributeTypes
            .FirstOrDefault(customAttributeType => customAttributeType.Id == customAttribute.CustomAttributeTypeId);

          var customAttributeDto = new CustomAttributeDto()
          {
            Id = customAttribute.Id,
            EntityId = customAttribute.EntityId,
            CustomAttributeTypeId = customAttribute.CustomAttributeTypeId,
            Value = customAttribute.Value
          };

          if (customAttributeType == null)
          {
            var customAttributeDtos = new List<CustomAttributeDto>();

            // The first attribute of a type is kept only if it has a value, so a placeholder
            // yields a type entry with an empty list. Later attributes of the same type are added
            // in the else branch even when their value is null.
            if (customAttributeDto.Value != null)
              customAttributeDtos.Add(customAttributeDto);

            dto.CustomAttributeTypes.Add(new CustomAttributeTypeDto()
            {
              Id = customAttribute.CustomAttributeTypeId,
              Name = customAttribute.CustomAttributeType.Name,
              Description = customAttribute.CustomAttributeType.Description,
              IsRequired = customAttribute.CustomAttributeType.IsRequired,
              IsPinned = customAttribute.CustomAttributeType.IsPinned,
              Type = customAttribute.CustomAttributeType.Type,
              SubType = customAttribute.CustomAttributeType.SubType,
              CustomAttributes = customAttributeDtos
            });
          }
          else
          {
            // Builds a new list from the existing items plus the new DTO and reassigns it, rather
            // than adding to the current collection.
            var list = new List<CustomAttributeDto>(customAttributeType.CustomAttributes)
            {
              customAttributeDto
            };
            customAttributeType.CustomAttributes = list;
          }
        }

        dtos[id] = dto;
      }

      // The response is the dictionary of asset id to details, holding only the ids that had a
      // matching entity.
      return Ok(dtos);
    }

    [HttpGet, Route("assets/{id}"), BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public async Task<IHttpActionResult> GetCustomAttributesForAssetsAsync([FromUri] int id)
    {
      // Same query as the batch endpoint but for one id. If several entities match,
      // FirstOrDefaultAsync takes one.
      var relatedEntity = await db.Entity
        .Include(nameof(Entity.CustomAttributes) + "." + nameof(CustomAttribute.CustomAttributeType))
        .Include(nameof(Entity.BIAssetType) + "." + nameof(BIAssetType.CustomAttributeTypes))
        .Where(entity => entity.AssociationType == EntityAssociationType.Asset
            && entity.AssociatedObjectId == id.ToString())
        .FirstOrDefaultAsync();

      // NotFound is returned only when no entity exists. An entity with no attributes and no
      // configured types still returns 200 with an empty type list.
      if (relatedEntity == null)
        return NotFound();

      var assignedCustomAttributes = relatedEntity.CustomAttributes;
      var assignedCustomAttributeTypeIds = assignedCustomAttributes
        .Select(customAttribute => customAttribute.CustomAttributeType.Id)
        .ToList();

      var unassignedTypes = relatedEntity.BIAssetType.CustomAttributeTypes
        .Where(type => !assignedCustomAttributeTypeIds.Contains(type.Id))
        .ToList();

      var placeholderAttributes = unassignedTypes.Select(type => new CustomAttribute
      {
        CustomAttributeType = type,
        CustomAttributeTypeId = type.Id,
        Entity = relatedEntity,
        EntityId = relatedEntity.Id,
        Value = null
      });

      var allCustomAttributes = assignedCustomAttributes.Concat(placeholderAttributes).ToList();

      var dto = new AssetEntityDetailsDto()
      {
        EntityId = relatedEntity.Id,
        CustomAttributeTypes = new List<CustomAttributeTypeDto>()
      };

      // Same grouping as in the batch endpoint, so any change to it must be made in both places.
      foreach (var customAttribute in allCustomAttributes)
      {
        var customAttributeType = dto.CustomAttributeTypes
          .FirstOrDefault(customAttributeType => customAttributeType.Id == customAttribute.CustomAttributeTypeId);

        var customAttributeDto = new CustomAttributeDto()
        {
          Id = customAttribute.Id,
          EntityId = customAttribute.EntityId,
          CustomAttributeTypeId = customAttribute.CustomAttributeTypeId,
          Value = customAttribute.Value
        };

        if (customAttributeType == null)
        {
          var customAttributeDtos = new List<CustomAttributeDto>();

          if (customAttributeDto.Value != null)
            customAttributeDtos.Add(customAttributeDto);

          dto.CustomAttributeTypes.Add(new CustomAttributeTypeDto()
          {
            Id = customAttribute.CustomAttributeTypeId,
            Name = customAttribute.CustomAttributeType.Name,
            Description = customAttribute.CustomAttributeType.Description,
            IsRequired = customAttribute.CustomAttributeType.IsRequired,
            IsPinned = customAttribute.CustomAttributeType.IsPinned,
            Type = customAttribute.CustomAttributeType.Type,
            SubType = customAttribute.CustomAttributeType.SubType,
            CustomAttributes = customAttributeDtos
          });
        }
        else
        {
          var list = new List<CustomAttributeDto>(customAttributeType.CustomAttributes)
          {
            customAttributeDto
          };
          customAttributeType.CustomAttributes = list;
        }
      }

      return Ok(dto);
    }
  }
}
