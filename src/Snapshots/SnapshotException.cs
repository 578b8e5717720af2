/*
 * Wraps any inner exception as the snapshot layer's error type.
 */
using System;

namespace TwoWaySync.Snapshots
{
    public class SnapshotException : WrapperException
    {
        public SnapshotException(Exception innerException)
            : base(typeof(SnapshotException), innerException, null, null)
        {
        }
    }
}
