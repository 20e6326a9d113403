/*
 * External API shape of an entity: its id, name and entity type id, an optional association with
 * an associated object id, and its custom attribute values.
 */
using BiPortal.Classes.DataGlossary;
using System.Collections.Generic;

namespace BiPortal.Models.DTOs.External
{
    public class ApiEntityDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int EntityType { get; set; }
        /// <summary>
        /// Nullable, so an entity can have no association type.
        /// </summary>
        public EntityAssociationType? AssociationType { get; set; }
        public string AssociatedObjectId { get; set; }
        public IEnumerable<ApiCustomAttributeDto> CustomAttributes { get; set; }
    }
}
