using System;
using System.Collections.Generic;
using System.Linq;
using TwoWaySync.Snapshots;

namespace TwoWaySync
{
	public class FolderSync
	{
		private Snapshots.ISnapshotManager _snapshotManager;
		private IStorageManager _rightManager;
		private IStorageManager _leftManager;

		private SyncableItem _leftFolder;
		private SyncableItem _rightFolder;
		private SnapshotItemPair _rootSnapshotItem;

		private bool _aborted;
		private ItemSyncActionResultList _actionResultList;
		private ItemSyncResultList _resultList;
		private bool _canContinue;

		private InstantFileSnapshot _veryInstantSnapshot;
		private DateTime _veryInstantSnapshotLastSavedUtc;

		public FolderSync(
			ISnapshotManager snapshotManager,
			IStorageManager leftManager,
			IStorageManager rightManager,
			IndentLogger logger
		)
		{
			this._snapshotManager = snapshotManager;
			this._leftManager = leftManager;
			this._rightManager = rightManager;
			this._actionResultList = new ItemSyncActionResultList();
			this._resultList = new ItemSyncResultList();
			this.Logger = logger;
		}

		/// <summary>
		/// Prepare left and right folders before syncing
		/// </summary>
		public void PreSync()
		{
			this._leftFolder = this._leftManager.GetRootFolder();
			this._rightFolder = this._rightManager.GetRootFolder();
			this._canContinue = true;
		}


		private string GetHash()
		{
			return this._leftManager.GetHash() + this._rightManager.GetHash();
		}

		/// <summary>
		/// PreSync() must be called before this one
		/// </summary>
		/// <param name="forceReset">If specified, does not read the existing snapshot, just writes a new one based off the current data</param>
		public void ReadSnapshot(bool forceReset)
		{
			if (this._leftFolder == null || this._rightFolder == null)
			{
				throw new InvalidOperationException();
			}

			if (forceReset)
			{
				// Writing a null snapshot discards the stored state. The hash check below then
				// fails and every item is treated as new.
				this._snapshotManager.WriteStorageSnapshot(null);
			}

			this._rootSnapshotItem = new SnapshotItemPair(this._leftFolder, this._rightFolder);

			StorageSnapshot snapshot = this._snapshotManager.ReadStorageSnapshot();

			// The stored snapshot is used only when it was made with the same pair of storage
			// configurations; a mismatched one would produce wrong deletions.
			string hash = this._leftManager.GetHash() + this._rightManager.GetHash();

			if (hash == snapshot.Hash)
			{
				// Only load the snapshot if its top hash is the same as the current account configurartion. This way we won't load an outdated snapshot.
				this._rootSnapshotItem.Children = snapshot.Items;
			}
			else
			{
				this._rootSnapshotItem.Children = new List<SnapshotItemPair>();
			}

			// Read what entries we have in instant snapshot dictionary. It's only gonna be values if there's been a crash last time, which means we just got here from an unexpected program abort which happens when the process crashes.
			this._snapshotManager.ReadInstantSnapshotDict();
		}

		/// <summary>
		/// Always writes a new shapshot based off the current snapshot items and clears the instant snapshot dict
		/// </summary>
		public void WriteSnapshot()
		{
			if (this._rootSnapshotItem == null)
			{
				throw new InvalidOperationException();
			}

			// The instant entries are cleared only after the new snapshot is written. Clearing
			// them first would lose crash information if the write failed.
			this._snapshotManager.WriteStorageSnapshot(new StorageSnapshot(this.GetHash(), this._rootSnapshotItem.Children));

			// After we have a successfull root snapshot, we clear the veriInstantSnapshotDict.
			this._snapshotManager.ClearInstantSnapshotDict();
		}

		public void SyncRootFolder()
		{
			if (this._leftFolder == null || this._rightFolder == null || this._rootSnapshotItem == null)
			{
				throw new InvalidOperationException();
			}

			this.SyncFolder(this._leftFolder, this._rightFolder, this._rootSnapshotItem);

			// Check error. If bery very first get failed, we have to abort the process.
			if (this._actionResultList.ContainsOnlyErrors())
			{
				this._canContinue = false;
			}
		}

		/// <summary>
		/// Should be called after root snapshot has been created
		/// </summary>
		public void PostSync()
		{
			// Resetting these fields means ReadSnapshot and SyncRootFolder throw until PreSync is
			// called again.
			this._leftFolder = null;
			this._rightFolder = null;
			this._rootSnapshotItem = null;
		}

		public SnapshotItemPair SyncFolder(SyncableItem srcFolder, SyncableItem destFolder, SyncDirection direction, SnapshotItemPair folderSnapshotItem)
		{
			// This maps src/dest back to left/right: with Rtl, src is the right folder and dest is
			// the left folder.
			return this.SyncFolder(direction == SyncDirection.Ltr ? srcFolder : destFolder, direction == SyncDirection.Ltr ? destFolder : srcFolder, folderSnapshotItem);
		}

