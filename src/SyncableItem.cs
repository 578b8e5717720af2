using System;
using Newtonsoft.Json;

namespace TwoWaySync
{
    /// <summary>
    /// A generic file or folder in any storage service.
    /// </summary>
    public abstract class SyncableItem : IModifiableItem, IFileNameMatchableItem
    {
        /// <summary>
        /// Base for a file or folder in any storage service, compared by change time and cleaned
        /// file name to find newer copies.
        /// </summary>
        protected IStorageManager _manager;

        protected bool _isMissing;
        protected bool _isFile;
        protected bool _isFolder;
        protected DateTime _lastModifiedUtc;

        protected string _fullPath;
        protected string _rootPath;
        protected string _relativePath;
        private string _fileName;
        protected string _safeFileName;
        private string _hash;
        private string _paranoidVector;
        private bool _keepEncrypted;
        private string _guid;
        private string _pgpEncryptionMode;
        private string _pgpEncryptedParanoidKey;

        /// <summary>
        /// Gets or sets the root work folder.
        /// </summary>
        /// <value>The root work folder.</value>
        public string RootPath
        {
            get { return _rootPath; }
            set
            {
                _rootPath = value;
            }
        }

        /// <summary>
        /// Gets the relative path.
        /// </summary>
        /// <value>The relative path.</value>
        public string RelativePath
        {
            get
            {
                return _relativePath;
            }
            set { _relativePath = value; }
        }

        /// <summary>
        /// Gets the full path.
        /// </summary>
        /// <value>The full path.</value>
        public string FullPath
        {
            get
            {
                return _fullPath;
            }
            set { _fullPath = value; }
        }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
                // Setting the name always recomputes the cleaned name and the paranoid vector, so
                // both track the latest name; an assigned ParanoidVector is overwritten by a later
                // name change.
                _safeFileName = StorageManagerUtils.CleanFileName(_fileName);
                _paranoidVector = StorageManagerUtils.GetParanoidVector(_fileName);
            }
        }

        /// <summary>
        /// Gets the name of the safe file.
        /// </summary>
        /// <value>The name of the safe file.</value>
        public string SafeFileName
        {
            get
            {
                return _safeFileName;
            }
        }

        /// <summary>
        /// Gets the hash.
        /// </summary>
        /// <value>The hash.</value>
        public string Hash
        {
            get
            {
                // The hash is computed once from the full path and cached; changing FullPath
                // afterwards does not refresh it.
                if (_hash == null)
                {
                    _hash = StorageManagerUtils.LongHash(_fullPath);
                }
                return _hash;

            }
        }

        /// <summary>
        /// Gets or sets the paranoid vector.
        /// </summary>
        /// <value>
        /// The paranoid vector.
        /// </value>
        public string ParanoidVector
        {
            get { return _paranoidVector; }
            set { _paranoidVector = value; }
        }

        /// <summary>
        /// Gets or sets the keep encrypted.
        /// </summary>
        /// <value>
        /// The keep encrypted.
        /// </value>
        public bool KeepEncrypted
        {
            get { return _keepEncrypted; }
            set { _keepEncrypted = value; }
        }

        /// <summary>
        /// The guid of the file
        /// </summary>
        public string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        /// <summary>
        /// The pgp encryption mode
        /// </summary>
        public string PgpEncryptionMode
        {
            get { return _pgpEncryptionMode; }
            set { _pgpEncryptionMode = value; }
        }

        /// <summary>
        /// Gets or sets the encrypted paranoid key for the current file.
        /// </summary>
        /// <value>The key.</value>
        public string PgpEncryptedParanoidKey
        {
            get { return _pgpEncryptedParanoidKey; }
            set { _pgpEncryptedParanoidKey = value; }
        }

        public long Size { get; set; }

        public bool IsFolder
        {
            get { return _isFolder; }
        }

        public bool IsFile
        {
            get { return _isFile; }
        }

        /// <summary>
        /// Change time is written to JSON explicitly so it survives serialization for later
        /// newer-copy checks.
        /// </summary>
        [JsonProperty]
        public DateTime LastModifiedUtc
        {
            get { return _lastModifiedUtc; }
            set { _lastModifiedUtc = value; }
        }

        public bool IsMissing
        {
            get { return _isMissing; }
        }

        public void SetMissing()
        {
            // Marking an item missing is one-way; no member here clears the flag.
            _isMissing = true;
        }

        public bool IsNewerThan(IModifiableItem item)
        {
            // Strictly later only: equal times mean neither copy is newer.
            return LastModifiedUtc > item.LastModifiedUtc;
        }

        public bool Match(IFileNameMatchableItem item)
        {
            // Items match on the cleaned name, not the raw name, so names differing only in what
            // cleaning removes count as the same; a null item never matches.
            return ((item != null) && (SafeFileName == item.SafeFileName));
        }

        public IStorageManager StorageManager
        {
            get { return _manager; }
        }

        /// <summary>
        /// No-op by default; derived items copy what they need from the snapshot.
        /// </summary>
        public virtual void PopulateSyncableItemPropertiesFromSnapshotItem(Snapshots.SnapshotItemPair snapshotItem)
        {

        }

        public virtual bool CanSyncThisItemToDest()
        {
            // Every item may be synced unless a derived type says otherwise.
            return true;
        }
    }
}
