/*
 * Holds a full-text search returning ids of Entity rows whose SearchResult data matches @Search,
 * highest rank first; callers must supply @Search.
 */
using System;

namespace BiPortal.Classes.Queries
{
    public class EntityQueries
    {

        public const String SearchQuery =
    @"select ent.Id FROM SearchResult search
	INNER JOIN FREETEXTTABLE([SearchResult], [Data], @Search) as freeTextSearch ON search.[Id] = freeTextSearch.[Key]
	INNER JOIN Entity ent ON search.[SourceId] = ent.[Id]
    WHERE search.SourceType = 'Entity'
	ORDER BY freeTextSearch.[RANK] DESC";

    }
}
