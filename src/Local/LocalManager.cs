/*
 * Implements IStorageManager over a local folder tree: it lists folders, reads timestamps, copies
 * data from any manager's stream into a local file, creates folders and deletes items. Filesystem
 * IOException and UnauthorizedAccessException are rewrapped as LocalStorageException, so callers
 * catch a single storage failure type. SaveFromFile pulls the bytes through the source item's own
 * manager by calling GetOutputWrapperStream. Before copying, it renames the destination so its
 * name carries the source's paranoid vector, or drops the vector when decrypted data replaces an
 * encrypted file. Every step is logged through the shared IndentLogger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TwoWaySync;

namespace TwoWaySync.Local
{
    public class LocalManager : IStorageManager
    {
        /// <summary>
        /// The synced folder. GetRootFolder uses it as both the full path and the root path, and
        /// GetHash derives this manager's hash from it.
        /// </summary>
        private string _rootFolderPath;

        /// <summary>
        /// The copy chunk size: 1048576 bytes, or 1 MiB, per read, per write and per progress
        /// callback.
        /// </summary>
        private const int DataChunkLength = 1048576;
        private const string LogMessageBugInjected = "Bug injected, will normally lead to DirectoryNotFound error.";

        public IndentLogger Logger { get; set; }

        public LocalManager(string rootFolderPath, IndentLogger logger)
        {
            _rootFolderPath = rootFolderPath;
            Logger = logger;
        }

        public bool Abort()
        {
            return false; // local operations are instantaneous
        }

        public bool IsAborted
        { get { return false; } }

        public string GetHash()
        {
            return StorageManagerUtils.ShortHash(_rootFolderPath);
        }

        /// <summary>
        /// The root item is an existing folder whose root path equals its full path, so its
        /// relative path is empty.
        /// </summary>
        public SyncableItem GetRootFolder()
        {
            return new LocalSyncableItem(this, false, false, true, _rootFolderPath, _rootFolderPath);
        }

        /// <summary>
        /// A missing item has nothing on disk, so it is left unchanged. Otherwise only
        /// LastModifiedUtc is refreshed; Size is not.
        /// </summary>
        public void RefreshItemInfo(SyncableItem item)
        {
            if (item.IsMissing) return;
            try
            {
                item.LastModifiedUtc = GetLastModifiedUtc(item.FullPath);
            }
            catch (IOException exception)
            {
                throw new LocalStorageException(exception, null);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new LocalStorageException(exception, null);
            }
        }

        /// <summary>
        /// Returns the later of the write time and the creation time, each passed through
        /// TruncateToSeconds first. Example: written at 10:00:05 and created at 10:00:09, the
        /// result is 10:00:09.
        /// </summary>
        private DateTime GetLastModifiedUtc(string filePath)
        {
            DateTime lastWriteTimeUtc = StorageManagerUtils.TruncateToSeconds(File.GetLastWriteTimeUtc(filePath));

            DateTime creationTimeUtc = StorageManagerUtils.TruncateToSeconds(File.GetCreationTimeUtc(filePath));

            return lastWriteTimeUtc >= creationTimeUtc ? lastWriteTimeUtc : creationTimeUtc;
        }

        /// <summary>
        /// Lists a single folder level, without recursion. Subfolders come first with Size 0, then
        /// files with their byte length. Every item shares the parent's root path. Any I/O or
        /// access failure, including one while reading a single entry's timestamp, aborts the whole
        /// listing as a LocalStorageException.
        /// </summary>
        public List<SyncableItem> GetContents(SyncableItem folder)
        {
            Logger.Info("LocalManager.GetContents.");
            List<SyncableItem> items = null;
            string folderPath = folder.FullPath;
            Logger.Info(String.Format("FullPath: \"{0}\".", folderPath));
            try
            {
                string[] childFolderPaths = Directory.GetDirectories(folderPath);
                string[] filePaths = Directory.GetFiles(folderPath);
                Logger.Info(String.Format("Got {0} local folders and {1} local files.", childFolderPaths.Count().ToString(), filePaths.Count().ToString()));
                items = new List<SyncableItem>(childFolderPaths.Length + filePaths.Length);
                LocalSyncableItem item;
                for (int i = 0; i < childFolderPaths.Length; i++)
                {
                    DateTime lastModifiedUtc = GetLastModifiedUtc(childFolderPaths[i]);
                    item = new LocalSyncableItem(this, false, false, true, childFolderPaths[i], folder.RootPath) { LastModifiedUtc = lastModifiedUtc, Size = 0 };
                    items.Add(item);
                }
                for (int i = 0; i < filePaths.Length; i++)
                {
                    DateTime lastModifiedUtc = GetLastModifiedUtc(filePaths[i]);
                    long size = new FileInfo(filePaths[i]).Length;
                    item = new LocalSyncableItem(this, false, true, false, filePaths[i], folder.RootPath) { LastModifiedUtc = lastModifiedUtc, Size = size };
                    items.Add(item);
                }
            }
            catch (IOException exception)
            {
                throw new LocalStorageException(exception, null);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new LocalStorageException(exception, null);
            }
            Logger.Info("LocalManager.GetContents normal exit.");
            return items;
        }

        /// <summary>
        /// Copies src's bytes into the local file for dest and returns a new item that describes
        /// the written file. Copy failures are held back rather than thrown at once, so that the
        /// file's timestamp can be read and a partial file deleted. After that, a
        /// LocalStorageException carrying that timestamp is thrown. Because dest's name and path
        /// are changed in place before copying, the caller's item shows the renamed path even if
        /// the copy then fails.
        /// </summary>
        public SyncableItem SaveFromFile(SyncableItem src, SyncableItem dest, string entryHash, DataChunkWrittenDelegate dataChunkWritten, object state)
        {
            // Holds the copy failure until the cleanup below has run.
            Exception exception = null;
            // Set only once the destination file is open. Only then can a partial file exist to
            // measure or delete.
            bool wasStreamOpened = false;
            Logger.Info("LocalManager.SaveFromFile.");
            Logger.Info(String.Format("FullPath before corrections: \"{0}\".", dest.FullPath));
            try
            {
                IStorageManager srcManager = src.StorageManager;
                Logger.Info("Opening source stream for reading.");
                // The source is opened before any renaming, so a source that cannot be read leaves
                // dest's name unchanged on disk.
                using (StorageWrapperStream srcStream = srcManager.GetOutputWrapperStream(src))
                {
                    string path = dest.FullPath;
                    if (src.ParanoidVector != null) // means that destination file must be encrypted
                    {
                        if (File.Exists(dest.FullPath)) // rename with updating the vector
                        {
                            string newSafeFileName;
                            string oldFullPath = dest.FullPath;
                            if (dest.ParanoidVector != null) // custom code for paranoid files; use SafeFileName that doesn't include the vector
                            {
                                Logger.Info("Earlier existing file was encrypted.");
                                // The name is built as base name + ParanoidIVSuffix + vector +
                                // extension. Example: with vector V, report.pdf becomes report +
                                // suffix + V + .pdf.
                                newSafeFileName = String.Concat(Path.GetFileNameWithoutExtension(dest.SafeFileName), StorageManagerUtils.ParanoidIVSuffix, src.ParanoidVector, Path.GetExtension(dest.SafeFileName));
                            }
                            else
                            {
                                Logger.Info("Earlier existing file was not encrypted.");
                                newSafeFileName = String.Concat(Path.GetFileNameWithoutExtension(dest.FileName), StorageManagerUtils.ParanoidIVSuffix, src.ParanoidVector, Path.GetExtension(dest.FileName));
                            }
                            path = Path.Combine(Path.GetDirectoryName(dest.FullPath), newSafeFileName);
                            // When the name already carries src's vector, the new path equals the
                            // old one and no rename is done.
                            if (oldFullPath != path)
                            {
                                Logger.Info(String.Format("Earlier existing \"{0}\" file will be replaced with a new encrypted version so now we'll update the vector in its name and rename it to \"{1}\".", 
                                    dest.FullPath, path));
                                File.Move(dest.FullPath, path);
                                Logger.Info("Renaming done.");
                            }
                            dest.FileName = newSafeFileName;
                            dest.FullPath = path;
                        }
                        else
                        {
                            // No file exists yet, so only the intended name changes. The file is
                            // created under that name below.
                            dest.FileName = String.Concat(Path.GetFileNameWithoutExtension(dest.FileName), StorageManagerUtils.ParanoidIVSuffix, src.ParanoidVector, Path.GetExtension(dest.FileName));
                            dest.FullPath = Path.Combine(Path.GetDirectoryName(path), dest.FileName);
                        }
                    }
                    else if (File.Exists(dest.FullPath) && dest.ParanoidVector != null) // decrypted version of the paranoid file, rename
                    {
                        path = Path.Combine(Path.GetDirectoryName(dest.FullPath), dest.SafeFileName);
                        Logger.Info(String.Format("Earlier encrypted \"{0}\" file will be decrypted now so we'll remove the vector from its name and rename it to \"{1}\".", dest.FullPath, path));
                        File.Move(dest.FullPath, path);
                        Logger.Info("Renaming done.");
                        dest.FileName = dest.SafeFileName;
                        dest.FullPath = path;
                    }
                    // Re-read after any renaming so that the data is written under the final name.
                    path = dest.FullPath;
                    Logger.Info(String.Format("FullPath: \"{0}\".", path));
                    using (BinaryReader reader = new BinaryReader(srcStream))
                    {
                        Logger.Info("Opening destination stream for writing.");
                        long totalLength = 0;
                        // OpenOrCreate followed by SetLength(0) truncates an existing file.
                        // Without the truncation, a shorter new content would leave old trailing
                        // bytes behind.
                        using (var fileStream = new System.IO.FileStream(path, System.IO.FileMode.OpenOrCreate))
                        {
                            wasStreamOpened = true;
                            fileStream.SetLength(0);
                            using (BinaryWriter writer = new BinaryWriter(fileStream))
                            {
                                Logger.Info("Ready to copy data.");
                                while (true)
                                {
                                    Logger.Info("Reading bytes...");
                                    // BinaryReader.ReadBytes returns fewer bytes than requested
                                    // only at the end of the stream, and an empty array once the
                                    // stream is exhausted, which ends the loop. Example: a 2.5 MiB
                                    // source gives 1048576, 1048576 and 524288 bytes, then 0.
                                    byte[] buffer = reader.ReadBytes(DataChunkLength);
                                    Logger.Info("Reading bytes done.");
                                    if (buffer.Length <= 0) break;
                                    writer.Write(buffer, 0, buffer.Length);
                                    Logger.Info(String.Format("{0} bytes read/written.", buffer.Length.ToString()));
                                    totalLength += buffer.Length;
                                    // The optional progress callback runs after each chunk. It
                                    // receives the chunk size, the running total and src.Size as
                                    // the expected total.
                                    if (dataChunkWritten != null)
                                    {
                                        dataChunkWritten(src, dest, entryHash, buffer.Length, totalLength, src.Size, state);
                                    }
                                }
                                Logger.Info(String.Format("{0} total bytes read/written.", totalLength.ToString()));
                            }
                        }
                    }
                }
                Logger.Info("All streams closed successfully.");
            }
            catch (IOException ex)
            {
                exception = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                exception = ex;
            }
            catch (StorageException ex)
            {
                exception = ex;
            }
            // If the file was never opened, dest's earlier timestamp is reported with size 0.
            DateTime lastModifiedUtc = dest.LastModifiedUtc;
            long size = 0;
            if (wasStreamOpened)
            {
                try
                {
                    Logger.Info("Ready to get LastModified and size from filesystem.");
                    lastModifiedUtc = GetLastModifiedUtc(dest.FullPath);
                    size = new FileInfo(dest.FullPath).Length;
                    Logger.Info("Got LastModified and size from filesystem.");
                }
                catch (Exception ex)
                {
                    // If the stats cannot be read, the current UTC time stands in and size stays
                    // 0. Any other exception escapes at once and skips the cleanup below.
                    if (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        lastModifiedUtc = DateTime.Now.ToUniversalTime();
                    }
                    else
                    {
                        throw;
                    }
                }
                // A failed copy may leave a partial file. It is deleted with an existence check,
                // so an absent file is not an error. A failed delete is only logged, which keeps
                // the copy error as the one that is thrown.
                if (exception != null)
                {
                    Logger.Info("Will delete the partially downloaded file if it was created.");
                    try
                    {
                        Delete(dest, true);
                    }
                    catch (LocalStorageException error)
                    {
                        Logger.Info(String.Format("Could not delete the partially downloaded file: {0}", error.Message));
                    }
                }
            }
            if (exception != null)
            {
                throw new LocalStorageException(exception, lastModifiedUtc);
            }
            // A new existing-file item is returned rather than dest itself. It carries the final
            // path and name, the disk timestamp and size, and src's encrypted paranoid key.
            dest = new LocalSyncableItem(this, false, true, false, dest.FullPath, dest.RootPath, dest.FileName) { LastModifiedUtc = lastModifiedUtc, Size = size };
            dest.PgpEncryptedParanoidKey = src.PgpEncryptedParanoidKey;
            Logger.Info("LocalManager.SaveFromFile normal exit.");
            return dest;
        }

        /// <summary>
        /// Opens src read-only with FileMode.Open, so a missing file fails as a
        /// LocalStorageException instead of being created. The caller owns the returned stream and
        /// must dispose it.
        /// </summary>
        public StorageWrapperStream GetOutputWrapperStream(SyncableItem src)
        {
            Logger.Info("LocalManager.GetOutputWrapperStream.");
            string path = src.FullPath;
            Logger.Info(String.Format("FullPath: \"{0}\".", path));
            try
            {
                StorageWrapperStream wrapperStream = new LocalWrapperStream(new FileStream(path, FileMode.Open, FileAccess.Read));
                Logger.Info("LocalManager.GetOutputWrapperStream normal exit.");
                return wrapperStream;
            }
            catch (IOException exception)
            {
                throw new LocalStorageException(exception, null);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new LocalStorageException(exception, null);
            }
        }

        /// <summary>
        /// Builds a placeholder for an item not yet on disk. Its path uses the cleaned file name,
        /// while FileName keeps the name exactly as given.
        /// </summary>
        public SyncableItem GetMissingItem(SyncableItem containingFolder, string fileName)
        {
            return new LocalSyncableItem(this, true, false, false, Path.Combine(containingFolder.FullPath, StorageManagerUtils.CleanFileName(fileName)), containingFolder.RootPath, fileName);
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing if the folder already exists, so repeated calls
        /// succeed. Failures carry DateTime.MinValue as their timestamp.
        /// </summary>
        public SyncableItem MakeFolder(SyncableItem item)
        {
            Logger.Info("LocalManager.MakeFolder.");
            DateTime lastModifiedUtcOnError = DateTime.MinValue;
            string path = item.FullPath;
            Logger.Info(String.Format("FullPath: \"{0}\".", path));
            try
            {
                Directory.CreateDirectory(path);
                lastModifiedUtcOnError = GetLastModifiedUtc(item.FullPath);
            }
            catch (IOException exception)
            {
                throw new LocalStorageException(exception, DateTime.MinValue);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new LocalStorageException(exception, DateTime.MinValue);
            }
            // Returns a new folder item with the timestamp read from disk. Size is not set here.
            item = new LocalSyncableItem(this, false, false, true, item.FullPath, item.RootPath, item.FileName) { LastModifiedUtc = lastModifiedUtcOnError };
            Logger.Info("LocalManager.MakeFolder normal exit.");
            return item;
        }

        /// <summary>
        /// Deletes according to the item's own IsFile and IsFolder flags. An item that is neither
        /// is not touched but is still marked missing.
        /// </summary>
        public SyncableItem Delete(SyncableItem item)
        {
            return Delete(item, false);
        }

        /// <summary>
        /// With checkExistence, the disk decides whether a file or a folder is deleted, and an
        /// absent path returns null instead of failing. Folders are always deleted recursively. On
        /// success, the same item is marked missing and returned.
        /// </summary>
        private SyncableItem Delete(SyncableItem item, bool checkExistence)
        {
            Logger.Info("LocalManager.Delete.");
            string path = item.FullPath;
            Logger.Info(String.Format("FullPath: \"{0}\".", path));
            if (checkExistence && !File.Exists(path) && !Directory.Exists(path))
            {
                Logger.Info("Item does not exist.");
                return null;
            }
            try
            {
                if (checkExistence)
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    else if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                }
                else if (item.IsFile)
                {
                    File.Delete(path);
                }
                else if (item.IsFolder)
                {
                    Directory.Delete(path, true);
                }
            }
            catch (IOException exception)
            {
                throw new LocalStorageException(exception, null);
            }
            catch(UnauthorizedAccessException exception)
            {
                throw new LocalStorageException(exception, null);
            }
            item.SetMissing();
            Logger.Info("LocalManager.Delete normal exit.");
            return item;
        }
    }
}
