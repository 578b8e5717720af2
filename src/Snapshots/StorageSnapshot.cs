/*
 * Read-only holder of a hash and a list of item pairs; an empty snapshot has a null hash and an
 * empty list.
 */
using System.Collections.Generic;

namespace TwoWaySync.Snapshots
{
    public class StorageSnapshot
    {
        private string _hash;
        private List<SnapshotItemPair> _items;

        public StorageSnapshot(string hash, List<SnapshotItemPair> items)
        {
            _hash = hash;
            _items = items;
        }

        public string Hash
        {
            get { return _hash; }
        }

        public List<SnapshotItemPair> Items
        {
            get { return _items; }
        }
    }
}
