/*
 * Marks how a PGP payload is treated: binary, text or UTF-8 text.
 */
namespace TwoWaySync.ChoPGP
{
	public enum ChoPGPFileType
	{
		Binary = 0,
		Text = 1,
		UTF8 = 2,
	}
}
