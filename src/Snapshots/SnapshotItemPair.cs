/*
 * Records the last synced state of one matched entry: its name, content hash, PGP-encrypted key,
 * the modification time seen on each side, and child pairs when it is a folder. Pairs are built
 * either from two live items after a copy or by Json.NET when a saved snapshot is read, and form a
 * tree through Children. Each pair creates its own Left and Right SnapshotItem views pointing back
 * to it, so those views always reflect the pair's current fields. Matching is done on the cleaned
 * name, not the raw one.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using TwoWaySync.ChoPGP;

namespace TwoWaySync.Snapshots
{
    public class SnapshotItemPair : IFileNameMatchableItem
    {
        #region members & properties

        /// <summary>
        /// Null for a file pair; a list, possibly empty, for a folder pair.
        /// </summary>
        protected List<SnapshotItemPair> _children;
        protected SnapshotItem _left;
        protected SnapshotItem _right;
        protected DateTime _lastModifiedUtcLeft;
        protected DateTime _lastModifiedUtcRight;
        private string _fileName;
        private string _hash;
        private string _pgpEncryptedParanoidKey;

        protected string _safeFileName;

        [JsonProperty]
        public string FileName
        {
            get { return _fileName; }
            // Private so every name change also refreshes the cleaned name used by Match.
            private set
            {
                _fileName = value;

                // For example "notes.iv.<32 chars>.txt" yields "notes.txt", so a copy whose name
                // carries a different vector still matches.
                _safeFileName = StorageManagerUtils.CleanFileName(_fileName);
            }
        }

        [JsonProperty]
        public string Hash { get { return _hash; } }

        [JsonProperty]
        public string PgpEncryptedParanoidKey { get { return _pgpEncryptedParanoidKey; } }

        /// <summary>
        /// Not serialized because it is always rebuilt from FileName.
        /// </summary>
        [JsonIgnore]
        public string SafeFileName { get { return _safeFileName; } }

        [JsonProperty]
        public DateTime LastModifiedUtcLeft
        {
            get { return _lastModifiedUtcLeft; }
            set { _lastModifiedUtcLeft = value; }
        }

        [JsonProperty]
        public DateTime LastModifiedUtcRight
        {
            get { return _lastModifiedUtcRight; }
            set { _lastModifiedUtcRight = value; }
        }

        [JsonProperty]
        public List<SnapshotItemPair> Children
        {
            get { return _children; }
            set { _children = value; }
        }

        /// <summary>
        /// Turns a file pair into a folder pair by giving it an empty child list; an existing list
        /// is kept.
        /// </summary>
        public void Folderize()
        {
            if (_children == null)
            {
                _children = new List<SnapshotItemPair>();
            }
        }

        [JsonIgnore]
        public SnapshotItem Left { get { return _left; } }

        [JsonIgnore]
        public SnapshotItem Right { get { return _right; } }

        #endregion

        #region ctor's

        /// <summary>
        /// Used by Json.NET to rebuild a pair; parameters are bound to the serialized properties by
        /// name, and the side views are recreated since they are not stored.
        /// </summary>
        [JsonConstructor]
        public SnapshotItemPair(string fileName, string hash, string pgpEncryptedParanoidKey, DateTime lastModifiedUtcLeft, DateTime lastModifiedUtcRight, List<SnapshotItemPair> children)
        {
            this.FileName = fileName;
            this._hash = hash;
            this._pgpEncryptedParanoidKey = pgpEncryptedParanoidKey;
            this._lastModifiedUtcLeft = lastModifiedUtcLeft;
            this._lastModifiedUtcRight = lastModifiedUtcRight;
            this._left = new SnapshotItem(this, SyncSide.Left);
            this._right = new SnapshotItem(this, SyncSide.Right);
            this._children = children;
        }

        /// <summary>
        /// Name, hash and key come from the left item only; Children stays null, so a folder needs
        /// Folderize.
        /// </summary>
        public SnapshotItemPair(SyncableItem left, SyncableItem right)
        {
            this.FileName = left.FileName;
            this._hash = left.Hash;
            this._pgpEncryptedParanoidKey = left.PgpEncryptedParanoidKey;
            this._lastModifiedUtcLeft = left.LastModifiedUtc;
            this._lastModifiedUtcRight = right.LastModifiedUtc;
            this._left = new SnapshotItem(this, SyncSide.Left);
            this._right = new SnapshotItem(this, SyncSide.Right);
        }

        /// <summary>
        /// Maps a copy's source and destination onto sides: with Ltr the source is Left, with Rtl
        /// or Undefined the source becomes Right.
        /// </summary>
        public SnapshotItemPair(SyncableItem src, SyncableItem dest, SyncDirection direction) : this((direction == SyncDirection.Ltr ? src : dest), (direction == SyncDirection.Ltr ? dest : src)) { }

        /// <summary>
        /// Takes over the other pair's state but keeps this pair's own Left and Right views; the
        /// child list is shared by reference, not copied.
        /// </summary>
        public void CopyFrom(SnapshotItemPair pair)
        {
            this.FileName = pair.FileName;
            this._hash = pair._hash;
            this._pgpEncryptedParanoidKey = pair._pgpEncryptedParanoidKey;
            this._lastModifiedUtcLeft = pair._lastModifiedUtcLeft;
            this._lastModifiedUtcRight = pair._lastModifiedUtcRight;
            this._children = pair._children;
        }

        #endregion

        #region IFileNameMatchableItem implementation

        public bool Match(IFileNameMatchableItem item)
        {
            // Equality is ordinal and case-sensitive; a null item never matches.
            return item != null && SafeFileName == item.SafeFileName;
        }

        #endregion
    }
}
