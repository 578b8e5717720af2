/*
 * Holds what is known about one file in a sync: its source path and size, its destination path,
 * the sync direction and a UTC time, all as settable properties.
 */
using System;
using System.Collections.Generic;

namespace TwoWaySync.Snapshots
{
    public class InstantFileSnapshot
    {
        public InstantFileSnapshot(string srcFullPath, long srcSize, string destFullPath, SyncDirection direction, DateTime lastNowUtc)
        {
            SrcFullPath = srcFullPath;
            SrcSize = srcSize;
            DestFullPath = destFullPath;
            Direction = direction;
            LastNowUtc = lastNowUtc;
        }

        public string SrcFullPath { get; set; }

        public long SrcSize { get; set; }

        public string DestFullPath { get; set; }

        public SyncDirection Direction { get; set; }

        public DateTime LastNowUtc { get; set; }
    }

    /// <summary>
    /// LocalSnapshotManager keys this dictionary by entry hash and rewrites the whole dictionary as
    /// one JSON file.
    /// </summary>
    public class InstantFileSnapshotDict : Dictionary<string, InstantFileSnapshot> { }
}