		/// <summary>
		///   Syncs the contents of a left and a right folder against the folder's snapshot item and returns the resulting snapshot item.
		///
		/// Algorithm:
		///     1. Get the contents of both folders. If that fails, report the error and return folderSnapshotItem unchanged.
		///     2. Loop through the snapshot items and match each with left and right items. Items missing on both sides are dead and removed from the snapshot.
		///     3. Loop through the remaining left items and match them with right items.
		///     4. Mark remaining right items as having no corresponding left items.
		///     5. Set the direction of each match and sync it; folders recurse into SyncFolder.
		/// </summary>
		/// <param name="leftFolder"></param>
		/// <param name="rightFolder"></param>
		/// <param name="folderSnapshotItem"></param>
		/// <returns></returns>
		public SnapshotItemPair SyncFolder(SyncableItem leftFolder, SyncableItem rightFolder, SnapshotItemPair folderSnapshotItem)
		{
			this.Logger.Info(String.Format("SyncFolder of [{0}] folder", leftFolder.FileName));
			if (folderSnapshotItem == null)
			{
				this.Logger.Info("folderSnapshotItem not available");
			}
			else
			{
				this.Logger.Info(String.Format("folderSnapshotItem has {0} items", folderSnapshotItem.Children.Count));
			}

			// Get snapshot items
			List<SnapshotItemPair> snapshotItems = folderSnapshotItem == null ? new List<SnapshotItemPair>() : folderSnapshotItem.Children;

			// Get left items
			List<SyncableItem> leftItems = null;
			// Get right items
			List<SyncableItem> rightItems = null;
			try
			{
				leftItems = this._leftManager.GetContents(leftFolder);
				rightItems = this._rightManager.GetContents(rightFolder);
				this.ActionResultList.Add(new ItemSyncActionResult(leftFolder, rightFolder, SyncDirection.Undefined, SyncActionKind.GetFoldersData, null));
			}
			catch (StorageException getFolderException)
			{
				// If leftItems is still null, the left read is the one that failed; otherwise the
				// left read succeeded and the right read failed.
				this.Logger.Info(String.Format("Can't get contents for syncing [{0}] folder because of {1}", leftItems == null ? leftFolder.FileName : rightFolder.FileName, getFolderException.Message));
				if (!String.IsNullOrEmpty(getFolderException.ExtraDetails))
				{
					this.Logger.Info("Extra details:\r\n" + getFolderException.ExtraDetails);
				}
				this.ActionResultList.Add(new ItemSyncActionResult(leftFolder, rightFolder, SyncDirection.Undefined, SyncActionKind.GetFoldersData, getFolderException));
				// currently, if something happens during reading the folder, the assumption is that it's fatal and we have to stop.
				if (this.ErrorOccurred != null)
				{
					// A content-read failure always ends this folder. ErrorOccurred only decides
					// whether the rest of the sync continues; with no handler set, _canContinue
					// keeps its value.
					this._canContinue = this.ErrorOccurred(this.ActionResultList, this.State);
					this.Logger.Info(String.Format("ErrorOccurred returned {0}", _canContinue.ToString()));
				}
				this.Logger.Info("SyncFolder exit with errors and no changes");
				return folderSnapshotItem;
			}

			// This check catches cancellation requested from another thread while the contents
			// were being read.
			if (!this._canContinue) // Too early
			{
				this.Logger.Info("SyncFolder was cancelled during getting contents, no changes recorded. Folder: [" + leftFolder.FileName + "]");
				return folderSnapshotItem;
			}

			// Create lists for building the resulting snapshot
			List<SnapshotItemPair> resultingSnapshotItems = new List<SnapshotItemPair>();

			//////////////////////////////
			// Loop into snapshotItems to match items get left and right matching items from actual folders
			//////////////////////////////
			List<TripleMatch> matches = new List<TripleMatch>();
			List<TripleMatch> deletingMatches = new List<TripleMatch>();
			bool changesFound = false;

			this.Logger.Info("Matching snapshot items with actual items");
			foreach (SnapshotItemPair snapshotItem in snapshotItems)
			{
				this.Logger.Info("snapshotItem [" + snapshotItem.FileName + "]");
				// We'll use two loops because we want to make sure we remove items we have only match. The match must be made exact with the other item.
				TripleMatch match = new TripleMatch();

				match.Left = leftItems.FirstOrDefault(item => item.Match(snapshotItem));
				if (match.Left == null)
				{
					match.Left = this._leftManager.GetMissingItem(leftFolder, snapshotItem.FileName);
				}
				else
				{
					match.Left.PopulateSyncableItemPropertiesFromSnapshotItem(snapshotItem);
				}

				match.Right = rightItems.FirstOrDefault(item => item.Match(snapshotItem));
				if (match.Right == null)
				{
					match.Right = this._rightManager.GetMissingItem(rightFolder, snapshotItem.FileName);
				}
				else
				{
					match.Right.PopulateSyncableItemPropertiesFromSnapshotItem(snapshotItem);
				}

				// Exactly one side existing means an item from the previous snapshot was removed
				// on one side. These matches go to MatchListDeleting as a single batch before any
				// change is made.
				if (match.Left.IsMissing ^ match.Right.IsMissing) // xor => exactly one exists
				{
					// Grab the items for deleting now
					this.Logger.Info("Either left or right exists for snapshotItem so this item will be deleted");
					deletingMatches.Add(match);
				}

				// If both sides are missing, the item is gone everywhere. It is collected here
				// only so RemoveAll can drop it from the snapshot; it is not returned as a result.
				if (!match.Left.IsMissing || !match.Right.IsMissing)
				{
					if (!match.Left.IsMissing)
					{
						this.Logger.Info("snapshotItem left not missing");
						// Matched items are removed from the working lists so that the
						// left-versus-right pass and the right-only pass never pair them again.
						leftItems.Remove(match.Left);
					}
					if (!match.Right.IsMissing)
					{
						this.Logger.Info("snapshotItem right not missing");
						rightItems.Remove(match.Right);
					}

					match.PreviousState = snapshotItem;

					matches.Add(match);
				}
				else
				{
					// Add to the list of dead items so we remove it later from the list
					this.Logger.Info("snapshotItem is dead");
					resultingSnapshotItems.Add(snapshotItem);
					
					// A dead snapshotItem means there's an actual change!
					changesFound = true;
				}
			}

			// Remove dead items from snapshotItems.
			snapshotItems.RemoveAll(resultingSnapshotItems.Contains);


			//////////////////////////////
			// Check if matches to be deleted should be deleted as a whole list
			//////////////////////////////
			bool okToContinueDeletingMatches = true;
			if (this.MatchListDeleting != null && deletingMatches.Count > 0)
			{
				okToContinueDeletingMatches = this.MatchListDeleting(deletingMatches, leftFolder, rightFolder, folderSnapshotItem, this.State);
			}

			// If MatchListDeleting vetoes, no matching, direction setting or syncing happens for
			// this folder. Only the dead-item pruning above takes effect.
			if (okToContinueDeletingMatches)
			{
				// Handle the matches that don't exist in shapshot
				this.Logger.Info("Matching left items with right items");

				foreach (SyncableItem leftItem in leftItems)
				{
					this.Logger.Info("leftItem [" + leftItem.FileName + "]");
					TripleMatch match = new TripleMatch();
					match.Left = leftItem;
					// Push item
					// Try to find a match
					// It's not necessary that the right item exists. It could be that it doesn't exist
					match.Right = rightItems.FirstOrDefault(item => item.Match(leftItem))
					              ??
					              this._rightManager.GetMissingItem(rightFolder, leftItem.FileName);

					if (!match.Right.IsMissing)
					{
						this.Logger.Info("leftItem right not missing");
						rightItems.Remove(match.Right);
					}
					matches.Add(match);
				}

				this.Logger.Info("Marking remaining right items as having no corresponding left items");

				foreach (SyncableItem rightItem in rightItems)
				{
					this.Logger.Info("rightItem [" + rightItem.FileName + "]");
					TripleMatch match = new TripleMatch();
					match.Left = this._leftManager.GetMissingItem(leftFolder, rightItem.FileName);
					match.Right = rightItem;
					matches.Add(match);
				}

				//////////////////////////////
				// Set the direction of sync: left to right or vice versa, or conflict
				//////////////////////////////
				foreach (TripleMatch match in matches)
				{
					this.SetSingleMatchDirection(match);
				}

				// PreprocessMatches is invoked without a null check, so it must be assigned before
				// syncing.
				if (!this.PreprocessMatches(matches, leftFolder, rightFolder, folderSnapshotItem, this.State))
				{
					this._canContinue = false;
				}

				if (!this._canContinue) // Too early
				{
					this.Logger.Info("SyncFolder was cancelled during preprocessing matches, no changes recorded. Folder: [" + leftFolder.FileName + "]");
					return folderSnapshotItem;
				}

				//////////////////////////////
				// Sync the bastards
				//////////////////////////////

				this.Logger.Info("Iterating through matches");
				foreach (TripleMatch match in matches)
				{
					this.Logger.Info("match [" + match.Left.FileName + "]");

					// A null Src means no direction was chosen. The item is still passed to
					// SyncSingleItem so that folder pairs recurse and are reported as in sync.
					if (match.Src == null || match.Src.CanSyncThisItemToDest())
					{
						SnapshotItemPair resultingItem = this.SyncSingleItem(match.Left, match.Right, match.PreviousState, match.Src, match.Dest, match.Direction);

						// Add the item to the new snapshot if it's not the same as before (means that suff has changed)
						// If it's same as before, we don't need to save anything since the now snapshot item will have the same link in the tree
						if (resultingItem != match.PreviousState)
						{
							changesFound = true;

							// Null from SyncSingleItem means the item was deleted on the
							// destination side.
							if (resultingItem == null)
							{
								// If resultingItem is null, means we need to delete something
								snapshotItems.Remove(match.PreviousState);
								this.Logger.Info("match item was deleted");
							}
							else if (match.PreviousState != null)
							{
								// Status is update, copy the new state into the existing snapshot item.
								match.PreviousState.CopyFrom(resultingItem);
								this.Logger.Info("match item was updated");
							}
							else
							{
								// Status is create so we we need to save it
								snapshotItems.Add(resultingItem);
								this.Logger.Info("match item was added");
							}
						}
					}
					else
					{
						this.Logger.Info(String.Format("A file cannot be synced and will be skipped. File: [{0}]. Typical reason is that we don't have this file's PGP-encrypted AES key.", match.Src.FileName));
					}

					//////////////////////////////
					// Check if we can continue???
					//////////////////////////////
					if (!this._canContinue)
					{
						this.Logger.Info("Iterating through matches cannot continue");
						break;
					}
				}
			}

			// After an abort the folder's snapshot is returned untouched, so partially applied
			// work is not recorded.
			if (this._aborted)
			{
				this.Logger.Info("SyncFolder was aborted, no changes recorded. Folder: [" + leftFolder.FileName + "]");
				return folderSnapshotItem;
			}

			// The folders are refreshed only when something changed, so their stored modification
			// times reflect the writes just made. If nothing changed, the same node is returned
			// and the parent sees no change.
			if (changesFound)
			{
				this.Logger.Info("SyncFolder has changes, refresh folder items");
				// Update contents so that their last modified date is up to date
				try
				{
					this._leftManager.RefreshItemInfo(leftFolder);
					this._rightManager.RefreshItemInfo(rightFolder);
					this.ActionResultList.Add(new ItemSyncActionResult(leftFolder, rightFolder, SyncDirection.Undefined, SyncActionKind.RefreshFoldersData, null));
				}
				catch (StorageException getFolderException)
				{
					this.Logger.Info(String.Format("Can't refresh contents for syncing [{0}] folder because of {1}", leftFolder.FileName, getFolderException.Message));
					if (!String.IsNullOrEmpty(getFolderException.ExtraDetails))
					{
						this.Logger.Info("Extra details:\r\n" + getFolderException.ExtraDetails);
					}
					this.ActionResultList.Add(new ItemSyncActionResult(leftFolder, rightFolder, SyncDirection.Undefined, SyncActionKind.RefreshFoldersData, getFolderException));
					// currently, if something happens during reading the folder, the assumption is that it's fatal and we have to stop.
					if (this.ErrorOccurred != null)
					{
						this._canContinue = this.ErrorOccurred(this.ActionResultList, this.State);
						this.Logger.Info(String.Format("ErrorOccurred returned {0}", _canContinue.ToString()));
					}
					this.Logger.Info("SyncFolder exit with errors and some changes");
					return folderSnapshotItem;
				}

				SnapshotItemPair snapshotPair = new SnapshotItemPair(leftFolder, rightFolder);
				snapshotPair.Children = snapshotItems;
				this.Logger.Info(String.Format("SyncFolder done with some changes. Folder: [{0}]", leftFolder.FileName));
				return snapshotPair;

			}

			// If no changes were found => nothing changed so we don't need to do anything => we can return the same snapshot pair
			this.Logger.Info(String.Format("SyncFolder done with no changes. Folder: [{0}]", leftFolder.FileName));
			return folderSnapshotItem;
		}

private void MakeItemLastModifiedUtcOlder(SyncableItem item)
{
	// Shifts the time back by exactly one minute; 12:00:30 becomes 11:59:30.
	item.LastModifiedUtc = item.LastModifiedUtc.Subtract(new TimeSpan(0, 1, 0));
}

