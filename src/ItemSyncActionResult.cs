/*
 * Records one sync action on a left/right item pair: its direction, its kind and the exception
 * that made it fail. The values are set once in the constructor and can only be read after that.
 */
using System;

namespace TwoWaySync
{
	public class ItemSyncActionResult
	{
		private SyncableItem _left;
		private SyncableItem _right;
		private SyncDirection _direction;
		private SyncActionKind _actionKind;
		/// <summary>
		/// Null means the action succeeded. The checks in ItemSyncActionResultList look only at
		/// this field.
		/// </summary>
		private Exception _errorReason;

		public ItemSyncActionResult(SyncableItem left, SyncableItem right, SyncDirection direction, SyncActionKind actionKind, Exception errorReason)
		{
			_left = left;
			_right = right;
			_direction = direction;
			_actionKind = actionKind;
			_errorReason = errorReason;
		}

		public SyncableItem Left
		{
			get { return _left; }
		}

		public SyncableItem Right
		{
			get { return _right; }
		}

		public SyncDirection Direction
		{
			get { return _direction; }
		}

		public SyncActionKind ActionKind
		{
			get { return _actionKind; }
		}

		public Exception ErrorReason
		{
			get { return _errorReason; }
		}
	}
}
