/*
 * Describes a workbook or view flattened into the shape stored as an asset. Tags starts as an
 * empty list, so callers may leave it unset.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.Connectors.TableauServer;

public class FormattedItem {
	internal string Id { get; set; }
	internal string Name { get; set; }
	internal string Type { get; set; }
	internal string Url { get; set; }
	internal List<string> Tags { get; set; }

	internal FormattedItem() {
		Tags = new List<string>();
	}
}
