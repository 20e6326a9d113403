using BiPortal.Classes.Connectors.Ebip.Models;
using BiPortal.Models.Interfaces;
using System.Threading.Tasks;

namespace BiPortal.Classes.Connectors.Ebip;

/// <summary>
/// Client for an EBIP bridge endpoint. Use GetPayloadAsync for a single page and CreateBridgeReader
/// for paging through all pages.
/// </summary>
public interface IBiPortalBridgeClient
{
    /// <summary>
    /// Connect to an EBIP endpoint and retrieve records (multiple pages).
    /// Only one page is read at a time for performance purposes.
    /// </summary>
    /// <param name="path"></param>
    /// <param name="pageNumber"></param>
    /// <typeparam name="TSourcedRecord"></typeparam>
    /// <returns></returns>
    Task<BiPortalBridgePayload<TSourcedRecord>> GetPayloadAsync<TSourcedRecord>(string path, int pageNumber = 1)
        where TSourcedRecord : ISourcedRecord;

    /// <summary>
    /// Returns an IBiPortalBridgeReader Instance, Use this for endpoints that handle paginated data
    /// </summary>
    /// <typeparam name="TSourcedRecord"></typeparam>
    /// <returns></returns>
    IBiPortalBridgeReader<TSourcedRecord> CreateBridgeReader<TSourcedRecord>() where TSourcedRecord : ISourcedRecord;

    /// <summary>
    /// Test connecton works
    /// </summary>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    Task TestConnectionAsync();

    /// <summary>
    /// Apply SourceDetails values to the record's fields (Label, Description & Endorsement)
    /// </summary>
    /// <param name="record"></param>
    /// <returns></returns>
    TSourcedRecord ApplySourceItemDetails<TSourcedRecord>(TSourcedRecord record)
        where TSourcedRecord : ISourcedRecord;
}
