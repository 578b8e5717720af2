/*
 * A named list type for per-item sync results. It adds no members of its own.
 */
using System.Collections.Generic;

namespace TwoWaySync
{
	public class ItemSyncResultList : List<ItemSyncResult>
	{
	}
}
