/*
 * A list of per-action results, with helpers that look at the error fields of its entries, mostly
 * the last ones.
 */
using System;
using System.Collections.Generic;

namespace TwoWaySync
{
	public class ItemSyncActionResultList : List<ItemSyncActionResult>
	{
		/// <summary>
		/// True only if each of the last two entries failed with an exception of exactly the same
		/// runtime type. A subclass and its base type do not count as similar.
		/// </summary>
		public bool EndsWithTwoSimilarErrors()
		{
			if (this.Count < 2)
			{
				return false;
			}

			Exception left = this[this.Count - 1].ErrorReason;
			Exception right = this[this.Count - 2].ErrorReason;
			return (left != null && right != null && left.GetType() == right.GetType());
		}

		/// <summary>
		/// An empty list returns false here, but ContainsNoErrors returns true for it.
		/// </summary>
		public bool ContainsOnlyErrors()
		{
			if (this.Count < 1)
			{
				return false;
			}

			foreach (var action in this)
			{
				if (action.ErrorReason == null)
				{
					return false;
				}
			}

			return true;
		}

		public bool ContainsNoErrors()
		{
			if (this.Count < 1)
			{
				return true;
			}

			foreach (var action in this)
			{
				if (action.ErrorReason != null)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Returns the latest entry that is not a successful RefreshFoldersData action, or null if
		/// there is none.
		/// </summary>
		public ItemSyncActionResult LastImportant()
		{
			return this.FindLast(r => r.ActionKind != SyncActionKind.RefreshFoldersData || r.ErrorReason != null);
		}
	}
}
