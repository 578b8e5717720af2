/*
 * Adds AES encryption or decryption to a stream by putting a CryptoStream between the caller and
 * the inner stream, and handing that CryptoStream to StorageWrapperStream as the stream it wraps.
 * The Create overloads build the Aes, the transform and the CryptoStream. Reads then go through
 * the base pass-through methods, and this class turns any CryptographicException into a
 * DavStorageException. Encrypting gives a write-only stream and decrypting gives a read-only one.
 * Dispose releases the transform, the Aes when this class created it, and the stream given to
 * Create.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace TwoWaySync.Dav
{
    public class AesWrapperStream : StorageWrapperStream
    {
        /// <summary>
        /// Cleared on dispose only when m_mustDisposeAes is set, so an Aes supplied by the caller
        /// is left for the caller to manage.
        /// </summary>
        private Aes m_aes;
        private bool m_mustDisposeAes;

        private ICryptoTransform m_cryptor;
        private CryptoStream m_cryptoStream;

        private bool _disposed;

        /// <summary>
        /// The stream passed to Create, kept here because the base only holds the CryptoStream
        /// built on top of it.
        /// </summary>
        private Stream m_innestStream;

        private AesWrapperStream(Stream innerStream) : base(innerStream)
        {
            _disposed = false;
        }

        public static AesWrapperStream Create(Stream innerStream, Aes aes, bool encrypt)
        {
            return Create(innerStream, aes, null, null, encrypt);
        }

        public static AesWrapperStream Create(Stream innerStream, byte[] aesKey, byte[] aesIV, bool encrypt)
        {
            return Create(innerStream, null, aesKey, aesIV, encrypt);
        }

        /// <summary>
        /// A non-null aes takes priority, and aesKey and aesIV are then ignored. Otherwise a new
        /// Aes is given that key and IV, and its setters reject any size AES does not accept.
        /// </summary>
        private static AesWrapperStream Create(Stream innerStream, Aes aes, byte[] aesKey, byte[] aesIV, bool encrypt)
        {
            bool mustDisposeAes;

            if (aes == null)
            {
                aes = Aes.Create();
                aes.Key = aesKey;
                aes.IV = aesIV;

                mustDisposeAes = true;
            }
            else
            {
                mustDisposeAes = false;
            }

            ICryptoTransform cryptor = encrypt ? aes.CreateEncryptor(aes.Key, aes.IV) : aes.CreateDecryptor(aes.Key, aes.IV);
            // The mode follows the direction: when encrypting, plaintext written here goes to
            // innerStream as ciphertext; when decrypting, ciphertext is pulled from innerStream on
            // each read.
            CryptoStream cryptoStream = new CryptoStream(innerStream, cryptor, encrypt ? CryptoStreamMode.Write : CryptoStreamMode.Read);
            return new AesWrapperStream(cryptoStream) { m_mustDisposeAes = mustDisposeAes, m_innestStream = innerStream, m_aes = aes, m_cryptor = cryptor, m_cryptoStream = cryptoStream };
        }

        protected override void Dispose(bool disposing)
        {
            // Makes a repeated Dispose a no-op, so the transform and the streams are released only
            // once.
            if (_disposed)
            {
                return;
            }

            // call this first, because the base will flush the inner cryptostream,
            //  which will raise a CryptographicException if the source file had an encryption mismatch
            // we tollerate this exception because we commonly dispose in a finally{} after catching the first exception
            try
            {
                base.Dispose(disposing);
            }
            catch (CryptographicException)
            {
                // Tollerate invalid padding exception in padding!
            }

            // Managed cleanup runs only for an explicit Dispose, not on the finalizer path.
            if (disposing)
            {
                m_cryptor.Dispose();

                if (m_mustDisposeAes)
                {
                    m_aes.Clear();
                }

                m_innestStream.Dispose();
            }

            _disposed = true;
        }

        protected override StorageException CreateException(Exception innerException)
        {
            return new DavStorageException(innerException, null, "This may indicate the source file was not encrypted or encrypted with an unknown key.", null);
        }

        /// <summary>
        /// When encrypting, this writes the last padded block of ciphertext to the inner stream.
        /// Without this call, that block is produced only when the stream is disposed.
        /// </summary>
        public void FlushFinalBlock()
        {
            m_cryptoStream.FlushFinalBlock();
        }

        /// <summary>
        /// Async reads are translated at both ends: an error raised while starting the read
        /// surfaces here, and one raised during the read surfaces in EndRead.
        /// </summary>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            try
            {
                return base.BeginRead(buffer, offset, count, callback, state);
            }
            catch (CryptographicException ex)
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
            catch (CryptographicException ex)
            {
                throw CreateException(ex);
            }
        }

        /// <summary>
        /// The base Read converts only IOException and ObjectDisposedException. This override also
        /// turns a CryptographicException, such as bad padding from a wrong key, into the storage
        /// exception.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return base.Read(buffer, offset, count);
            }
            catch (CryptographicException ex)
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
            catch (CryptographicException ex)
            {
                throw CreateException(ex);
            }
        }
    }
}
