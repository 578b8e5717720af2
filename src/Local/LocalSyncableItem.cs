/*
 * Represents one file or folder on the local filesystem. LocalManager calls its internal
 * constructor. It stores the manager, the missing, file and folder flags, and the full and root
 * paths, and derives the path relative to the root from them. For paranoid support, it copies the
 * encrypted key over from snapshot data, and it refuses to sync an item that has a vector but no
 * encrypted key.
 */
using System;
using System.IO;
using TwoWaySync;
using TwoWaySync.Snapshots;

namespace TwoWaySync.Local
{
    public class LocalSyncableItem : SyncableItem
    {
        /// <summary>
        /// When fileName is null, it is taken from the last segment of fullPath, and an
        /// ArgumentException from Path.GetFileName becomes a LocalStorageException. Passing
        /// fileName lets the name differ from the on-disk path, as in GetMissingItem.
        /// </summary>
        internal LocalSyncableItem(LocalManager manager, bool isMissing, bool isFile, bool isFolder, string fullPath, string rootPath, string fileName = null)
        {
            _manager = manager;
            _isMissing = isMissing;
            _isFile = isFile;
            _isFolder = isFolder;
            if (fileName == null)
            {
                try
                {
                    this.FileName = Path.GetFileName(fullPath);
                }
                catch (ArgumentException exception)
                {
                    throw new LocalStorageException(exception, null);
                }
            }
            else
            {
                this.FileName = fileName;
            }
            _fullPath = fullPath;
            _rootPath = rootPath;
            _relativePath = GetRelativePathFromFullPath(rootPath, fullPath);
        }

        private string GetRelativePathFromFullPath(string rootPath, string fullPath)
        {
            // A full path that doesn't start with the root is kept whole. Otherwise the root
            // prefix is cut off and separators are trimmed.
            if (!fullPath.StartsWith(rootPath))
            {
                return fullPath;
            }
            // Example: root C:\Sync with full path C:\Sync\Docs\a.txt gives Docs\a.txt, and the
            // root itself gives an empty string.
            string result = fullPath.Substring(rootPath.Length).Trim(Path.DirectorySeparatorChar);
            return result;
        }
        
        /// <summary>
        /// Besides the base properties, this carries the snapshot's encrypted paranoid key over, so
        /// that the check below sees it.
        /// </summary>
        public override void PopulateSyncableItemPropertiesFromSnapshotItem(SnapshotItemPair snapshotItem)
        {
            base.PopulateSyncableItemPropertiesFromSnapshotItem(snapshotItem);
            PgpEncryptedParanoidKey = snapshotItem.PgpEncryptedParanoidKey;
        }

        public override bool CanSyncThisItemToDest()
        {
            // paranoid support starts
            if (base.CanSyncThisItemToDest())
            {
                // An item that has a vector but lacks its encrypted key is held back, even when
                // the base rules allow syncing it.
                if (ParanoidVector != null && PgpEncryptedParanoidKey == null)
                {
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
            // paranoid support ends
        }
        
    }
}
