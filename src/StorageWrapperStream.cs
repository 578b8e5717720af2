/*
 * Forwards Stream operations to an inner stream and replaces IOException and
 * ObjectDisposedException from it with the StorageException a subclass builds in CreateException.
 * Callers can then handle one exception type whatever the backing store. Capability flags and
 * timeouts pass straight through with no conversion, and Length converts only
 * ObjectDisposedException. The wrapper owns the inner stream: disposing the wrapper disposes the
 * inner stream too. Subclasses such as AesWrapperStream override members to convert further
 * exception types around these methods.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace TwoWaySync
{
    public abstract class StorageWrapperStream : Stream
    {
        /// <summary>
        /// Set once by the constructor and never replaced, so every member talks to the same
        /// stream.
        /// </summary>
        private Stream _innerStream;

        /// <summary>
        /// Each catch block calls this with the caught exception and throws whatever it returns in
        /// place of that exception.
        /// </summary>
        protected abstract StorageException CreateException(Exception innerException);

        /// <summary>
        /// There is no null check here. A null innerStream fails only on first use, with a
        /// NullReferenceException that the catch blocks do not convert.
        /// </summary>
        public StorageWrapperStream(Stream innerStream)
        {
            _innerStream = innerStream;
        }

        public Stream InnerStream
        {
            get { return _innerStream; }
        }

        /// <summary>
        /// Only failures thrown while starting the operation are converted here. Errors from the
        /// operation itself surface when EndRead or EndWrite is called.
        /// </summary>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            try
            {
                return InnerStream.BeginRead(buffer, offset, count, callback, state);
            }
            catch (IOException ex)
            {
                throw CreateException(ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw CreateException(ex);
            }
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            try
            {
                return InnerStream.BeginWrite(buffer, offset, count, callback, state);
            }
            catch (IOException ex)
            {
                throw CreateException(ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw CreateException(ex);
            }
        }

        /// <summary>
        /// The capability flags mirror the inner stream. Check CanSeek before Seek, Position or
        /// SetLength, because the NotSupportedException an unseekable inner stream throws is not
        /// converted.
        /// </summary>
        public override bool CanRead
        {
            get { return InnerStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return InnerStream.CanSeek; }
        }

        public override bool CanTimeout
        {
            get { return InnerStream.CanTimeout; }
        }

        public override bool CanWrite
        {
            get { return InnerStream.CanWrite; }
        }

        /// <summary>
        /// The inner stream is disposed only on an explicit Dispose and cannot be used afterwards.
        /// On the finalizer path it is left alone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                InnerStream.Dispose();
            }
            base.Dispose(disposing);
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            try
            {
                return InnerStream.EndRead(asyncResult);
            }
            catch (IOException ex)
            {
                throw CreateException(ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw CreateException(ex);
            }
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            try
            {
                InnerStream.EndWrite(asyncResult);
            }
            catch (IOException ex)
            {
                throw CreateException(ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw CreateException(ex);
            }
        }

        public override void Flush()
        {
            try
            {
                InnerStream.Flush();
            }
            catch (IOException ex)
            {
                throw CreateException(ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw CreateException(ex);
            }
        }

        /// <summary>
        /// Only ObjectDisposedException is converted here. An IOException or NotSupportedException
        /// from the inner stream reaches the caller unchanged.
        /// </summary>
        public override long Length
        {
            get 
            {
                try
                {
                    return InnerStream.Length;
                }
                catch (ObjectDisposedException ex)
                {
                    throw CreateException(ex);
                }
            }
        }

        public override long Position
        {
            get
            {
                try
                {
                    return InnerStream.Position;
                }
                catch (IOException ex)
                {
                    throw CreateException(ex);
                }
                catch (ObjectDisposedException ex)
                {
                    throw CreateException(ex);
                }
            }

            set
            {
                try
                {
                    InnerStream.Position = value;
                }
                catch (IOException ex)
                {
                    throw CreateException(ex);
                }
                catch (ObjectDisposedException ex)
                {
                    throw CreateException(ex);
                }
            }
        }

        /// <summary>
        /// Returns whatever the inner stream returns. That may be fewer than count bytes, and 0 at
        /// end of stream, so callers must loop until they have what they need.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return InnerStream.Read(buffer, offset, count);
            }
            catch (IOException ex)
            {
                throw CreateException(ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw CreateException(ex);
            }
        }

        public override int ReadByte()
        {
            try
            {
                return InnerStream.ReadByte();
            }
            catch (IOException ex)
            {
                throw CreateException(ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw CreateException(ex);
            }
        }

        /// <summary>
        /// No conversion happens here. An inner stream without timeout support throws
        /// InvalidOperationException, so check CanTimeout first.
        /// </summary>
        public override int ReadTimeout
        {
            get
            {
                return InnerStream.ReadTimeout;
            }
            set
            {
                InnerStream.ReadTimeout = value;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            try
            {
                return InnerStream.Seek(offset, origin);
            }
            catch (IOException ex)
            {
                throw CreateException(ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw CreateException(ex);
            }
        }

        public override void SetLength(long value)
        {
            try
            {
                InnerStream.SetLength(value);
            }
            catch (IOException ex)
            {
                throw CreateException(ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw CreateException(ex);
            }
        }

        /// <summary>
        /// Together with WriteByte, BeginWrite and EndWrite, this makes write failures from the
        /// inner stream reach callers as the subclass's StorageException.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                InnerStream.Write(buffer, offset, count);
            }
            catch (IOException ex)
            {
                throw CreateException(ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw CreateException(ex);
            }
        }

        public override void WriteByte(byte value)
        {
            try
            {
                InnerStream.WriteByte(value);
            }
            catch (IOException ex)
            {
                throw CreateException(ex);
            }
            catch (ObjectDisposedException ex)
            {
                throw CreateException(ex);
            }
        }

        /// <summary>
        /// Passes through in the same way as ReadTimeout, with the same need to check CanTimeout
        /// first.
        /// </summary>
        public override int WriteTimeout
        {
            get
            {
                return InnerStream.WriteTimeout;
            }
            set
            {
                InnerStream.WriteTimeout = value;
            }
        }
    }
}
