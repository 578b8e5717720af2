/*
 * Basic labels: which side an item lives on, copy direction, and sync phase.
 */
namespace TwoWaySync
{
	public enum SyncSide
	{
		Left = 0,
		Right = 1
	}

	public enum SyncDirection
	{
		Undefined = 0,
		Ltr = 1,
		Rtl = 2
	}

	public enum SyncActionKind
	{
		GetFoldersData = 0,
		IntermediateUpdate = 1,
		FinalUpdate = 2,
		RefreshFoldersData = 3
	}
}
