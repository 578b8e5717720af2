/*
 * Contract for items carrying a UTC modification time and comparing recency.
 */
using System;
namespace TwoWaySync
{
	public interface IModifiableItem
	{
		DateTime LastModifiedUtc { get; }

		bool IsNewerThan(IModifiableItem item);
	}
}
