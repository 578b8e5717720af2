/*
 * Storage error type for the WebDAV backend; both constructors pass its own type to
 * StorageException so the message names DavStorageException, and the short one leaves message and
 * details null.
 */
using System;

namespace TwoWaySync.Dav
{
    public class DavStorageException : StorageException
    {
        public DavStorageException(Exception innerException, DateTime? lastModified,
            string extraMessage, string extraDetails)
            : base(typeof(DavStorageException),
                   innerException, lastModified,
                   extraMessage, extraDetails)
        {
        }

        public DavStorageException(Exception innerException, DateTime? lastModified)
            : this(innerException, lastModified, null, null)
        {            
        }        
    }
}