		/// <summary>
		/// Set match direction and src+dest properties for a single match based on filtering the match.Left and match.Right and their states.
		/// </summary>
		/// <param name="match"></param>
		public void SetSingleMatchDirection(TripleMatch match)
		{
			SyncDirection direction = SyncDirection.Undefined;
			SyncableItem srcItem = null;
			SyncableItem destItem = null;

			var left = match.Left;
			var right = match.Right;
			var smart = match.PreviousState;

			//////////////////////////////
			// If both left and right item exist
			//////////////////////////////
			if (!left.IsMissing && !right.IsMissing)
			{
				this.Logger.Info("Both items exist");

				// If they are not equal, first check which one is changed
				bool isLeftChanged = false;
				bool isRightChanged = false;
				// Means there wasn't an snapshot and we try to createit. 
				if (smart == null)
				{
					isLeftChanged = true;
					isRightChanged = true;
				}
				else
				{
					if (left.IsNewerThan(smart.Left))
					{
						this.Logger.Info("Left altered");
						isLeftChanged = true;
					}
					if (right.IsNewerThan(smart.Right))
					{
						this.Logger.Info("Right altered");
						isRightChanged = true;
					}

					// When the timestamps show no change on either side, MustTreatItemAsUpdated
					// decides. It is invoked without a null check, and returning any other item
					// leaves both sides unchanged.
					if (!isLeftChanged && !isRightChanged)
					{
						// Call the event so user can decide which one we want to update.
						SyncableItem selectedItem = this.MustTreatItemAsUpdated(left, right, smart, this.State);
						if (selectedItem == left)
						{
							isLeftChanged = true;
						}
						else if (selectedItem == right)
						{
							isRightChanged = true;
						}
					}
				}

				// Two folders never get a direction; their contents are reconciled by recursion
				// instead.
				if (!left.IsFolder || !right.IsFolder)
				{
					this.Logger.Info("At least one of the items is not a folder");
					// Set the directions, except in the case when they are both folders - they always match and don't contain a file
					// If both are altered, the newer one updates the other one
					if (
						(isLeftChanged && isRightChanged && left.IsNewerThan(right))
						||
						(isLeftChanged && !isRightChanged)
						)
					{
						direction = SyncDirection.Ltr;
						srcItem = left;
						destItem = right;
						this.Logger.Info("Direction is LTR");
					}
					else if (
						(isLeftChanged && isRightChanged && right.IsNewerThan(left))
						||
						(isRightChanged && !isLeftChanged)
						)
					{
						direction = SyncDirection.Rtl;
						srcItem = right;
						destItem = left;
						this.Logger.Info("Direction is RTL");
					}

					// Check some special cases
					// SPECIAL CASE: avoid syncing instant snapshots (files that were being copied) when we detect that an already synced file(pair) suddenly gets changed because a recently updated dest itemwas replaced by an earlier a partially copied version of src. 
					//		LTR/RTL - of the current process => If(inverse toSyncDirection) && there is an entry in the snapshot && the entry.srcitem.fullpath == direction.destitem.fullpath =>  (source is an instant snapshot)
					// NOTE!!! => If we chose dest as source, this process would overwrite the src eith a partial dest for sure
					if (left.IsFile && right.IsFile) // one of them could be still folder
					{
						// The entry is keyed by left.Hash because copies in both directions write
						// their instant snapshot under left.Hash.
						InstantFileSnapshot instantSnapshot = this._snapshotManager.GetInstantSnapshotEntry(left.Hash);
						// Reversal needs an instant snapshot entry for this pair whose recorded
						// source path is the current destination, and a current source smaller
						// than the recorded source size. Together these mean the current source is
						// a partial copy written by an interrupted earlier run in the other
						// direction.
						if (instantSnapshot != null && srcItem != null && destItem != null && instantSnapshot.SrcFullPath == destItem.FullPath && srcItem.Size < instantSnapshot.SrcSize) // i.e. source is smaller than what instant snapshot tells ue saved chunks amount is
						{
							// If the src was last modified before 5 minutes after the instant snapshot was last updated, it is a partially written copy.
							if (srcItem.LastModifiedUtc < instantSnapshot.LastNowUtc.AddMinutes(5))
							{
								// Rever the direction to the oppoaite one so we can sync an actual file and not an instant snapshot in process
								this.Logger.Info("Reverse direction because we detected that src item is an partially written copy of dest");
								if (direction == SyncDirection.Ltr)
								{
									direction = SyncDirection.Rtl;
									srcItem = right;
									destItem = left;
									this.Logger.Info("Direction is RTL");
								}
								else if (direction == SyncDirection.Rtl)
								{
									direction = SyncDirection.Ltr;
									srcItem = left;
									destItem = right;
									this.Logger.Info("Direction is LTR");
								}
							}
						}

					}
				}
			}
			else if (right.IsMissing)
			{
				this.Logger.Info("Right is missing");
				// right doesn't exist 
				// -> If left doesn't exist in the smart, or if left is newer than the smart item - update right with left, otherwise delete left
				if (smart == null || left.IsNewerThan(smart.Left))
				{
					srcItem = left;
					destItem = right;
					direction = SyncDirection.Ltr;
					this.Logger.Info("Direction is LTR");
				}
				else
				{
					// we don't have to check for a conflict because we already know that one of the items doesn't exist. 
					// so this will either sync left to right (if snapshot doesn't exist or if left is changesfor sure) or delete left
					srcItem = right;
					destItem = left;
					direction = SyncDirection.Rtl;
					this.Logger.Info("Direction is RTL");
				}
			}
			else if (left.IsMissing)
			{
				this.Logger.Info("Left is missing");
				// left doesn't exist 
				// -> If right doesn't exist in the smart, or if right is newer than in the smart - update left with right, otherwise delete right 
				if (smart == null || right.IsNewerThan(smart.Right))
				{
					srcItem = right;
					destItem = left;
					direction = SyncDirection.Rtl;
					this.Logger.Info("Direction is RTL");
				}
				else
				{
					// we don't have to check for a conflict because we already know that one of the items doesn't exist. 
					// so this will either sync right to left (if snapshot doesn't exist or if right is changesfor sure) or delete right
					srcItem = left;
					destItem = right;
					direction = SyncDirection.Ltr;
					this.Logger.Info("Direction is LTR");
				}
			}

			match.Src = srcItem;
			match.Dest = destItem;
			match.Direction = direction;
		}

