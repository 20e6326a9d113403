/*
 * Carries one page of results with its page size, current page number and last page number.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.Queries
{
    public class PaginatedQueryResult<T>
    {
        public IList<T> Results { get; set; }
        public int PageSize { get; set; }
        public int CurrentPage { get; set; }
        public int LastPage { get; set; }
    }
}
