/*
 * Shows one side of a SnapshotItemPair as an IModifiableItem. It reads that side's modification
 * time from the owning pair each time instead of storing a copy, and any side other than Left
 * reads the Right value.
 */
using System;

namespace TwoWaySync.Snapshots
{
    public class SnapshotItem : IModifiableItem
    {
        private SnapshotItemPair _owner;
        private SyncSide _syncSide;

        public SnapshotItem(SnapshotItemPair owner, SyncSide syncSide)
        {
            _owner = owner;
            _syncSide = syncSide;
        }

        public DateTime LastModifiedUtc
        {
            get { return _syncSide == SyncSide.Left ? _owner.LastModifiedUtcLeft : _owner.LastModifiedUtcRight; }
        }

        /// <summary>
        /// The comparison is strict, so equal times do not count as newer.
        /// </summary>
        public bool IsNewerThan(IModifiableItem item)
        {
            return _syncSide == SyncSide.Left ? _owner.LastModifiedUtcLeft > item.LastModifiedUtc : _owner.LastModifiedUtcRight > item.LastModifiedUtc;
        }
    }
}