		/// <summary>
		/// Sync a file or a folder.
		/// </summary>
		/// <param name="left"></param>
		/// <param name="right"></param>
		/// <param name="snapshotItem"></param>
		/// <param name="src">Can be left or right as long as it's not null</param>
		/// <param name="dest">Can be left or right as long as it's not null</param>
		/// <param name="direction"></param>
		/// <returns>The resulting snapshot item, the same snapshotItem if nothing has changed, or null if the item was deleted.</returns>
		public SnapshotItemPair SyncSingleItem(SyncableItem left, SyncableItem right, SnapshotItemPair snapshotItem, SyncableItem src, SyncableItem dest, SyncDirection direction)
		{
			this.Logger.Info("SyncSingleItem");
			this.Logger.Info(String.Format("left.FileName:  [{0}], left.IsMissing:  {1}, left.IsFile:  {2}, left.LastModifiedUtc:  {3}", left.FileName, left.IsMissing.ToString(), left.IsFile.ToString(), left.LastModifiedUtc.ToString()));
			this.Logger.Info(String.Format("right.FileName: [{0}], right.IsMissing: {1}, right.IsFile: {2}, right.LastModifiedUtc: {3}", right.FileName, right.IsMissing.ToString(), right.IsFile.ToString(), right.LastModifiedUtc.ToString()));
			if (snapshotItem == null)
			{
				this.Logger.Info("snapshotItem not available");
			}
			else
			{
				this.Logger.Info(String.Format("snapshotItem.FileName: [{0}], snapshotItem.LastModifiedUtcLeft: {1}, snapshotItem.LastModifiedUtcRight: {2}", snapshotItem.FileName, snapshotItem.LastModifiedUtcLeft.ToString(), snapshotItem.LastModifiedUtcRight.ToString()));
			}

			SnapshotItemPair returnShot = snapshotItem;

			//////////////////////////////
			// If both items are folders, sync their contents
			//////////////////////////////
			if (left.IsFolder && right.IsFolder)
			{
				this.Logger.Info("Both items are folders");
				this.Logger.IndentUp();
				returnShot = this.SyncFolder(left, right, snapshotItem);
				this.Logger.IndentDown();
			}

			//////////////////////////////
			// If src or dest is null, just return the old snapshot
			//////////////////////////////
			if (src == null || dest == null)
			{
				if (this._canContinue)
				{
					// Add the items to (success) result list
					this.ResultList.Add(new ItemSyncResult(left, right, direction));
					if (this.ItemSynced != null)
					{
						this._canContinue = this.ItemSynced(this.ResultList, this.State);
					}
				}

				this.Logger.Info("SyncSingleItem done with no changes: " + (_canContinue ? "items have already been in sync" : "stopped due to errors or user abort requested"));
				return returnShot;
			}

			//////////////////////////////
			// Src is missing, dest is to be deleted
			//////////////////////////////
			else if (src.IsMissing)
			{
				this.Logger.Info("Src is missing, will delete dest");
				bool deleted = true;
				try
				{
					dest.StorageManager.Delete(dest);
					ItemSyncActionResult actionResult = new ItemSyncActionResult(left, right, direction, SyncActionKind.FinalUpdate, null);
					this.ActionResultList.Add(actionResult);
					this.ResultList.Add(new ItemSyncResult(actionResult));
					if (this.ItemSynced != null)
					{
						this._canContinue = this.ItemSynced(this.ResultList, this.State);
					}
				}
				catch (StorageException deleteException)
				{
					this.Logger.Info(String.Format("Failed to delete [{0}]. Reason: {1}", dest.FullPath, deleteException.Message));
					if (!String.IsNullOrEmpty(deleteException.ExtraDetails))
					{
						this.Logger.Info("Extra details:\r\n" + deleteException.ExtraDetails);
					}
					ItemSyncActionResult actionResult = new ItemSyncActionResult(left, right, direction, SyncActionKind.FinalUpdate, deleteException);
					this.ActionResultList.Add(actionResult);
					this.ResultList.Add(new ItemSyncResult(actionResult));
					if (this.ErrorOccurred != null)
					{
						this._canContinue = this.ErrorOccurred(this.ActionResultList, this.State);
						this.Logger.Info(String.Format("ErrorOccurred returned {0}", _canContinue.ToString()));
					}
					// Add the items to (success) result list
					if (this.ItemSynced != null && this._canContinue)
					{
						this._canContinue = this.ItemSynced(this.ResultList, this.State);
					}
					deleted = false;
				}

				if (deleted)
				{
					returnShot = null;
				}
				else
				{
					// On a failed delete the pair stays in the snapshot, with the missing source,
					// so the item is reconsidered next run.
					returnShot = new SnapshotItemPair(src, dest, direction);
				}
			}

			//////////////////////////////
			// Src is file, copy src to dest but first delete dest is it's a folder. Can overwrite dest files so it's ok.
			//////////////////////////////
			else if (src.IsFile)
			{
				this.Logger.Info("Src is file");
				bool okToUpdate = true;
				// A folder sitting where a file should be copied is deleted first. If that delete
				// fails, the copy is skipped.
				if (!dest.IsMissing && dest.IsFolder)
				{
					this.Logger.Info("Delete dest");
					try
					{
						dest.StorageManager.Delete(dest);
						this.ActionResultList.Add(new ItemSyncActionResult(left, right, direction, SyncActionKind.IntermediateUpdate, null));
					}
					catch (StorageException deleteException)
					{
						this.Logger.Info(String.Format("Failed to delete [{0}]. Reason: {1}", dest.FullPath, deleteException.Message));
						if (!String.IsNullOrEmpty(deleteException.ExtraDetails))
						{
							this.Logger.Info("Extra details:\r\n" + deleteException.ExtraDetails);
						}
						ItemSyncActionResult actionResult = new ItemSyncActionResult(left, right, direction, SyncActionKind.IntermediateUpdate, deleteException);
						this.ActionResultList.Add(actionResult);
						this.ResultList.Add(new ItemSyncResult(actionResult));
						if (this.ErrorOccurred != null)
						{
							this._canContinue = this.ErrorOccurred(this.ActionResultList, this.State);
							this.Logger.Info(String.Format("ErrorOccurred returned {0}", _canContinue.ToString()));
						}
						// Add the items to (success) result list
						if (this.ItemSynced != null && this._canContinue)
						{
							this._canContinue = this.ItemSynced(this.ResultList, this.State);
						}
						okToUpdate = false;
					}
				}

				DateTime? destLastModifiedUtc = null;
				if (okToUpdate)
				{
					this.Logger.Info("Copy src to dest");
					try
					{
						// Save an instant snapshot so that if we reconnect to account, and find out that the dest file was modified since last snapshot, we can detect a partially written copy

						// -----------------
						// Save instant veriInstantSnapshot
						// Even if snapshot manager implementation doesn't require the hash, we want to hash it because next time we'' need it to identify entry. This is prefered to recalculating all the keys
						this._veryInstantSnapshotLastSavedUtc = StorageManagerUtils.TruncateToSeconds(DateTime.Now.ToUniversalTime());
						this._veryInstantSnapshot = new InstantFileSnapshot(src.FullPath, src.Size, dest.FullPath, direction, this._veryInstantSnapshotLastSavedUtc);
						bool instantSnapshotSaved = false;
						try
						{
							// If we can't save, we have to skip this file since we won't be able to detect wrong conflicts
							this._snapshotManager.WriteInstantSnapshotEntry(left.Hash, this._veryInstantSnapshot);
							instantSnapshotSaved = true;
						}
						finally
						{
							if (!instantSnapshotSaved)
							{
								// Cleanup in case we have to abort
								this._veryInstantSnapshot = null;
							}
						}
						// -----------------
						try
						{
							dest = dest.StorageManager.SaveFromFile(src, dest, left.Hash, new DataChunkWrittenDelegate(this.OnDataChunkWritten), this.State);
							// Writing null clears the entry only after a successful save. A copy
							// that throws leaves its entry in place so the next run can detect the
							// partial file.
							this._snapshotManager.WriteInstantSnapshotEntry(left.Hash, null);
						}
						finally
						{
							// Clearing the field stops OnDataChunkWritten from persisting progress
							// for a copy that has already finished or failed.
							this._veryInstantSnapshot = null;
						}

						// Add the items to (success) result list
						ItemSyncActionResult actionResult = new ItemSyncActionResult(left, right, direction, SyncActionKind.FinalUpdate, null);
						this.ActionResultList.Add(actionResult);
						this.ResultList.Add(new ItemSyncResult(actionResult));
						if (this.ItemSynced != null)
						{
							this._canContinue = this.ItemSynced(this.ResultList, this.State);
						}
					}
					catch (StorageException createException)
					{
						this.Logger.Info(String.Format("Failed to save [{0}] to [{1}]. Reason: {2}", src.FullPath, dest.FullPath, createException.Message));
						if (!String.IsNullOrEmpty(createException.ExtraDetails))
						{
							this.Logger.Info("Extra details:\r\n" + createException.ExtraDetails);
						}
						ItemSyncActionResult actionResult = new ItemSyncActionResult(left, right, direction, SyncActionKind.FinalUpdate, createException);
						this.ActionResultList.Add(actionResult);
						this.ResultList.Add(new ItemSyncResult(actionResult));
						if (this.ErrorOccurred != null)
						{
							this._canContinue = this.ErrorOccurred(this.ActionResultList, this.State);
							this.Logger.Info(String.Format("ErrorOccurred returned {0}", _canContinue.ToString()));
						}
						// Add the items to (success) result list
						if (this.ItemSynced != null && this._canContinue)
						{
							this._canContinue = this.ItemSynced(this.ResultList, this.State);
						}
						if (createException.LastModified != null)
						{
							destLastModifiedUtc = createException.LastModified;
						}
						okToUpdate = false;
					}
					// Exceptions that are NOT storage exceptions, like Snapshot
					catch (SnapshotException snapshotException)
					{
						this.Logger.Info(String.Format("Failed to update instant snapshot when saving [{0}] to [{1}]. Reason: {2}", src.FullPath, dest.FullPath, snapshotException.Message));

						ItemSyncActionResult actionResult = new ItemSyncActionResult(left, right, direction, SyncActionKind.FinalUpdate, snapshotException);
						this.ActionResultList.Add(actionResult);
						this.ResultList.Add(new ItemSyncResult(actionResult));

						// We can;t continue
						this._canContinue = false;

						// Invoke
						if (this.ErrorOccurred != null)
						{
							this.ErrorOccurred(this.ActionResultList, this.State);
						}
						destLastModifiedUtc = null;
						okToUpdate = false;
					}
				}

				// Get old lastModifiedUtc to the src if there was an failure - gets the old last modified item since the change failed
				if (!okToUpdate)
				{
					// Get old lastModifiedUtc to the file we used to create the new shapshot
					if (snapshotItem == null)
					{
						this.MakeItemLastModifiedUtcOlder(src);
					}
					else
					{
						// Restoring the previous snapshot time means the recorded state does not
						// claim the failed change was synced, so the next run sees it as changed
						// again.
						src.LastModifiedUtc = direction == SyncDirection.Ltr ? snapshotItem.LastModifiedUtcLeft : snapshotItem.LastModifiedUtcRight;
					}

					// When the storage exception reports the destination's actual modification
					// time, it is recorded so that a partly written destination is compared
					// against its real time next run.
					if (destLastModifiedUtc != null)
					{
						dest.LastModifiedUtc = destLastModifiedUtc.Value;
					}
				}

				// Create an item that will be inclided to the new snapshot
				returnShot = new SnapshotItemPair(src, dest, direction);
			}

			//////////////////////////////
			// Src is folder and dest is not (should be just a file), delete the file first
			//////////////////////////////
			else if(src.IsFolder && !dest.IsFolder)
			{
				this.Logger.Info("Src is folder, dest is not");
				bool okToUpdateFolder = true;
				// A file sitting where a folder should be created is deleted first. If that fails,
				// the folder is not created.
				if (!dest.IsMissing && dest.IsFile)
				{
					this.Logger.Info("Delete dest");
					try
					{
						dest.StorageManager.Delete(dest);
						this.ActionResultList.Add(new ItemSyncActionResult(left, right, direction, SyncActionKind.IntermediateUpdate, null));
					}
					catch (StorageException deleteException)
					{
						this.Logger.Info(String.Format("Failed to delete [{0}]. Reason: {1}", dest.FullPath, deleteException.Message));
						if (!String.IsNullOrEmpty(deleteException.ExtraDetails))
						{
							this.Logger.Info("Extra details:\r\n" + deleteException.ExtraDetails);
						}
						ItemSyncActionResult actionResult = new ItemSyncActionResult(left, right, direction, SyncActionKind.IntermediateUpdate, deleteException);
						this.ActionResultList.Add(actionResult);
						this.ResultList.Add(new ItemSyncResult(actionResult));
						if (this.ErrorOccurred != null)
						{
							this._canContinue = this.ErrorOccurred(this.ActionResultList, this.State);
							this.Logger.Info(String.Format("ErrorOccurred returned {0}", _canContinue.ToString()));
						}
						// Add the items to (success) result list
						if (this.ItemSynced != null && this._canContinue)
						{
							this._canContinue = this.ItemSynced(this.ResultList, this.State);
						}
						okToUpdateFolder = false;
					}
				}

				// Create new dest folder
				if (okToUpdateFolder)
				{
					this.Logger.Info("Create dest folder");
					// Create the destination folder
					try
					{
						dest = dest.StorageManager.MakeFolder(dest);
						ItemSyncActionResult actionResult = new ItemSyncActionResult(left, right, direction, SyncActionKind.FinalUpdate, null);
						this.ActionResultList.Add(actionResult);
						this.ResultList.Add(new ItemSyncResult(actionResult));
						// Add the items to (success) result list
						if (this.ItemSynced != null && this._canContinue)
						{
							this._canContinue = this.ItemSynced(this.ResultList, this.State);
						}
					}
					catch (StorageException createFolderException)
					{
						this.Logger.Info(String.Format("Failed to make folder [{0}]. Reason: {1}", dest.FullPath, createFolderException.Message));
						if (!String.IsNullOrEmpty(createFolderException.ExtraDetails))
						{
							this.Logger.Info("Extra details:\r\n" + createFolderException.ExtraDetails);
						}
						ItemSyncActionResult actionResult = new ItemSyncActionResult(left, right, direction, SyncActionKind.FinalUpdate, createFolderException);
						this.ActionResultList.Add(actionResult);
						this.ResultList.Add(new ItemSyncResult(actionResult));
						if (this.ErrorOccurred != null)
						{
							this._canContinue = this.ErrorOccurred(this.ActionResultList, this.State);
							this.Logger.Info(String.Format("ErrorOccurred returned {0}", _canContinue.ToString()));
						}
						// Add the items to (success) result list
						if (this.ItemSynced != null && this._canContinue)
						{
							this._canContinue = this.ItemSynced(this.ResultList, this.State);
						}
						okToUpdateFolder = false;
					}
				}

				// Get old lastModifiedUtc to the src if there was an failure to recreate the file - gets the old last modified item since the change failed
				if (!okToUpdateFolder)
				{
					if (snapshotItem == null)
					{
						this.MakeItemLastModifiedUtcOlder(src);
					}
					else
					{
						src.LastModifiedUtc = direction == SyncDirection.Ltr ? snapshotItem.LastModifiedUtcLeft : snapshotItem.LastModifiedUtcRight;
					}
				}

				// Create an item that will be inclided to the new snapshot
				returnShot = new SnapshotItemPair(src, dest, direction);

				if (okToUpdateFolder)
				{
					// On success, make it a folder that we plan to sync and enter recursion to do its job
					returnShot.Folderize();

					this.Logger.Info(String.Format("Sync src and dest folders, direction is {0}", direction.ToString()));
					this.Logger.IndentUp();
					// At this point, the SnapshotItemPair is a valid item except that it has no children
					returnShot = this.SyncFolder(src, dest, direction, returnShot);
					this.Logger.IndentDown();
				}

			}
			
			this.Logger.Info("SyncSingleItem done with changes");
			return returnShot;
		}

