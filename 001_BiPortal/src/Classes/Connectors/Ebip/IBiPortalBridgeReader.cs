using BiPortal.Models.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BiPortal.Classes.Connectors.Ebip;

/// <summary>
/// Reader that holds one page at a time. Data, PageNumber and RowsAffected describe only the page
/// loaded by the last ReadAsync.
/// </summary>
public interface IBiPortalBridgeReader<TSourcedRecord> where TSourcedRecord : ISourcedRecord
{
    /// <summary>
    /// Endpoint being warmed
    /// </summary>
    string Endpoint { get; }

    /// <summary>
    /// Current page of data downloaded from the bridge
    /// </summary>
    IEnumerable<TSourcedRecord> Data { get; }

    /// <summary>
    /// Current page that has been downloaded from the bridge
    /// </summary>
    int PageNumber { get; }

    /// <summary>
    /// Number of rows in the current page
    /// </summary>
    int RowsAffected { get; }

    /// <summary>
    /// Checks to see if there is another page of data to collect. If there is more data, then it will warm the dataset to the new page download.
    /// </summary>
    /// <returns></returns>
    Task<bool> ReadAsync();
}
