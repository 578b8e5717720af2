/*
 * Progress callback for a copy: chunk size, running totals, caller state.
 */
namespace TwoWaySync
{
    public delegate void DataChunkWrittenDelegate(SyncableItem src, SyncableItem dest, string entryHash, int chunkLength, long totalBytesWrittenLength, long totalBytesLength, object state);
}
