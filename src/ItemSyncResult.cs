/*
 * Holds the outcome of syncing one item pair. When it is built from a last action, the pair and
 * the direction are read from that action. Otherwise they come from the values given to the first
 * constructor.
 */
namespace TwoWaySync
{
	public class ItemSyncResult
	{
		private SyncableItem _left;
		private SyncableItem _right;
		private SyncDirection _direction;
		private ItemSyncActionResult _lastAction;

		public ItemSyncResult(SyncableItem left, SyncableItem right, SyncDirection direction)
		{
			_left = left;
			_right = right;
			_direction = direction;
			_lastAction = null;
		}

		/// <summary>
		/// This leaves the pair fields unset, so every getter reads through lastAction. If null is
		/// passed, Left and Right return null.
		/// </summary>
		public ItemSyncResult(ItemSyncActionResult lastAction)
		{
			_lastAction = lastAction;
		}

		public SyncableItem Left
		{
			get { return _lastAction != null ? _lastAction.Left : _left; }
		}

		public SyncableItem Right
		{
			get { return _lastAction != null ? _lastAction.Right : _right; }
		}

		public SyncDirection Direction
		{
			get { return _lastAction != null ? _lastAction.Direction : _direction; }
		}

		public ItemSyncActionResult LastAction
		{
			get { return _lastAction; }
		}

		/// <summary>
		/// False when no action was recorded, even though the pair itself may not have been synced.
		/// </summary>
		public bool HasErrors
		{
			get 
			{
				return _lastAction != null && _lastAction.ErrorReason != null; 
			}
		}
	}
}
