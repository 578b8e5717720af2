/*
 * Keeps sync state as UTF-8 JSON files in one folder: a storage snapshot file per snapshot name,
 * and one shared instant file holding a dictionary of per-file entries. The storage snapshot is
 * read and written whole, and the last text is kept in memory so a write with identical text skips
 * the disk. The instant dictionary is loaded once into memory, changed one entry at a time, and
 * rewritten in full after every change. Both writers overwrite the file in place and trim it, so
 * empty content leaves a zero-length file rather than deleting it. File and JSON errors are
 * rethrown as SnapshotException.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TwoWaySync.Snapshots.Local
{
    public class LocalSnapshotManager : ISnapshotManager
    {
        /// <summary>
        /// The storage file name is the snapshot name plus this extension, but the instant file has
        /// a fixed name, so every manager on the same folder shares it.
        /// </summary>
        public const string StorageSnapshotFileExt = ".snapshot";
        public const string InstantSnapshotFileName = "instant";

        #region Fields
        /// <summary>
        /// Text last read from or written to the storage file. WriteStorageSnapshot compares new
        /// text against it, and null means unknown, so the next write always reaches the disk.
        /// </summary>
        private string _jsonText;
        /// <summary>
        /// Stays null until a non-empty instant file is loaded or an entry is written or cleared.
        /// </summary>
        private InstantFileSnapshotDict _instantSnapshotDict;
        private string _snapshotFolderPath;
        private string _snapshotName;
        #endregion

        public LocalSnapshotManager(string snapshotFolderPath, string snapshotName)
        {
            _snapshotFolderPath = snapshotFolderPath;
            _snapshotName = snapshotName;
        }

        private string GetStorageSnapshotFilePath()
        {
            return Path.Combine(_snapshotFolderPath, _snapshotName + StorageSnapshotFileExt);
        }

        private string GetInstantSnapshotFilePath()
        {
            return Path.Combine(_snapshotFolderPath, InstantSnapshotFileName);
        }

        public StorageSnapshot ReadStorageSnapshot()
        {
            // Reset first, so that if the file is missing or reading fails, the next
            // WriteStorageSnapshot always writes.
            _jsonText = null;
            // Only this method creates the folder. The other read and write methods expect it to
            // exist, and when it is missing they raise a SnapshotException that wraps the
            // IOException.
            if (!Directory.Exists(_snapshotFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(_snapshotFolderPath);
                }
                catch (IOException e)
                {
                    // Only I/O and access errors are wrapped here; other exception types pass
                    // through unchanged.
                    throw new SnapshotException(e);
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new SnapshotException(e);
                }
            }
            String snapshotPath = GetStorageSnapshotFilePath();
            if (File.Exists(snapshotPath))
            {
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
                try
                {
                    _jsonText = File.ReadAllText(snapshotPath, Encoding.UTF8);
                }
                catch (IOException e)
                {
                    throw new SnapshotException(e);
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new SnapshotException(e);
                }
                StorageSnapshot snapshot = null;
                try
                {
                    snapshot = JsonConvert.DeserializeObject<StorageSnapshot>(_jsonText, settings);
                }
                catch (JsonSerializationException e)
                {
                    throw new SnapshotException(e);
                }
                catch (JsonReaderException e)
                {
                    throw new SnapshotException(e);
                }
                // A zero-length file, as written for a null snapshot, deserializes to null and is
                // treated like a missing file: a null hash and an empty item list.
                if (snapshot == null)
                {
                    return new StorageSnapshot(null, new List<SnapshotItemPair>());
                }
                return snapshot;
            }
            return new StorageSnapshot(null, new List<SnapshotItemPair>());
        }

        public void WriteStorageSnapshot(StorageSnapshot snapshot)
        {
            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore
            };
            // A null snapshot becomes empty text, which later trims the file to zero length
            // instead of deleting it.
            String txt = snapshot == null ? String.Empty : JsonConvert.SerializeObject(snapshot, settings);
            if (txt != _jsonText)
            {
                String snapshotPath = GetStorageSnapshotFilePath();
                try
                {
                    // OpenOrCreate does not truncate an existing file, so a longer old file would
                    // leave its old bytes past the new text.
                    using (FileStream fileStream = new FileStream(snapshotPath, FileMode.OpenOrCreate))
                    using (TextWriter tw = new StreamWriter(fileStream, Encoding.UTF8))
                    {
                        if (!String.IsNullOrEmpty(txt))
                        {
                            tw.Write(txt);
                            fileStream.Flush();
                            // The file is cut at the current position to drop those leftover
                            // bytes.
                            fileStream.SetLength(fileStream.Position);
                        }
                        else
                        {
                            fileStream.SetLength(0);
                        }
                    }
                }
                catch (IOException e)
                {
                    throw new SnapshotException(e);
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new SnapshotException(e);
                }
                // This is updated only after a write succeeds. If the write throws, the old value
                // stays, and the next call with the same snapshot tries to write again.
                _jsonText = txt;
            }
        }

        public void ReadInstantSnapshotDict()
        {
            // The file is loaded only once, so later calls ignore any change to it on disk. A
            // missing or empty file leaves the dictionary null, and GetInstantSnapshotDict then
            // returns null.
            if (_instantSnapshotDict == null)
            {
                String txt = null;
                String snapshotPath = GetInstantSnapshotFilePath();
                if (File.Exists(snapshotPath))
                {
                    // Default settings are used here, unlike for the storage file, so null values
                    // are not skipped.
                    var settings = new JsonSerializerSettings();
                    try
                    {
                        txt = File.ReadAllText(snapshotPath, Encoding.UTF8);
                    }
                    catch (IOException e)
                    {
                        throw new SnapshotException(e);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        throw new SnapshotException(e);
                    }
                    InstantFileSnapshotDict snapshotDict = null;
                    if (!String.IsNullOrEmpty(txt))
                    {
                        try
                        {
                            snapshotDict = JsonConvert.DeserializeObject<InstantFileSnapshotDict>(txt, settings);
                        }
                        catch (JsonSerializationException e)
                        {
                            throw new SnapshotException(e);
                        }
                        catch (JsonReaderException e)
                        {
                            throw new SnapshotException(e);
                        }
                    }
                    if (snapshotDict != null)
                    {
                        _instantSnapshotDict = snapshotDict;
                    }
                }
            }
        }

        public InstantFileSnapshotDict GetInstantSnapshotDict()
        {
            return _instantSnapshotDict;
        }

        public InstantFileSnapshot GetInstantSnapshotEntry(String entryHash)
        {
            // Null comes back both when nothing is loaded and when the key is absent, so a caller
            // cannot tell these cases apart.
            if (_instantSnapshotDict == null) return null;
            return _instantSnapshotDict.ContainsKey(entryHash) ? _instantSnapshotDict[entryHash] : null;
        }

        /// <summary>
        /// A null snapshot removes the entry, and every call rewrites the whole file. Call
        /// ReadInstantSnapshotDict first: a null dictionary is replaced by a new empty one, so the
        /// file would then keep only this entry.
        /// </summary>
        public void WriteInstantSnapshotEntry(String entryHash, InstantFileSnapshot instantSnapshot)
        {
            if (_instantSnapshotDict == null) _instantSnapshotDict = new InstantFileSnapshotDict();
            if (instantSnapshot == null)
            {
                if (_instantSnapshotDict.ContainsKey(entryHash))
                {
                    _instantSnapshotDict.Remove(entryHash);
                }
            }
            else
            {
                _instantSnapshotDict[entryHash] = instantSnapshot;
            }
            WriteInstantSnapshotDict();
        }

        public void ClearInstantSnapshotDict()
        {
            if (_instantSnapshotDict != null) _instantSnapshotDict.Clear();
            // The file is written even when no dictionary was loaded, which leaves a zero-length
            // instant file.
            WriteInstantSnapshotDict();
        }

        private void WriteInstantSnapshotDict()
        {
            String txt = String.Empty;
            // A null dictionary and an empty one both give empty text. The zero-length file that
            // results reads back as a null dictionary, not an empty one.
            if (_instantSnapshotDict != null && _instantSnapshotDict.Count > 0)
            {
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented
                };
                txt = JsonConvert.SerializeObject(_instantSnapshotDict, settings);
            }
            String snapshotPath = GetInstantSnapshotFilePath();
            try
            {
                using (FileStream fileStream = new FileStream(snapshotPath, FileMode.OpenOrCreate))
                using (TextWriter tw = new StreamWriter(fileStream, Encoding.UTF8))
                {
                    if (!String.IsNullOrEmpty(txt))
                    {
                        tw.Write(txt);
                        fileStream.Flush();
                        fileStream.SetLength(fileStream.Position);
                    }
                    else
                    {
                        fileStream.SetLength(0);
                    }
                }
            }
            catch (IOException e)
            {
                throw new SnapshotException(e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new SnapshotException(e);
            }
        }
    }
}