		/// <summary>
		/// Forward the event and store this info in an instant snapshot, which we'll know next time we start and are connected to the account if we were sync when connection was cut off
		/// </summary>
		private void OnDataChunkWritten(SyncableItem src, SyncableItem dest, string entryHash, int chunkLength, long totalBytesWrittenLength, long totalBytesLength, object state)
		{
			// Foward the event.
			if (DataChunkWritten != null)
			{
				DataChunkWritten(src, dest, entryHash, chunkLength, totalBytesWrittenLength, totalBytesLength, state);
			}

			// Save the instant snapshot so we know if we had connection lost next time we connect.

			if (this._veryInstantSnapshot != null)
			{
				// Truncating to seconds keeps this value comparable with
				// _veryInstantSnapshotLastSavedUtc, which is truncated the same way.
				this._veryInstantSnapshot.LastNowUtc = StorageManagerUtils.TruncateToSeconds(DateTime.Now.ToUniversalTime());

				// After every minute, we update the instant snapshot entry in the snapshot manager
				bool okToUpdate = this._veryInstantSnapshot.LastNowUtc >= _veryInstantSnapshotLastSavedUtc.AddMinutes(1);

				if (okToUpdate)
				{
					this._snapshotManager.WriteInstantSnapshotEntry(entryHash, this._veryInstantSnapshot);
					this._veryInstantSnapshotLastSavedUtc = this._veryInstantSnapshot.LastNowUtc;
				}
			}
		}


