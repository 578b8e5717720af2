/*
 * Represents a local filesystem failure: it wraps the inner exception with an optional
 * last-modified time and passes null for the base's last two arguments.
 */
using System;

namespace TwoWaySync.Local
{
    public class LocalStorageException : StorageException
    {
        public LocalStorageException(Exception innerException, DateTime? lastModified)
            : base(typeof(LocalStorageException), innerException, lastModified, null, null)
        {
        }
    }
}
