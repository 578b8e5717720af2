/*
 * Groups one entry's left item, right item and previous snapshot with the chosen source,
 * destination and direction.
 */
using TwoWaySync.Snapshots;

namespace TwoWaySync
{
	public class TripleMatch
	{
		public SyncableItem Left { get; set; }

		public SyncableItem Right { get; set; }

		public SnapshotItemPair PreviousState { get; set; }
		
		public SyncableItem Src  { get; set; }

		public SyncableItem Dest { get; set; }

		public SyncDirection Direction { get; set; }
	}
}
