/*
 * Asynchronous, cancellable access to DataItem records for a DataSource. One call fetches all
 * items as a list that may be null, one fetches a single item by id, and one submits an item with
 * a name and bytes and returns a string or null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GlyphRendering;

public interface IDataFetcher
{
    Task<List<DataItem>?> FetchItems(DataSource source, CancellationToken cancellationToken= default(CancellationToken));
    Task<DataItem?> FetchItem(DataSource source, string? id, CancellationToken cancellationToken= default(CancellationToken));
    Task<string?> SubmitItem(DataSource source, DataItem? item, string? name, byte[]? data, CancellationToken cancellationToken= default(CancellationToken));
}
