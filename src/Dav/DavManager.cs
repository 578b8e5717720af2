/*
 * Implements a storage backend over WebDAV. GetContents lists folders with PROPFIND and turns the
 * multistatus XML into DavSyncableItem objects, SaveFromFile uploads with a streamed PUT,
 * GetOutputWrapperStream downloads with GET, and Delete and MakeFolder send DELETE and MKCOL.
 * Files whose destination path starts with .encrypted are AES-encrypted on upload. The IV travels
 * as hex in the Extended-Props header, together with the PGP-wrapped random AES key when PGP is
 * used, and both come back in listings as item properties. Uploads and downloads store their
 * request in _request so Abort can cancel them, and both reset _aborted on entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using TwoWaySync.ChoPGP;

namespace TwoWaySync.Dav
{
    /// <summary>
    /// Uses WebDAV to access remote storages.
    /// </summary>
    public class DavManager : IStorageManager
    {
        /// <summary>
        /// Size of each read from the source in the upload loop: 1 × 1048576 bytes, so a 2.5 MiB
        /// file is copied in three chunks, the last one half a MiB.
        /// </summary>
        private const int DataChunkLength = 1 * 1048576;
        /// <summary>
        /// Milliseconds (20 s) for the PROPFIND and MKCOL requests; PUT and GET set -1 instead,
        /// which HttpWebRequest treats as no timeout.
        /// </summary>
        private const int Timeout = 20000;

        private string _rootUrl;
        private string _userName;
        private string _password;
        /// <summary>
        /// Shared AES key, used directly only when no PGP private key is set; with a PGP key each
        /// upload gets a fresh random AES key instead.
        /// </summary>
        private byte[] _paranoidKey;
        /// <summary>
        /// When set, uploads wrap their AES key with PgpUtils.EncryptAndSign and downloads unwrap
        /// it with DecryptAndVerify, using the password held in the next field.
        /// </summary>
        private byte[] _pgpPrivateKey;
        private string _pgpPrivateKeyPassword;
        /// <summary>
        /// The PUT or GET currently in flight, published so Abort can cancel it; SaveFromFile
        /// clears it when it ends, GetOutputWrapperStream only on failure.
        /// </summary>
        private HttpWebRequest _request;
        /// <summary>
        /// Set by Abort and reset at the start of SaveFromFile and GetOutputWrapperStream;
        /// SaveFromFile reads it to skip error cleanup and the follow-up listing after an abort.
        /// </summary>
        private bool _aborted;

        /// <summary>
        /// Extended-Props carries semicolon-separated name="value" pairs; the x-amz-meta variant,
        /// read only when the first header is absent, carries a JSON object with the same names as
        /// keys.
        /// </summary>
        private const string
            ExtendedPropsHeader = "Extended-Props",
            ExtendedPropsHeaderS3 = "x-amz-meta-extendedprops",
            AesVectorSubHeader = "InitializationVector",
            PgpEncryptedAesKeySubHeader = "ParanoidKey",
            PgpEncryptionModeSubHeader = "PgpEncryptionMode";

        private const string LogMessageBugInjected = "Bug injected, will normally lead to HTTP error 501.";

        public IndentLogger Logger { get; set; }

        /// <summary>
        /// Exposes the same request that Abort would cancel.
        /// </summary>
        public HttpWebRequest CurrentHttpRequest
        {
            get { return _request; }
        }

        public bool Abort()
        {
            // The field is copied first so a clear by SaveFromFile's finally block cannot null it
            // between the check and the Abort call. Returns false when no request is stored.
            var request = _request;
            if (request != null)
            {
                // The flag is set before aborting so SaveFromFile, which then sees the resulting
                // WebException, knows the failure came from Abort.
                _aborted = true;
                request.Abort();
                return true;
            }
            return false;
        }

        public bool IsAborted { get { return _aborted; } }

        public DavManager(string rootUrl, string userName, string password,
            IndentLogger logger, byte[] paranoidKey,
            byte[] pgpPrivateKey, string pgpPrivateKeyPassword)
        {
            _rootUrl = rootUrl;
            _userName = userName;
            _password = password;
            Logger = logger;
            _paranoidKey = paranoidKey;
            _pgpPrivateKey = pgpPrivateKey;
            _pgpPrivateKeyPassword = pgpPrivateKeyPassword;
        }

        /// <param name="relativePath">
        /// May contain relative tokens and / at the beginning.
        /// </param>
        public string GetFullPath(string rootUri, string relativePath)
        {
            // Joins with at most one added separator: root "r" and "a.txt" give "r/a.txt", and so
            // do root "r/" with "a.txt" or root "r" with "/a.txt". A null or empty relative path
            // returns the root unchanged.
            if (string.IsNullOrEmpty(relativePath))
            {
                return rootUri;
            }
            string separator;
            if (rootUri.EndsWith("/") || relativePath.StartsWith("/"))
            {
                separator = string.Empty;
            }
            else
            {
                separator = "/";
            }
            return rootUri + separator + relativePath;
        }

        /// <summary>
        /// Parses dates of the form "ddd, dd MMM yyyy HH:mm:ss" with an optional trailing GMT,
        /// which is stripped before ParseExact; the result is marked UTC. Null gives
        /// DateTime.MinValue, and any other format throws FormatException.
        /// </summary>
        private DateTime ParseRfc822Date(string rfc822Date)
        {
            if (rfc822Date == null)
            {
                return DateTime.MinValue;
            }
            if (rfc822Date.EndsWith("GMT"))
            {
                rfc822Date = rfc822Date.Substring(0, rfc822Date.Length - 3).TrimEnd();
            }
            return DateTime.SpecifyKind(DateTime.ParseExact(rfc822Date,
                "ddd, dd MMM yyyy HH:mm:ss",
                CultureInfo.InvariantCulture), DateTimeKind.Utc);
        }

        /// <summary>
        /// Turns each multistatus response into a DavSyncableItem, reading only the first propstat
        /// and first prop of each. Hrefs are server-relative, so they are joined to the scheme and
        /// host of rootUri to form each full path.
        /// </summary>
        private List<SyncableItem> ParseMultistatusToWebDavItemCollection(
            multistatus ms, string rootUri)
        {
            var collection = new List<SyncableItem>();
            var uri = new Uri(rootUri);
            var serverOnlyUrl = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.SafeUnescaped);
            foreach (var response in ms.Items)
            {
                var prop = response.propstat[0].prop[0];
                // An item is a folder when its resourcetype has a collection element; it is then
                // built as a folder rather than a file.
                var isDir = prop.resourcetype[0].collection != null;
                long size;
                // Folders usually send no getcontentlength, giving size 0; an unparsable value
                // also leaves size 0 because TryParse fails.
                if (string.IsNullOrEmpty(prop.getcontentlength))
                {
                    size = 0;
                }
                else
                {
                    long.TryParse(prop.getcontentlength, out size);
                }
                var guid = default(string);
                var encryptionMode = default(string);
                // The custom extended-props element supplies the GUID, PGP encryption mode, AES
                // initialization vector and PGP-wrapped AES key; all stay null when the server
                // returns none.
                if (prop.extendedprops != null && prop.extendedprops.Length > 0)
                {
                    guid = prop.extendedprops[0].GUID;
                    encryptionMode = prop.extendedprops[0].PgpEncryptionMode;
                }
                var initializationVector = default(string);
                if (prop.extendedprops != null && prop.extendedprops.Length > 0)
                {
                    initializationVector = prop.extendedprops[0].InitializationVector;
                }
                var paranoidKey = default(string);
                if (prop.extendedprops != null && prop.extendedprops.Length > 0)
                {
                    paranoidKey = prop.extendedprops[0].ParanoidKey;
                }
                // Timestamp, ETag and encryption fields are copied onto the item so SaveFromFile
                // and GetOutputWrapperStream can use them without another request.
                var item = new DavSyncableItem(this, false, !isDir, isDir,
                                               GetFullPath(serverOnlyUrl, response.href),
                                               rootUri, null)
                {
                    LastModifiedUtc = ParseRfc822Date(prop.getlastmodified),
                    Size = size,
                    ETag = prop.getetag,
                    Guid = guid,
                    PgpEncryptionMode = encryptionMode,
                    ParanoidVector = initializationVector,
                    PgpEncryptedParanoidKey = paranoidKey
                };
                collection.Add(item);
            }
            return collection;
        }

        /// <summary>
        /// Identifies this storage by root URL plus user name, so two accounts on the same server
        /// hash differently.
        /// </summary>
        public string GetHash()
        {
            return StorageManagerUtils.ShortHash(_rootUrl + _userName);
        }

        /// <summary>
        /// Gets root folder info from Dav without requests.
        /// </summary>
        public SyncableItem GetRootFolder()
        {
            var item = new DavSyncableItem(this, false, false, true, _rootUrl, _rootUrl, null);
            return item;
        }

        public List<SyncableItem> GetContents(SyncableItem folder)
        {
            return GetContents(folder, true);
        }

        /// <summary>
        /// With getInnerContents true returns the folder's children; with false returns only the
        /// entry for the path itself, which RefreshItemInfo, SaveFromFile and MakeFolder use to
        /// read back server timestamps.
        /// </summary>
        public List<SyncableItem> GetContents(SyncableItem folder, bool getInnerContents)
        {
            Logger.Info("DavManager.GetContents.");
            multistatus ms;
            var request = (HttpWebRequest)WebRequest.Create(folder.FullPath);
            var requestPending = true;
            request.Credentials = new NetworkCredential(_userName, _password);
            // PreAuthenticate lets credentials be sent up front on later requests instead of
            // waiting for a 401 challenge each time.
            request.PreAuthenticate = true;
            request.Method = "PROPFIND";
            request.Timeout = Timeout;

            // Asks only for the properties ParseMultistatusToWebDavItemCollection reads, including
            // the custom extended-props element.
            var query
                = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n"
                  + "<propfind xmlns=\"DAV:\">\r\n"
                  + "\t<prop>\r\n"
                  + "\t\t<getlastmodified/>\r\n"
                  + "\t\t<getcontentlength/>\r\n"
                  + "\t\t<resourcetype/>\r\n"
                  + "\t\t<getetag/>\r\n"
                  + "\t\t<extended-props/>\r\n"
                  + "\t\t<displayname/>\r\n"
                  + "\t</prop>\r\n"
                  + "</propfind>";
            try
            {
                Logger.Info(string.Format("URL: \"{0}\", METHOD: \"{1}\", QUERY: \"{2}\".",
                                          folder.FullPath, request.Method, query));
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(query);
                request.ContentLength = buffer.Length;
                request.ContentType = "text/xml";
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(buffer, 0, buffer.Length);
                }

                using (WebResponse response = request.GetResponse())
                {
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(multistatus));
                    using (System.IO.Stream oStream = response.GetResponseStream())
                    {
                        using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(oStream))
                        {
                            // requestPending turns false only after the whole body is
                            // deserialized, so both catch blocks abort a request whose response
                            // was not fully consumed.
                            ms = (multistatus)serializer.Deserialize(reader);
                            requestPending = false;
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // The server's error body, if any, goes into the exception's extra details.
                var extraDetails = GetWebExceptionResponseText(ex);
                if (requestPending)
                {
                    request.Abort();
                }
                throw new DavStorageException(ex, null, null, extraDetails);
            }
            catch (InvalidOperationException ex)
            {
                // XmlSerializer reports malformed XML as InvalidOperationException with the parse
                // error inside; that inner error is what gets wrapped.
                if (requestPending)
                {
                    request.Abort();
                }
                throw new DavStorageException(ex.InnerException, null);
            }

            var items = ParseMultistatusToWebDavItemCollection(ms, folder.RootPath);
            // The first response normally describes the requested folder itself and is dropped
            // when its path matches exactly.
            if (getInnerContents
                && items.Count > 0
                && items[0].FullPath == folder.FullPath)
            {
                //WebDAV will send us folder properties, too.
                items.RemoveAt(0);
            }
            // A second pass compares paths without trailing slashes, so "r/dir" and "r/dir/" both
            // count as the folder itself and are removed wherever they appear.
            if (getInnerContents)
            {
                var fullPathTrimmed = folder.FullPath.TrimEnd('/');
                items.RemoveAll(i => i.FullPath.TrimEnd('/') == fullPathTrimmed);
            }
            else
            {
                // For a single-item lookup only the first response, the item itself, is kept.
                if (items.Count > 1)
                {
                    items.RemoveRange(1, items.Count - 1);
                }
            }

            // Items that carry a PGP encryption mode are never returned, and their count is
            // logged. This also applies to a single-item lookup, which can then come back empty.
            var skippedGpgItemCount = items.RemoveAll(i => !string.IsNullOrEmpty(i.PgpEncryptionMode));
            Logger.Info(string.Format("Discarded .GPG item count: {0}", skippedGpgItemCount));
            Logger.Info("DavManager.GetContents normal exit.");
            return items;
        }

        public SyncableItem GetMissingItem(SyncableItem containingFolder, string fileName)
        {
            // The name passes through CleanFileNameFromParanoidVector and is then percent-escaped
            // for the URL, so a space becomes %20, while the item keeps the unescaped name.
            fileName = StorageManagerUtils.CleanFileNameFromParanoidVector(fileName);
            var item = new DavSyncableItem(this, true, false, false,
                                           GetFullPath(containingFolder.FullPath, Uri.EscapeDataString(fileName)),
                                           containingFolder.RootPath, fileName);
            return item;
        }

        /// <summary>
        /// Missing items have nothing on the server to read. Otherwise only the timestamp is
        /// refreshed, from a single-item PROPFIND; an empty listing, such as for a filtered PGP
        /// item, leaves the item unchanged.
        /// </summary>
        public void RefreshItemInfo(SyncableItem item)
        {
            if (item.IsMissing)
            {
                return;
            }
            var folder = GetContents(item, false);
            if (folder.Count > 0)
            {
                item.LastModifiedUtc = folder[0].LastModifiedUtc;
            }
        }

        /// <summary>
        /// Any relative path starting with the text ".encrypted" qualifies; the comparison is
        /// case-sensitive.
        /// </summary>
        private bool MustEncryptItem(SyncableItem dest)
        {
            return dest.RelativePath.StartsWith(".encrypted");
        }

        /// <summary>
        /// With an Aes instance the request stream is wrapped by an AesWrapperStream in encrypting
        /// mode (the final true), so bytes written are encrypted before they reach the server.
        /// </summary>
        private Stream GetInputStream(Stream requestStream, Aes aes)
        {
            if (aes != null)
            {
                // Encryptor.
                return AesWrapperStream.Create(requestStream, aes, true);
            }
            // We don't need encryption.
            return requestStream;
        }

        /// <summary>
        /// Prepares a value for a double-quoted header sub-value: backslashes are doubled first so
        /// later escapes are not doubled again, then CRLF pairs become the four characters \r\n and
        /// quotes gain a backslash. A lone LF is left as is.
        /// </summary>
        private string EscapeCrLfsAndQuotesWithBackslashes(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\r\n", "\\r\\n").Replace("\"", "\\\"").Replace("'", "\\'");
        }

        /// <summary>
        /// Writes file from stream, optionally adds timestamp from a file in OS, used to copy entire contents from storage to storage.
        /// </summary>
        /// <exception cref="DavStorageException">In case if inner exception occured, all of them caught and re-thrown as DavStorageException.</exception>
        public SyncableItem SaveFromFile(SyncableItem src, SyncableItem dest, string entryHash,
                                         DataChunkWrittenDelegate dataChunkWritten, object state)
        {
            // Errors are held in ex and thrown once, after the server timestamp has been looked
            // up, so the caller gets a DavStorageException carrying LastModified even on failure.
            Exception ex = default(Exception);
            string exDetails = null, exMessage = null;
            // Turns true as soon as the request stream is open, meaning data may have reached the
            // server; only then is the destination listed afterwards.
            var requestStreamClosedNormally = false;

            Logger.Info("DavManager.SaveFromFile.");

            var request = default(HttpWebRequest);
            // Reset so an Abort from an earlier transfer does not suppress this call's cleanup.
            _aborted = false;

            try
            {
                var srcManager = src.StorageManager;
                request = (HttpWebRequest)WebRequest.Create(dest.FullPath);
                request.Credentials = new NetworkCredential(_userName, _password);
                request.PreAuthenticate = true;
                // Uploads bypass any proxy; the other requests keep the default proxy.
                request.Proxy = null;
                request.Method = "PUT";

                // Streaming without buffering needs the exact ContentLength in advance, and a
                // timeout of -1 lets large uploads run without limit.
                request.AllowWriteStreamBuffering = false;
                request.Timeout = -1;

                // Plain uploads send exactly src.Size bytes; encryption below replaces this with
                // the padded length.
                request.ContentLength = src.Size;

                Aes aesEncryptor = null;

                // Encrypts only when the destination path asks for it, some key is configured and
                // the source bytes are not already ciphertext, which a non-null ParanoidVector
                // marks; such ciphertext is uploaded unchanged with its own vector.
                if (MustEncryptItem(dest)
                    && (_paranoidKey != null || _pgpPrivateKey != null)
                    && src.ParanoidVector == null /*in case of src file in another storage*/)
                {
                    aesEncryptor = Aes.Create();                        
                    Logger.Info("The uploaded file will be encrypted.");
                }
                try
                {
                    var vector = src.ParanoidVector;
                    var encPreparation = default(string);
                    if (aesEncryptor != null)
                    {
                        // A fresh IV for each upload; it is sent in hex in the header so a
                        // download can rebuild the decryptor.
                        aesEncryptor.GenerateIV();

                        // With PGP configured, a random AES key is generated, written as uppercase
                        // hex text, and that text is PGP encrypted and signed, then escaped for
                        // the header. Encoding.Default is used in both directions, and
                        // GetOutputWrapperStream reverses the same steps.
                        if (_pgpPrivateKey != null)
                        {
                            aesEncryptor.GenerateKey();
                            var bytes = System.Text.Encoding.Default.GetBytes(FromByteArray(aesEncryptor.Key));

                            try
                            {
                                encPreparation = System.Text.Encoding.Default.GetString(PgpUtils.EncryptAndSign(
                                    bytes, _pgpPrivateKey, _pgpPrivateKeyPassword));
                            }
                            catch (ArgumentException ex1)
                            {
                                throw new DavStorageException(ex1, null, null, null);
                            }

                            encPreparation = EscapeCrLfsAndQuotesWithBackslashes(encPreparation);
                        }
                        else
                        {
                            // Without PGP the shared key is used directly and only the IV is sent.
                            aesEncryptor.Key = _paranoidKey;
                        }

                        // From here vector holds the new IV in hex: 16 bytes become 32 hex
                        // characters.
                        vector = FromByteArray(aesEncryptor.IV);

                        // AES block size is 128 bits, so alignment is 16 and the length is rounded
                        // up to the next whole block, always adding at least one byte: 100 bytes
                        // become 100 + (16 - 4) = 112, and 32 bytes become 32 + 16 = 48.
                        var alignment = aesEncryptor.BlockSize / 8;
                        request.ContentLength = src.Size + (alignment - src.Size % alignment);
                        Logger.Info("Created a new initialization vector for encryption.");
                    }
                    else if (src.PgpEncryptedParanoidKey != null)
                    {
                        // A file kept encrypted goes with the PGP-wrapped key of its vector. A
                        // listing's XML leaves the key's lines ending in LF; the header takes CRLF.
                        encPreparation = EscapeCrLfsAndQuotesWithBackslashes(
                            src.PgpEncryptedParanoidKey.Replace("\r\n", "\n").Replace("\n", "\r\n"));
                    }

                    // With only an IV the header is InitializationVector="<hex>"; with a wrapped
                    // key it is ParanoidKey="<escaped>"; InitializationVector="<hex>". A source
                    // that stays encrypted takes the same route with its existing vector.
                    if (vector != null)
                    {
                        if (encPreparation == null)
                        {
                            request.Headers.Add(ExtendedPropsHeader,
                                string.Format("{0}=\"{1}\"", AesVectorSubHeader, vector));
                        }
                        else
                        {
                            request.Headers.Add(ExtendedPropsHeader,
                                string.Format("{0}=\"{1}\"; {2}=\"{3}\"", PgpEncryptedAesKeySubHeader,
                                    encPreparation, AesVectorSubHeader, vector));
                        }
                        Logger.Info(string.Format("IV=\"{0}\".", vector));
                    }
                    else if (dest.ParanoidVector != null)
                    {
                        // The source is plain but the destination carried a vector before, so both
                        // sub-values are sent empty in place of the old ones.
                        request.Headers.Add(ExtendedPropsHeader,
                            string.Format("{0}=\"{1}\"; {2}=\"{3}\"", PgpEncryptedAesKeySubHeader,
                                "", AesVectorSubHeader, ""));
                    }

                    // Published just before the transfer starts, so Abort can cancel the PUT while
                    // data flows.
                    _request = request;

                    Logger.Info(string.Format("URL: \"{0}\", METHOD: \"{1}\".",
                                              dest.FullPath, request.Method));
                    var totalBytesRead = 0L;
                    Logger.Info("Opening source stream for reading.");
                    // The source storage supplies its own read stream, which for a DAV source may
                    // already decrypt the data.
                    using (var readStream = src.StorageManager.GetOutputWrapperStream(src))
                    {
                        using (var br = new BinaryReader(readStream))
                        {
                            Logger.Info("Opening destination stream for writing.");
                            using (var writeStream = GetInputStream(request.GetRequestStream(), aesEncryptor))
                            {
                                requestStreamClosedNormally = true;

                                Logger.Info("Ready to copy data.");
                                while (true)
                                {
                                    Logger.Info("Reading bytes...");
                                    // ReadBytes returns fewer bytes near the end and an empty
                                    // array at end of stream, which ends the loop.
                                    var buffer = br.ReadBytes(DataChunkLength);
                                    Logger.Info("Reading bytes done.");
                                    if (buffer.Length <= 0)
                                    {
                                        break;
                                    }

                                    writeStream.Write(buffer, 0, buffer.Length);
                                    writeStream.Flush();
                                    Logger.Info(string.Format("{0} bytes read/written.", buffer.Length.ToString()));

                                    totalBytesRead += buffer.Length;
                                    // The callback gets this chunk's length, the running total and
                                    // the source size: after a second full chunk, 1048576, 2097152
                                    // and src.Size.
                                    if (dataChunkWritten != null)
                                    {
                                        dataChunkWritten(src, dest, entryHash, buffer.Length, totalBytesRead, src.Size, state);
                                    }
                                }
                                Logger.Info(string.Format("{0} total bytes read/written.", totalBytesRead.ToString()));
                                // The encrypting wrapper must emit its last padded block before
                                // the stream is disposed.
                                if (writeStream is AesWrapperStream)
                                {
                                    (writeStream as AesWrapperStream).FlushFinalBlock();
                                    Logger.Info("Final block flushed.");
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Clear releases the Aes key material whether or not the copy succeeded.
                    if (aesEncryptor != null)
                    {
                        aesEncryptor.Clear();
                        aesEncryptor = null;
                    }
                }
                Logger.Info("All streams closed successfully.");

                // The status is read only after all streams above are closed, since the PUT body
                // must be complete first.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    Logger.Info(string.Format("Server response code: {0}.", response.StatusCode.ToString()));
                }
            }
            catch (WebException webEx)
            {
                // Only web, IO and storage errors are captured; any other exception type leaves
                // the method at once. A DavStorageException from the PGP step lands in the
                // StorageException branch and is wrapped again below.
                ex = webEx;
                exDetails = GetWebExceptionResponseText(webEx);
            }
            catch (IOException ioEx)
            {
                ex = ioEx;
            }
            catch (StorageException se)
            {
                ex = se;
            }
            finally
            {
                // Cleared in every case, so Abort finds nothing to cancel once the transfer is
                // over.
                _request = null;
            }

            var timeStampFromServer = DateTime.MinValue;

            // Without an abort, failures are cleaned up and the server is asked for the timestamp.
            // After an abort the local current UTC time is used instead, and an error is raised
            // only if one was captured.
            if (!_aborted)
            {
                // On failure the request is aborted before the follow-up request is sent.
                if (request != null && ex != null)
                {
                    request.Abort();
                }

                if (requestStreamClosedNormally)
                {
                    // File may be created even if file request stream was not closed,
                    // but this is normal - we dont' want to affect original timestamp.
                    // But the parent folder timestamp is affected, we must get its value.
                    var isNotFoundException = false;
                    // A 404 from the PUT is dropped when the follow-up listing succeeds, so the
                    // method then returns normally.
                    if (ex is WebException)
                    {
                        var webex = ex as WebException;
                        var errorResponse = webex.Response as HttpWebResponse;
                        if (errorResponse != null)
                        {
                            Logger.Info(string.Format("Server response code: {0}.", errorResponse.StatusCode.ToString()));
                            isNotFoundException = errorResponse.StatusCode == HttpStatusCode.NotFound;
                        }
                    }

                    try
                    {
                        Logger.Info("Ready to get LastModified from DAV.");
                        // A single-item PROPFIND reads the server's LastModified for the
                        // destination, and the listed item replaces dest as the return value.
                        var items = GetContents(dest, false);
                        if (isNotFoundException)
                        {
                            ex = null;
                        }
                        if (items.Count > 0)
                        {
                            dest = items[0];
                            timeStampFromServer = dest.LastModifiedUtc;
                        }
                        Logger.Info("Got LastModified from DAV.");
                    }
                    catch (DavStorageException dex)
                    {
                        // Server error. Current time will be used if we cant't get actual one.
                        timeStampFromServer = DateTime.Now.ToUniversalTime();
                        // When the listing itself fails, the current UTC time is used; its error
                        // is reported only if the upload had none, with the message and details
                        // taken from the wrapper.
                        if (ex == null)
                        {
                            ex = dex.InnerException;
                            exDetails = dex.ExtraDetails;
                            exMessage = dex.ExtraMessage;
                        }
                    }
                }
            }
            else
            {
                timeStampFromServer = DateTime.Now.ToUniversalTime();
            }
            // Whatever error remains is thrown with the chosen timestamp, which is
            // DateTime.MinValue when the request stream was never opened and no abort happened.
            if (ex != null)
            {
                throw new DavStorageException(ex, timeStampFromServer, exMessage, exDetails);
            }
            Logger.Info("DavManager.SaveFromFile normal exit.");
            return dest;
        }

        /// <summary>
        /// Decodes a hex string two characters at a time: "0A1F" gives {0x0A, 0x1F}. A non-hex pair
        /// throws FormatException, and an odd length makes the last Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static byte[] ToByteArray(String hexString)
        {
            var returnBytes = new byte[hexString.Length / 2];
            for (var i = 0; i < hexString.Length; i += 2)
            {
                returnBytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            }
            return returnBytes;
        }

        /// <summary>
        /// Inverse of ToByteArray: BitConverter gives "0A-1F", and removing the dashes leaves
        /// uppercase "0A1F".
        /// </summary>
        private static string FromByteArray(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Reads the IV from Extended-Props by text search, otherwise from the S3 metadata header
        /// as JSON; returns null when neither holds one.
        /// </summary>
        private string GetParanoidVectorStringFromWebResponse(WebResponse response)
        {
            var props = response.Headers[ExtendedPropsHeader];
            var paranoidVectorString = default(string);
            if (props != null)
            {                
                // For ParanoidKey="k"; InitializationVector="AB12" the offset moves past the name,
                // no later ';' exists so the rest is taken, then the leading = and the quotes are
                // trimmed, leaving AB12. The name is matched as plain text, first occurrence wins.
                var offset = props.IndexOf(AesVectorSubHeader);
                if (offset > -1)
                {
                    offset += AesVectorSubHeader.Length;
                    var next = props.IndexOf(';', offset + 1);
                    if (next < 0)
                    {
                        next = props.Length;
                    }
                    paranoidVectorString = props.Substring(offset, next - offset).Trim();
                    if (paranoidVectorString.StartsWith("="))
                    {
                        paranoidVectorString = paranoidVectorString.Substring(1).Trim();
                    }
                    paranoidVectorString = paranoidVectorString.Trim('"');
                }
            }
            else
            {
                // S3-style storage sends JSON such as {"InitializationVector":"AB12"}; the literal
                // [] means no properties. Invalid JSON or a non-string value is logged and yields
                // null.
                props = response.Headers[ExtendedPropsHeaderS3];
                if (props != null && props != "[]")
                {                    
                    try
	                {
                        var jsonPropVector = JObject.Parse(props).SelectToken(AesVectorSubHeader);
                        if (jsonPropVector != null && jsonPropVector.Type == JTokenType.String)
                        {
                            try
                            {
                                paranoidVectorString = jsonPropVector.Value<string>();
                            }
                            catch (InvalidCastException)
                            {
                                Logger.Info("Can't get vector from JSON string because it's not a valid:" + props);
                            }
                        }
	                }
	                catch (JsonReaderException)
	                {
                        Logger.Info("Can't get vector from JSON string because it's not a valid JSON:" + props);
                    }                    
                }
            }
            return paranoidVectorString;
        }

        /// <summary>
        /// Same parsing as GetParanoidVectorStringFromWebResponse, but for any sub-value name such
        /// as ParanoidKey or PgpEncryptionMode.
        /// </summary>
        private string GetExtendedPropValueFromWebResponse(WebResponse response, string extendedPropName)
        {
            var props = response.Headers[ExtendedPropsHeader];
            var valueString = default(string);
            if (props != null)
            {                
                var offset = props.IndexOf(extendedPropName);
                if (offset > -1)
                {
                    offset += extendedPropName.Length;
                    var next = props.IndexOf(';', offset + 1);
                    if (next < 0)
                    {
                        next = props.Length;
                    }
                    valueString = props.Substring(offset, next - offset).Trim();
                    if (valueString.StartsWith("="))
                    {
                        valueString = valueString.Substring(1).Trim();
                    }
                    valueString = valueString.Trim('"');
                }
            }
            else
            {
                props = response.Headers[ExtendedPropsHeaderS3];
                if (props != null && props != "[]")
                {
                    try
                    {
                        var jsonPropValue = JObject.Parse(props).SelectToken(extendedPropName);
                        if (jsonPropValue != null && jsonPropValue.Type == JTokenType.String)
                        {
                            try
                            {
                                valueString = jsonPropValue.Value<string>();
                            }
                            catch (InvalidCastException)
                            {
                                Logger.Info("Can't get vector from JSON string because it's not a valid:" + props);
                            }
                        }
                    }
                    catch (JsonReaderException)
                    {
                        Logger.Info("Can't get vector from JSON string because it's not a valid JSON:" + props);
                    }
                }
            }
            return valueString;
        }

        /// <summary>
        /// Wraps the GET body in a decrypting AesWrapperStream (final false) when a vector is
        /// given, then in DavWrapperStream together with the response; with a null vector the bytes
        /// pass through as stored.
        /// </summary>
        private StorageWrapperStream GetDavWrapperStream(WebResponse response, byte[] paranoidKey, byte[] vector)
        {
            var responseStream = response.GetResponseStream();
            // Decryptor.
            if (vector != null)
            {
                responseStream = AesWrapperStream.Create(
                    responseStream, paranoidKey, vector, false);
            }
            var wrapper = new DavWrapperStream(responseStream, response);
            return wrapper;
        }

        /// <summary>
        /// True when the file cannot be decrypted: decryption is not wanted, or the key it needs
        /// (shared AES, or PGP private with its password) is not configured.
        /// </summary>
        private bool MustKeepFileEncrypted(SyncableItem src)
        {
            if (src.KeepEncrypted)
            {
                return true;
            }
            if (_paranoidKey == null && src.PgpEncryptedParanoidKey == null)
            {
                return true;
            }
            if ((_pgpPrivateKey == null || _pgpPrivateKeyPassword == null) && src.PgpEncryptedParanoidKey != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Opens a GET stream for src, decrypting when its vector and a usable key are known. The
        /// vector and wrapped key come from src as filled in by an earlier listing; no extra
        /// request reads them.
        /// </summary>
        public StorageWrapperStream GetOutputWrapperStream(SyncableItem src)
        {
            Logger.Info("DavManager.GetOutputWrapperStream.");
            var request = default(HttpWebRequest);
            _aborted = false;
            try
            {
                var paranoidVectorString = src.ParanoidVector;
                var pgpEncryptedKeyStringFromServer = src.PgpEncryptedParanoidKey;

                var paranoidKey = default(byte[]);
                var paranoidVector = default(byte[]);

                if (paranoidVectorString != null)
                {
                    Logger.Info("File is encrypted.");

                    var paranoidKeyFromWeb = default(byte[]);
                    // A wrapped key is unwrapped only when PGP is configured and the file is not
                    // meant to stay encrypted; otherwise paranoidKey stays null and
                    // MustKeepFileEncrypted decides below.
                    if (pgpEncryptedKeyStringFromServer != null)
                    {
                        if (_pgpPrivateKey != null && _pgpPrivateKeyPassword != null && !src.KeepEncrypted)
                        {
                            try
                            {
                                // The header text from the listing is turned into bytes with
                                // Encoding.Default, the encoding used to build it in SaveFromFile;
                                // each PGP failure type gets its own explanatory message.
                                paranoidKeyFromWeb = PgpUtils.DecryptAndVerify(System.Text.Encoding.Default.GetBytes(
                                    pgpEncryptedKeyStringFromServer), _pgpPrivateKey, _pgpPrivateKeyPassword);
                            }
                            catch (ArgumentException ex1)
                            {
                                throw new DavStorageException(ex1, null, 
                                    "This may indicate the source file was encrypted with unknown PGP key.", null);
                            }
                            catch (IOException ex2)
                            {
                                throw new DavStorageException(ex2, null, 
                                    "Cannot decrypt the AES key from PGP message because PGP data is invalid.", null);
                            }
                            catch (Org.BouncyCastle.Bcpg.OpenPgp.PgpException ex3)
                            {
                                throw new DavStorageException(ex3, null, 
                                    "Cannot decrypt the AES key from PGP message because PGP private key is " +
                                    "invalid or wrong password is specified.", null);
                            }
                            try
                            {
                                // The unwrapped payload is the hex text of the AES key, decoded
                                // back to bytes.
                                paranoidKey = ToByteArray(System.Text.Encoding.Default.GetString(paranoidKeyFromWeb));
                            }
                            catch (FormatException ex4)
                            {
                                throw new DavStorageException(ex4, null, 
                                    "This may indicate the AES key of the source file has wrong format.", null);
                            }
                        }
                    }
                    else
                    {
                        // Files without a wrapped key use the shared key, which may be null.
                        paranoidKey = _paranoidKey;
                    }

                    // Files that cannot or should not be decrypted are streamed raw; when this is
                    // not by choice, the missing key type is named in an error instead.
                    if (MustKeepFileEncrypted(src))
                    {
                        if (!src.KeepEncrypted)
                        {
                            // The first two branches mirror the second and third tests in
                            // MustKeepFileEncrypted; "unknown" covers any other case.
                            var keyType 
                                = (_paranoidKey == null && src.PgpEncryptedParanoidKey == null)
                                ? "AES-256"
                                : ((_pgpPrivateKey == null || _pgpPrivateKeyPassword == null) && src.PgpEncryptedParanoidKey != null)
                                ? "PGP private"
                                : "unknown";
                            throw new DavStorageException(null, null, 
                                "Can't decrypt the file as no " + keyType + " key is available. " +
                                "Check the settings to make sure you've set the right key.", src.FullPath);    
                        }
                        Logger.Info(string.Format("Will not decrypt \"{0}\" when saving local copy " +
                            "because decryption is not desired for this file. InitializationVector=\"{1}\".", 
                            src.FullPath, paranoidVectorString));
                        // The vector and wrapped key remain on src, marking its bytes as still
                        // encrypted, so SaveFromFile uploads them unchanged with that vector.
                        src.ParanoidVector = paranoidVectorString;
                        src.PgpEncryptedParanoidKey = pgpEncryptedKeyStringFromServer;
                    }
                    else
                    {
                        // Server can send us invalid value. Don't decrypt the file then.
                        try
                        {
                            // An IV that is not valid hex leaves paranoidVector null, so the file
                            // is downloaded without decryption and src keeps its vector.
                            paranoidVector = ToByteArray(paranoidVectorString);
                            Logger.Info("Got initialization vector for decryption.");                            

                            // Cleared because the stream returned below yields plaintext.
                            src.ParanoidVector = null;
                            src.PgpEncryptedParanoidKey = null;
                        }
                        catch (Exception)
                        {
                            Logger.Info("Extended-Props: InitializationVector cannot be parsed. No decryption will be made.");
                        }
                    }
                }

                var bustCacheParameter = true;

                // A ticks-based query string makes each GET URL unique, so caches along the way
                // cannot answer with an older copy.
                var cacheBuster = bustCacheParameter
                                      ? "?ts=" + DateTime.UtcNow.Ticks
                                      : string.Empty;
                var fullDavPath = src.FullPath + cacheBuster;

                request = (HttpWebRequest)WebRequest.Create(fullDavPath);
                request.Credentials = new NetworkCredential(_userName, _password);
                request.PreAuthenticate = true;
                request.Method = "GET";
                // No overall timeout, but each read may wait at most 10 seconds.
                request.Timeout = -1;
                request.ReadWriteTimeout = 10000;

                // Published for Abort; it stays set after success while the caller reads the
                // returned stream.
                _request = request;

                Logger.Info(string.Format("URL: \"{0}\", METHOD: \"{1}\".",
                                          fullDavPath, request.Method));
                var response = request.GetResponse();
                Logger.Info("Got a response.");
                // The response is not disposed here; DavWrapperStream receives it along with the
                // stream.
                var wrapperStream = GetDavWrapperStream(response, paranoidKey, paranoidVector);
                Logger.Info("DavManager.GetOutputWrapperStream normal exit.");
                return wrapperStream;
            }
            catch (WebException ex)
            {
                var extraDetails = GetWebExceptionResponseText(ex);
                _request = null;
                if (request != null)
                {
                    request.Abort();
                }
                throw new DavStorageException(ex, null, null, extraDetails);
            }
        }

        /// <summary>
        /// Sends DELETE and, on success, marks the item missing and returns the same object.
        /// </summary>
        public SyncableItem Delete(SyncableItem item)
        {
            Logger.Info("DavManager.Delete.");
            var request = default(HttpWebRequest);
            try
            {
                request = (HttpWebRequest)WebRequest.Create(item.FullPath);
                request.Credentials = new NetworkCredential(_userName, _password);
                request.PreAuthenticate = true;
                request.Method = "DELETE";
                Logger.Info(string.Format("URL: \"{0}\", METHOD: \"{1}\".", 
                    item.FullPath, request.Method));

                WebResponse response = request.GetResponse();
                response.Close();
            }
            catch (WebException ex)
            {
                var extraDetails = GetWebExceptionResponseText(ex);
                if (request != null)
                {
                    request.Abort();
                }
                throw new DavStorageException(ex, null, null, extraDetails);
            }
            item.SetMissing();
            Logger.Info("DavManager.Delete normal exit.");
            return item;
        }

        /// <summary>
        /// Sends MKCOL, then lists the new folder to return the server's view of it, or null when
        /// the listing is empty.
        /// </summary>
        public SyncableItem MakeFolder(SyncableItem item)
        {
            Logger.Info("DavManager.MakeFolder.");
            Exception ex = null;
            var request = default(HttpWebRequest);
            var extraDetails = default(string);

            try
            {
                request = (HttpWebRequest)WebRequest.Create(item.FullPath);
                request.Credentials = new NetworkCredential(_userName, _password);
                request.PreAuthenticate = true;
                request.Method = "MKCOL";
                request.Timeout = Timeout;

                Logger.Info(string.Format("URL: \"{0}\", METHOD: \"{1}\".",
                                          item.FullPath, request.Method));

                WebResponse response = request.GetResponse();
                response.Close();
            }
            catch (WebException wex)
            {
                // An MKCOL error is held so the listing still runs; it is then thrown with
                // DateTime.MinValue as the timestamp.
                extraDetails = GetWebExceptionResponseText(wex);
                if (request != null)
                {
                    request.Abort();
                }
                ex = wex;
            }

            try
            {
                var folders = GetContents(item, false);
                if (folders.Count > 0)
                {
                    item = folders[0];
                }
                else
                {
                    item = null;
                }
            }
            catch (WebException wex)
            {
                if (ex == null)
                {
                    extraDetails = GetWebExceptionResponseText(wex);
                    throw new DavStorageException(wex, DateTime.Now.ToUniversalTime(), null, extraDetails);
                }
            }
            if (ex != null)
            {
                throw new DavStorageException(ex, DateTime.MinValue, null, extraDetails);
            }

            Logger.Info("DavManager.MakeFolder normal exit.");
            return item;
        }

        /// <summary>
        /// Returns the body of an HTTP error response as text, or null when the failure produced no
        /// HTTP response at all.
        /// </summary>
        private string GetWebExceptionResponseText(WebException wex)
        {
            var response = wex.Response as HttpWebResponse;
            if (response != null)
            {
                using (var stream = response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        var responseText = reader.ReadToEnd();
                        return responseText;
                    }
                }
            }
            return null;
        }
    }
}
