/*
 * Stream wrapper for local files: its CreateException turns inner exceptions into a
 * LocalStorageException that carries no timestamp.
 */
using System;
using System.IO;
using TwoWaySync;

namespace TwoWaySync.Local
{
    public class LocalWrapperStream : StorageWrapperStream
    {
        public LocalWrapperStream(Stream innerStream)
            : base(innerStream)
        {
        }

        protected override StorageException CreateException(Exception innerException)
        {
            return new LocalStorageException(innerException, null);
        }
    }
}
