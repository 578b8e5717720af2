/*
 * Contract for items compared through a cleaned, comparable file name.
 */
namespace TwoWaySync
{
	public interface IFileNameMatchableItem
	{
		string SafeFileName { get; }

		bool Match(IFileNameMatchableItem matcheableItem);
	}
}
