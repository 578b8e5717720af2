/*
 * Abstracts one storage side of a sync: reading the folder tree, refreshing item info, copying
 * data in with progress reporting, deleting, making folders, building placeholders for absent
 * items and aborting. Each copy reports progress through the delegate, passing the caller's state
 * object back unchanged.
 */
using System.Collections.Generic;

namespace TwoWaySync
{
    public interface IStorageManager
    {
        string GetHash();

        SyncableItem GetRootFolder();

        List<SyncableItem> GetContents(SyncableItem folder);

        void RefreshItemInfo(SyncableItem item);

        SyncableItem SaveFromFile(SyncableItem src, SyncableItem dest, string entryHash, DataChunkWrittenDelegate dataChunkWritten, object state);

        SyncableItem Delete(SyncableItem item);

        SyncableItem MakeFolder(SyncableItem item);

        SyncableItem GetMissingItem(SyncableItem containingFolder, string filename);

		StorageWrapperStream GetOutputWrapperStream(SyncableItem src);

        bool Abort();

        bool IsAborted { get; }
    }
}
