/*
 * Choice lists for PGP symmetric ciphers and compression, numbered as the OpenPGP algorithm
 * identifiers.
 */
namespace TwoWaySync.ChoPGP
{
	public enum ChoSymmetricKeyAlgorithm
	{
	    Null = 0,
		Idea = 1,
		TripleDes = 2,
		Cast5 = 3,
		Blowfish = 4,
		Safer = 5,
		Des = 6,
		Aes128 = 7,
		Aes192 = 8,
		Aes256 = 9,
		Twofish = 10,
		Camellia128 = 11,
		Camellia192 = 12,
		Camellia256 = 13
	}

	public enum ChoCompressionAlgorithm
	{
		Uncompressed = 0,
		Zip = 1,
		ZLib = 2,
		BZip2 = 3
	}
}
