/*
 * Wraps the body stream of a WebDAV response and keeps the response alive as long as the stream.
 * Reads turn WebException into the storage exception type, and disposing the stream also closes
 * the response.
 */
using System;
using System.IO;
using System.Net;

namespace TwoWaySync.Dav
{
    public class DavWrapperStream : StorageWrapperStream
    {
        private WebResponse m_response;
        private bool _disposed;

        public DavWrapperStream(Stream innerStream, WebResponse response) : base(innerStream)
        {
            m_response = response;
            _disposed = false;
        }

        /// <summary>
        /// Only the inner exception is passed on. The other three constructor arguments are left
        /// null.
        /// </summary>
        protected override StorageException CreateException(Exception innerException)
        {
            return new DavStorageException(innerException, null, null, null);
        }

        /// <summary>
        /// The base stream is disposed on every call. The _disposed flag makes sure the response is
        /// closed at most once. The response is closed only when disposing is true, not when called
        /// from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (_disposed)
                return;

            if (disposing)
                m_response.Close();

            _disposed = true;
        }

        /// <summary>
        /// This read override and the ones after it turn only WebException into the storage
        /// exception. Other exceptions pass through unchanged.
        /// </summary>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback,
            object state)
        {
            try
            {
                return base.BeginRead(buffer, offset, count, callback, state);
            }
            catch (WebException ex)
            {
                throw CreateException(ex);
            }
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            try
            {
                return base.EndRead(asyncResult);
            }
            catch (WebException ex)
            {
                throw CreateException(ex);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return base.Read(buffer, offset, count);
            }
            catch (WebException ex)
            {
                throw CreateException(ex);
            }
        }

        public override int ReadByte()
        {
            try
            {
                return base.ReadByte();
            }
            catch (WebException ex)
            {
                throw CreateException(ex);
            }
        }
    }
}
