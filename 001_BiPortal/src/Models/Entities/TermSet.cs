/*
 * Term set entity whose flags mark the areas it serves, plus helpers that build SQL to walk term
 * trees. AllowedTermsQuery returns SQL text listing the term ids visible to given users or groups.
 * GetChildTermsOfTermsQuery returns a parameterised query for chosen terms and their descendants.
 * Both seed a recursive common table expression and join children on ParentId.
 */
using BiPortal.Classes.Queries;
using BiPortal.Classes.Utils;
using BiPortal.Models.Enums;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using BiPortal.Models.Extensions;

namespace BiPortal.Models.Entities
{
    public class TermSet : SourcedRecord
    {
        public string DisplayName { get; set; }
        public bool IsSystem { get; set; }
        public bool IsNavMenu { get; set; }
        public bool IsNavigation { get; set; }
        public int Order { get; set; }
        public bool IsSlicer { get; set; }
        public bool AllowMultipleValues { get; set; }
        public virtual ICollection<Term> Terms { get; set; }

        [NotMapped]
        public string Managers { get; set; }

        /// <summary>
        /// New manager relational structure
        /// </summary>
        public virtual ICollection<TermManager> TermManagers { get; set; }

        [SqlDefaultValue(DefaultValue = "0")]
        public bool IsBiAsset { get; set; }
        [SqlDefaultValue(DefaultValue = "0")]
        public bool IsHelpdesk { get; set; }
        [SqlDefaultValue(DefaultValue = "0")]
        public bool IsCommentary { get; set; }
        [SqlDefaultValue(DefaultValue = "0")]
        public bool IsGlossary { get; set; }
        [SqlDefaultValue(DefaultValue = "0")]
        public bool IsRequired { get; set; }

        /// <summary>
        /// Builds a detached copy that keeps ts's fields and source system but uses the given
        /// terms; TermManagers and Managers are not copied.
        /// </summary>
        internal static TermSet CustomTermSet(TermSet ts, List<Term> terms)
        {
            return new TermSet
            {
                AllowMultipleValues = ts.AllowMultipleValues,
                DisplayName = ts.DisplayName,
                Id = ts.Id,
                IsBiAsset = ts.IsBiAsset,
                IsCommentary = ts.IsCommentary,
                IsHelpdesk = ts.IsHelpdesk,
                IsNavigation = ts.IsNavigation,
                IsNavMenu = ts.IsNavMenu,
                IsRequired = ts.IsRequired,
                IsSlicer = ts.IsSlicer,
                IsSystem = ts.IsSystem,
                Order = ts.Order,
                Terms = terms,
                SourceSystemId = ts.SourceSystemId,
                SourceSystem = ts.SourceSystem
            };
        }
        internal static string AllowedTermsQuery(List<string> objectIds, int startId)
        {
            // Each id becomes a quoted row with single quotes doubled: ids a and b give
            // ('a'),('b'), and a null id yields ('').
            string usersOrGroups = string.Concat(objectIds.Select(i => $"('{i?.Replace("'", "''")}'),")).TrimEnd(',');
            // A VALUES clause needs at least one row, so an empty id list is given a single fixed
            // row.
            if (usersOrGroups.Length == 0)
                usersOrGroups = "('00000000-0000-0000-0000-000000000000')";

            // A startId of zero or less seeds from root terms; a positive one, say 7, seeds from
            // term 7 in a navigation set plus roots of non-navigation sets.
            string firstCondition = startId <= 0 ? "ParentId IS NULL" : $"(ts.IsNavigation = 1 AND t.Id = {startId}) OR (ts.IsNavigation = 0 AND t.ParentId IS NULL)";

            // The LEFT JOIN gives one row per term audience, with null Audiences when there are
            // none, so a term passes if any of its rows is null or matches a caller. Children are
            // reached only from passing terms, so a hidden term hides its subtree, and DISTINCT
            // drops repeats.
            return $@"
            WITH UsersOrGroups (ObjectId) 
            AS (
	           	 select ObjectId from(values " + usersOrGroups + $@") ObjectIds(ObjectId)
            ),
			NewTermAudience (Id,ParentId,Audiences,TermSetId) 
			AS(
				SELECT t.Id, t.ParentId, ta.Audiences, t.TermSetId
						FROM dbo.Term AS t
						LEFT JOIN TermAudience ta on t.Id = ta.TermId
			),
            FilteredTerms (Id, ParentId)
            AS
            (
                SELECT t.Id, t.ParentId
                FROM NewTermAudience t
                    LEFT JOIN dbo.TermSet AS ts
                    ON ts.Id = t.TermSetId
                WHERE {firstCondition}
                    AND
                    (
                        t.Audiences is null
                            OR
                        t.Audiences IN (SELECT ObjectId FROM UsersOrGroups)
                    )
                UNION ALL
                SELECT t.Id, t.ParentId
                FROM NewTermAudience t
                    INNER JOIN FilteredTerms AS ft
                    ON t.ParentId = ft.Id
                WHERE
                    (
                        t.Audiences is null
                            OR
                        t.Audiences IN (SELECT ObjectId FROM UsersOrGroups)
                    )
            )

            SELECT DISTINCT Id
			FROM FilteredTerms 
            order by Id";
        }

        /// <summary>
        /// With an empty list, the query seeds from all root terms.
        /// </summary>
        internal static ParamSqlQuery GetChildTermsOfTermsQuery(List<int> termIds)
        {
            var query = new ParamSqlQuery();
            var firstCondition = "ParentId IS NULL";
            if (termIds.Count > 0)
            {
                // Each id becomes its own parameter, and the returned names are joined into the IN
                // list.
                var parameters = query.AddParameters(termIds);
                firstCondition = "Id IN (" + string.Join(",", parameters) + ")";
            }

            // DISTINCT collapses terms that are reached twice, for example when a chosen id is
            // also a descendant of another chosen id.
            query.Query = $@"
            WITH 
            FilteredTerms (Id, ParentId)
            AS
            (
                SELECT t.Id, t.ParentId
                FROM Term AS t
                WHERE {firstCondition}
                UNION ALL
                SELECT t.Id, t.ParentId
                FROM dbo.Term AS t
                     INNER JOIN FilteredTerms AS ft
                    ON t.ParentId = ft.Id
            )

            SELECT DISTINCT Id
			FROM FilteredTerms
            ";
            return query;
        }
    }
}
