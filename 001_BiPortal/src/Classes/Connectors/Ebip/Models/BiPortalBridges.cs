/*
 * Describes one page of a paged response, with its results, number, size and last-page flag, and
 * also a request that carries only a page number.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.Connectors.Ebip.Models;

public class BiPortalBridgePayload<T> {
	public IEnumerable<T> Results { get; set; }
	public int PageNumber { get; set; }
	public int PageSize { get; set; }
	public bool IsLastPage { get; set; }
}

public class BiPortalBridgePagination {
	public int PageNumber { get; set; }
}
