/*
 * Helpers for file names and hashing shared by the storage code. An encrypted copy's name may
 * carry a ".iv." marker followed by a 32-character vector segment; the two vector helpers parse
 * that segment the same way, one removing it and one returning it. Hashes are SHA-1 over the UTF-8
 * text, rendered as uppercase hex.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TwoWaySync
{
    internal static class StorageManagerUtils
	{
		public const string ParanoidIVSuffix = ".iv.";

	    /// <summary>
	    /// Drops sub-second ticks so times from storages with second precision compare equal;
	    /// 12:00:05.7 loses 7,000,000 ticks and becomes 12:00:05, keeping its Kind.
	    /// </summary>
	    public static DateTime TruncateToSeconds(DateTime dt)
	    {
	        return dt.AddTicks(-(dt.Ticks % TimeSpan.FromSeconds(1).Ticks));
	    }

	    private static DateTime GetUtcNowTruncated()
	    {
	        return TruncateToSeconds(DateTime.Now.ToUniversalTime());
	    }

		/// <summary>
		/// Only the first ".iv." is examined, and it is removed with its segment only when that
		/// segment, up to the next dot or the end, is exactly 32 characters; otherwise the name is
		/// returned unchanged. A null name throws.
		/// </summary>
		public static string CleanFileNameFromParanoidVector(string fileName)
		{
			var pvIndex = fileName.IndexOf(ParanoidIVSuffix);
			
			if (pvIndex > -1)
			{
				var pvStartIndex = pvIndex + ParanoidIVSuffix.Length;
				var pvEndIndex = fileName.IndexOf('.', pvStartIndex);

				if (pvEndIndex < 0)
				{
					pvEndIndex = fileName.Length;
				}

				var pvLength = pvEndIndex - pvStartIndex;

				if (pvLength == 32)
				{
					// The dot after the vector is kept, so "a.iv.<32>.txt" becomes "a.txt".
					fileName = fileName.Substring(0, pvIndex) + fileName.Substring(pvEndIndex);
				}
			}

			return fileName;
		}

		public static string CleanFileName(string fileName)
		{
			fileName = CleanFileNameFromParanoidVector(fileName);

			// Removes every character invalid in file names on the running platform.
			return Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
		}

		/// <summary>
		/// Returns the 32-character segment after ".iv.", or null when the marker is absent or the
		/// segment has another length.
		/// </summary>
		public static string GetParanoidVector(string fileName)
		{
			var pvIndex = fileName.IndexOf(ParanoidIVSuffix);

			if (pvIndex > -1)
			{
				var pvStartIndex = pvIndex + ParanoidIVSuffix.Length;
				var pvEndIndex = fileName.IndexOf('.', pvStartIndex);

				if (pvEndIndex < 0)
				{
					pvEndIndex = fileName.Length;
				}

				var pvLength = pvEndIndex - pvStartIndex;

				if (pvLength == 32)
				{
					return fileName.Substring(pvStartIndex, pvLength);
				}
			}

			return null;
		}

		public static string ShortHash(string stringToHash)
		{
			// First 8 hex characters, that is 32 bits of the SHA-1 digest.
			return LongHash(stringToHash).Substring(0, 8);
		}

		public static string LongHash(string stringToHash)
		{
			using (var sha1 = new SHA1Managed())
			{
				// 20 digest bytes become 40 uppercase hex characters once the dashes are removed.
				return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(stringToHash))).Replace("-", string.Empty).ToUpper();
			}
		}
	}
}