		public void RequestCancellation()
		{
			// This is only a flag. It is checked between matches and after content reads, so a
			// copy already in progress runs to completion.
			this._canContinue = false;
		}

		public bool Abort()
		{
			bool leftAborted = false;
			bool rightAborted = false;
			if (this._leftManager != null)
			{
				leftAborted = this._leftManager.Abort();
			}
			if (this._rightManager != null)
			{
				rightAborted = this._rightManager.Abort();
			}
			// Aborted counts as true when either manager reports an abort; both managers are
			// always asked to abort, even when the left one has already succeeded.
			this._aborted = leftAborted ? leftAborted : rightAborted;
			return this._aborted;
		}



		public bool CanContinue
		{
			get
			{
				return this._canContinue;
			}
		}

		public bool IsAborted
		{
			get
			{
				return this._aborted;
			}
		}

		public string RootUri { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public IndentLogger Logger { get; set; }

		public ItemSyncActionResultList ActionResultList
		{
			get
			{
				return this._actionResultList;
			}
		}
		public ItemSyncResultList ResultList
		{
			get
			{
				return this._resultList;
			}
		}


		public DataChunkWrittenDelegate DataChunkWritten { get; set; }

		public delegate bool MatchListDeletingDelegate(List<TripleMatch> matches, SyncableItem leftFolder, SyncableItem rightFolder, SnapshotItemPair folderSnapshotItem, object state);
		public MatchListDeletingDelegate MatchListDeleting { get; set; }

		public delegate bool PreprocessMatchesDelegate(List<TripleMatch> matches, SyncableItem leftFolder, SyncableItem rightFolder, SnapshotItemPair folderSnapshotItem, object state);
		public PreprocessMatchesDelegate PreprocessMatches { get; set; }

		public delegate bool ErrorOccurredDelegate(ItemSyncActionResultList resultList, Object state);
		public ErrorOccurredDelegate ErrorOccurred { get; set; }

		public delegate bool ItemSyncedDelegate(ItemSyncResultList resultList, Object state);
		public ItemSyncedDelegate ItemSynced { get; set; }

		public delegate SyncableItem MustTreatItemAsUpdatedDelegate(SyncableItem left, SyncableItem right, SnapshotItemPair pair, object state);
		public MustTreatItemAsUpdatedDelegate MustTreatItemAsUpdated { get; set; }

		public Object State { get; set; }
	}
}
