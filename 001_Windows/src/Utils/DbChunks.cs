/*
 * Streams a filtered, sorted MongoDB query as one list per cursor batch, so callers handle large
 * results a chunk at a time.
 */
using MongoDB.Driver;

namespace BelvoVex.Utils;

public static class DbChunks {
    public static async IAsyncEnumerable<List<T>> readAsync<T>(
        IMongoCollection<T> collection, FilterDefinition<T> filter, SortDefinition<T> sort, int chunkSize) {
        FindOptions<T> opts = new() { Sort = sort, BatchSize = chunkSize };

        using IAsyncCursor<T> cursor =
            await collection.FindAsync(filter, opts);
        while (await cursor.MoveNextAsync()) {
            List<T> chunk = cursor.Current.ToList();
            // An empty batch ends the stream.
            if (chunk.Count <= 0) { break; }
            yield return chunk;
        }
    }
}
