/*
 * Stand-in for the maker's kbr hashing, which can't be had here: SHA-256 from the framework.
 */
using System.Security.Cryptography;

namespace kbr.Sign
{
	public static class HashProxy
	{
		public static byte[] HashMem(byte[] data)
		{
			return SHA256.HashData(data);
		}
	}
}
