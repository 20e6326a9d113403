/*
 * Holds fixed string values for the data glossary: type labels for terms, categories, people and
 * groups, plus the key names for paging, entity-type filtering, custom attributes and search.
 */
namespace BiPortal.Classes.DataGlossary
{
    public class GlossaryConstant
    {
        /// <summary>
        /// These constants are internal, so only code in this assembly can use them, even though
        /// the class is public.
        /// </summary>
        internal const string Term = "Term";
        internal const string Category = "Data Catalogue";
        internal const string PersonType = "Person";
        internal const string PersonGroupType = "Person-Group";
        internal const string GroupType = "Group";

        internal const string Query_Key_PageNumber = "pageNumber";
        internal const string Query_Key_PageSize = "pageSize";
        internal const string Query_Key_EntityTypeId = "entityTypeId";
        internal const string Query_Key_CustomAttributeTypeId = "customAttributeTypeId";
        internal const string Query_Key_Search = "search";

        internal const string Query_Key_EntityId = "entityId";
        internal const string Query_Key_AttributeType = "attributeType";
    }
}
