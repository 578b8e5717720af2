/*
 * Persists a whole-storage snapshot and a per-entry dictionary of instant file snapshots keyed by
 * entry hash, which is read, updated entry by entry and cleared.
 */
namespace TwoWaySync.Snapshots
{
	public interface ISnapshotManager
	{
		StorageSnapshot ReadStorageSnapshot();

		void WriteStorageSnapshot(StorageSnapshot snapshot);

		void ReadInstantSnapshotDict();

		InstantFileSnapshot GetInstantSnapshotEntry(string entryHash);

		void WriteInstantSnapshotEntry(string entryHash, InstantFileSnapshot instantSnapshot);

		void ClearInstantSnapshotDict();
	}
}
